/*
 * Opens and closes the installer UI and runs actions on its thread.
 */
using System;

namespace UWDBootstrapper_Common
{
	public interface IInteractionService
	{
		void CloseUI();
		void OpenUI();
		void RunOnUIThread(Action body);
	}
}
