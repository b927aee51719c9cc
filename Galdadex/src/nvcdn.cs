/*
 * Wraps a request handle opened through nvc.dll and runs text commands on it, keeping the last
 * output as a string. A constructor opens the handle, Command sends a command and re-reads the
 * output into a larger buffer when it overflows, GetResult returns the kept string, and Dispose or
 * the finalizer closes the handle once.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Galdadex
{
	public class nvcdn: IDisposable
	{
		[DllImport("nvc.dll",CharSet=CharSet.Unicode)]
		public static extern ulong NvOpenRequestW([MarshalAs(UnmanagedType.LPWStr)]string ConnectString);
		[DllImport("nvc.dll",CharSet=CharSet.Unicode)]
		public static extern void NvCloseRequestW(ulong Request);
		[DllImport("nvc.dll",CharSet=CharSet.Unicode)]
		public static extern uint NvCommandW(ulong Request, [MarshalAs(UnmanagedType.LPWStr)]string Command, [MarshalAs(UnmanagedType.LPWStr)]StringBuilder Buffer, int BufferSize, ref int DataSize);
		
		private ulong MyRequest;
		private int BufSize;
		private StringBuilder Buffer;
		public string NvResult;

		public nvcdn()
		{
			MyRequest=NvOpenRequestW("Unicode=\"YES\"");
			BufSize=256;
			Buffer=new StringBuilder(BufSize);
			NvResult="";
		}
		public nvcdn(string ConnectString)
		{
			// The caller's string is joined to the Unicode setting with no separator added.
			MyRequest=NvOpenRequestW(ConnectString+"Unicode=\"YES\"");
			BufSize=256;
			Buffer=new StringBuilder(BufSize);
			NvResult="";
		}
		/// <summary>
		/// The request handle is released here unless Dispose has released it already.
		/// </summary>
		~nvcdn()
		{
			if (MyRequest!=0)
				NvCloseRequestW(MyRequest);
			MyRequest=0;
		}
		public void Dispose()
		{
			if (MyRequest!=0)
				NvCloseRequestW(MyRequest);
			// Zeroing the handle makes a later Dispose or finalizer skip the close.
			MyRequest=0;
			GC.SuppressFinalize(this);
		}
		public int Command(string CommandString)
		{
		uint ret;
		int NewBufSize=0;
		NvResult="";
			ret=NvCommandW(MyRequest, CommandString,
				Buffer, BufSize, ref NewBufSize);
			// Status 1 with a data size at least the buffer size means the output did not fit:
			// data of 300 against a buffer of 256 gives a 301-character buffer, and the last
			// output is fetched again into it.
			if (ret==1 && NewBufSize>=BufSize)
			{
				BufSize=NewBufSize+1;
				Buffer=new StringBuilder(BufSize);
				ret=NvCommandW(MyRequest, "NV_CMD=|LOCAL:GET_LAST_OUTPUT_BUFFER|", 
					Buffer, BufSize, ref NewBufSize);
			}
		
			if (ret==1)
				NvResult=Buffer.ToString();
			// NvResult stays empty unless the final status is 1.
			return((int)ret);
		}
		public string GetResult()
		{
			return(NvResult);
		}
	}
}
