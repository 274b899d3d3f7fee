using System;
using System.Security;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace UWDBootstrapper_Common
{
	public interface IEngineWrapper
	{
		void Apply(IntPtr hwndParent);
		void CloseSplashScreen();
		void Detect(IntPtr hwndParent);
		void Detect();
		bool Elevate(IntPtr hwndParent);
		string EscapeString(string input);
		bool EvaluateCondition(string condition);
		string FormatString(string format);
		long GetNumericVariable(string variable);
		int GetPackageCount();
		SecureString GetSecureStringVariable(string variable);
		string GetStringVariable(string variable);
		Version GetVersionVariable(string variable);
		void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments, int waitForInputIdleTimeout);
		void LaunchApprovedExe(IntPtr hwndParent, string approvedExeForElevationId, string arguments);
		void Log(LogLevel level, string message);
		Version LongToVersion(long version);
		Version NormalizeVersion(Version version);
		bool NumericVariablesContains(string variable);
		void Plan(LaunchAction action);
		void Quit(int exitCode);
		bool SecureStringVariablesContains(string variable);
		int SendEmbeddedError(int errorCode, string message, int uiHint);
		int SendEmbeddedProgress(int progressPercentage, int overallPercentage);
		void SetDownloadSource(string packageOrContainerId, string payloadId, string url, string user, string password);
		void SetLocalSource(string packageOrContainerId, string payloadId, string path);
		void SetNumericVariable(string variable, long value);
		void SetSecureStringVariable(string variable, SecureString value);
		void SetStringVariable(string variable, string value, bool escapeSquareBrackets = false);
		void SetUpdate(string localSource, string downloadSource, long size, UpdateHashType hashType, byte[] hash);
		void SetVersionVariable(string variable, Version value);
		bool StringVariablesContains(string variable);
		long VersionToLong(Version version);
		bool VersionVariablesContains(string variable);
	}
}
