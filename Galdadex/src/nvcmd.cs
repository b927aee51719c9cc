/*
 * Declares the command object that services receive. It has getters for session, class, command,
 * containers, machine, language, source and parameters by name or index. It also sets errors, runs
 * a command string with a readable result, and adds HTTP headers.
 */
using System;

namespace Galdadex
{
	public interface nvcmd
	{
		void SetError(string ErrorClass, int ErrorCode, string ErrorInfo);
		bool Command(string CommandString);
		string GetResult();
		string GetSessionId();
		string GetClass();
		string GetCommand();
		string GetInContainer();
		string GetOutContainer();
		string GetMachineName();
		string GetMachineUser();
		string GetLanguage();
		string GetError(string InfoType);
		int GetNumParameters();
		string GetSource();
		bool IsCommand(string Class, string Command, string Source);
		bool ParameterExist(string ParameterName);
		string GetParameter(string ParameterName);
		void AddHttpHeader(string headerName, string headerValue);
		string GetParameterName(int Index);
	}
}
