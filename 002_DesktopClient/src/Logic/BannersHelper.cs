using DesktopClient.Model;

namespace DesktopClient.Logic
{
    /// <summary>
    /// The banners behind App.Banners: after a login, a trial account is shown how many days of
    /// its trial are left (txt_trial_banner), or that none are (txt_trial_banner2), in the
    /// notification area. Other licences get no banner.
    /// </summary>
    public class BannersHelper
    {
        private NotificationMessage _banner;

        /// <summary>
        /// Called after each login; the banner of an earlier login is replaced.
        /// </summary>
        public void LaunchProcessWhenLoggedIn()
        {
            var session = App.Provider.CurrentSession;
            if (session == null || App.WhiteLabel.WhiteMode || session.EvaluationType != EvaluationType.Trial)
            {
                return;
            }

            var text = session.EvaluationDays > 0
                           ? GetString.Get("txt_trial_banner", session.EvaluationDays)
                           : GetString.Get("txt_trial_banner2");

            App.Miscalenious.DoOnUIThreadAsync(() =>
                {
                    if (_banner != null)
                    {
                        App.Notifications["default"].Remove(_banner);
                    }
                    _banner = App.Notifications.Add(text, "default");
                });
        }
    }
}
