using System;
namespace Galdadex
{
	/// <summary>
	/// Serializable so a render request can be copied across the application-domain boundary to a
	/// renderer service.
	/// </summary>
	[Serializable]
	public class nvrend
	{
		public byte[]  Input;
		public byte[]  Output;
		public string  PageName;
		public string  InputEncoding;
		public string  SessionId;
		public string  AppName;
		public string  Reason;
		public string  ContentType;
		public int     InputLength;

//-----------------------------------------------------------------------------
public nvrend()
{
	Input=null;
	Output=null;
	// Strings start empty, not null; Input and Output stay null until the caller supplies bytes.
	PageName="";
	SessionId="";
	AppName="";
	Reason="";
	ContentType="";
	InputEncoding="";
}
	}
}
