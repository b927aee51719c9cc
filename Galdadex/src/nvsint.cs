/*
 * Declares the object given to ProcedureEntryPoint.Main. Like nvcmd, it has session, class,
 * command, container, language, source and parameter getters. It adds GetService and SetErrorEx,
 * returns an int from Command, and has no machine, IsCommand or header members.
 */
using System;
namespace Galdadex
{
	public interface nvsint
	{
		void SetError(string ErrorInfo);
		void SetErrorEx(string ErrorService, string ErrorClass, int ErrorCode, string ErrorInfo);
		int Command(string CommandString);
		string GetResult();
		string GetSessionId();
		string GetService();
		string GetClass();
		string GetCommand();
		string GetInContainer();
		string GetOutContainer();
		string GetLanguage();
		string GetError(string InfoType);
		int GetNumParameters();
		string GetSource();
		bool ParameterExist(string ParameterName);
		string GetParameter(string ParameterName);
		string GetParameterName(int Index);
	}
}
