/*
 * Remotable abstract base whose Main takes an nvsint and returns int.
 */
using System;
namespace Galdadex
{
	public abstract class ProcedureEntryPoint : MarshalByRefObject
	{  
		public abstract int Main(nvsint Command);  
	} 
}
