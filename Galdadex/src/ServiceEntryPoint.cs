/*
 * Abstract remotable base for services: subclasses supply Command, Init and Exit, and may override
 * Render.
 */
using System;
namespace Galdadex
{
	public abstract class ServiceEntryPoint : MarshalByRefObject
	{  
		/// <summary>
		/// A null lease keeps remoting from disconnecting the object after idle time.
		/// </summary>
		public override object InitializeLifetimeService()   
		{ 
			return null;
		}
		public abstract bool Command(nvcmd Command);  
		public abstract bool Init(nvcmd Command);  
		public abstract bool Exit(nvcmd Command);  
		/// <summary>
		/// By default, Render fails and puts its reason in Rend.
		/// </summary>
		public virtual bool Render(ref nvrend Rend)
		{
			Rend.Reason="This is not a renderer service";
			return false;
		}
	} 
}
