/*
 * A modal popup with an image and a button set, built by the provider for a model from plain text
 * or WPF inlines; NotificationResult holds the outcome as a NotificationResults value.
 */
using System.Collections.Generic;
using System.Windows.Documents;

namespace UWDBootstrapper_Common
{
	public interface INotificationPopup
	{
		NotificationResults NotificationResult { get; }

		void Close();
		bool? ShowDialog();
	}

	public interface INotificationPopupProvider
	{
		INotificationPopup GetNotificationPopup(IUWDInstallBundle model, string message, NotificationImages notificationImage, NotificationButtons notificationButtons);
		INotificationPopup GetNotificationPopup(IUWDInstallBundle model, List<Inline> message, NotificationImages notificationImage, NotificationButtons notificationButtons);
	}
}
