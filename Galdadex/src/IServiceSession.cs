/*
 * Declares init, cleanup and command callbacks, each taking an nvcmd and returning bool.
 */
namespace Galdadex
{
	public interface IServiceSession
	{
		bool OnInit(nvcmd Command);
		bool OnCleanup(nvcmd Command);
		bool OnCommand(nvcmd Command);
	}
}
