/*
 * Builds notification popups for an install bundle by creating a new NotificationPopupView from
 * either a plain-text or a formatted message; both methods are virtual, so a subclass can return a
 * different popup.
 */
using BootstrapperUX.Views;
using System.Collections.Generic;
using System.Windows.Documents;

namespace UWDBootstrapper_Common
{
	public class NotificationPopupProvider : INotificationPopupProvider
	{
		/// <summary>
		/// Each call constructs a fresh view, and nothing is cached or reused.
		/// </summary>
		public virtual INotificationPopup GetNotificationPopup(IUWDInstallBundle model, string message, NotificationImages notificationImage, NotificationButtons notificationButtons)
		{
			return new NotificationPopupView(model, message, notificationImage, notificationButtons);
		}

		/// <summary>
		/// Overload for WPF inline elements, which allow formatted text, passed to the view's
		/// matching constructor.
		/// </summary>
		public virtual INotificationPopup GetNotificationPopup(IUWDInstallBundle model, List<Inline> message, NotificationImages notificationImage, NotificationButtons notificationButtons)
		{
			return new NotificationPopupView(model, message, notificationImage, notificationButtons);
		}
	}
}
