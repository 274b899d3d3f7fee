using System;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace UWDBootstrapper_Common
{
	public interface ICommandWrapper
	{
		LaunchAction GetAction();
		string[] GetCommandLineArgs();
		Display GetDisplay();
		string GetLayoutDirectory();
		bool GetPassthrough();
		RelationType GetRelation();
		Restart GetRestart();
		ResumeType GetResume();
		IntPtr GetSplashScreen();
	}
}
