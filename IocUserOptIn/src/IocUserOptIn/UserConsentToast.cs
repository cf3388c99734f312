/*
 * Builds a Windows toast asking the user for consent, showing a title, body text and the given
 * host name, with a single accept button. The constructor composes the layout with
 * NotificationsExtensions, turns it into XML and wraps that in the public Toast for a caller to
 * show.
 */
using Windows.Data.Xml.Dom;
using Windows.UI.Notifications;
using NotificationsExtensions;
using NotificationsExtensions.Toasts;

namespace IocUserOptIn
{
    class UserConsentToast
    {
        /// <summary>
        /// Set once by the constructor; this class never shows it itself.
        /// </summary>
        public ToastNotification Toast;
        internal UserConsentToast(string hostName)
        {

            ToastVisual visual = new ToastVisual()
            {
                BindingGeneric = new ToastBindingGeneric()
                {
                    Children =
                    {
                        new AdaptiveText() { Text = Strings.TitleText },
                        new AdaptiveText() { Text = Strings.ContentText },
                        new AdaptiveText() { Text = hostName }
                    }
                }
            };

            ToastActionsCustom actions = new ToastActionsCustom()
            {
                Buttons =
                    {
                      new ToastButton(Strings.AcceptButtonText, "Accepted") { ActivationType = ToastActivationType.Foreground }

                    }
            };

            ToastContent toastContent = new ToastContent()
            {
                Scenario = ToastScenario.Default,
                Visual = visual,
                Actions = actions,
                Duration = ToastDuration.Long
            };

            // ToastNotification needs a Windows XmlDocument, so the generated XML string is parsed
            // again.
            string toastBindingContent = toastContent.GetContent();
            XmlDocument toastXml = new XmlDocument();
            toastXml.LoadXml(toastBindingContent);
            Toast = new ToastNotification(toastXml);
        }

        /// <summary>
        /// One logger shared by all instances, named after this class.
        /// </summary>
        private static readonly log4net.ILog m_Log = log4net.LogManager.GetLogger(typeof(UserConsentToast));
    }
}
