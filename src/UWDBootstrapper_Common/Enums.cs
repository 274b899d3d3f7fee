namespace UWDBootstrapper_Common
{
	public enum InstallBundleState
	{
		Idle,
		Prompt,
		Embedded,
		Planning,
		Ready,
		Planned,
		Installing,
		Applied,
		Cancelled
	}

	public enum InstallBundleResult
	{
		None,
		Success,
		Failed,
		Cancel,
		Blocked,
		Help
	}

	public enum PackageInstallResult
	{
		None,
		Success,
		SuccessRebootRequired,
		Failed
	}

	public enum PackagePlanAction
	{
		None,
		Unknown,
		Install,
		Uninstall,
		Repair,
		Modify,
		Upgrade
	}

	// The process exit codes handed to the engine's Quit: the Windows codes the names stand for.
	public enum ReturnCode
	{
		SUCCESS = 0,
		ERROR_REBOOT_REQUIRED = 350,
		// ERROR_CANCELLED: the user declined the summary, nothing was changed.
		SUCCESS_CANCEL = 1223,
		ERROR_INSTALL_USEREXIT = 1602,
		/// <summary>
		/// Blocked results, from a setup.xml error or an unmet launch condition, end with this
		/// code, as the tests expect.
		/// </summary>
		ERROR_INSTALL_FAILURE = 1603,
		ERROR_INSTALL_ALREADY_RUNNING = 1618,
		ERROR_NEWER_VERSION_INSTALLED = 1638,
		ERROR_INVALID_COMMANDLINE = 1639,
		REBOOT_NEEDED = 3010
	}

	public enum NotificationImages
	{
		Information,
		Error,
		Warning,
		Question,
		Asterisk,
		Exclamation,
		Hand
	}

	public enum NotificationButtons
	{
		OK,
		OKCancel,
		YesNo,
		YesNoCancel
	}

	public enum NotificationResults
	{
		None,
		OK,
		Cancel,
		Yes,
		No
	}
}
