/*
 * Engine calls the model makes: detect, plan for a launch action, apply under a parent window,
 * read and write typed Burn variables with existence checks, format strings containing variable
 * references, log, and quit with an exit code.
 */
using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace UWDBootstrapper_Common
{
	public interface IEngineWrapper
	{
		void Apply(IntPtr hwndParent);
		void Detect();
		string FormatString(string format);
		long GetNumericVariable(string variable);
		string GetStringVariable(string variable);
		Version GetVersionVariable(string variable);
		void Log(LogLevel level, string message);
		bool NumericVariablesContains(string variable);
		void Plan(LaunchAction action);
		void Quit(int exitCode);
		void SetNumericVariable(string variable, long value);
		void SetStringVariable(string variable, string value, bool escapeSquareBrackets = false);
		bool StringVariablesContains(string variable);
	}
}
