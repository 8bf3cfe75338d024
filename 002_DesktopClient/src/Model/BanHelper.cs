using System;
using DesktopClient.Logic;
using DesktopClient.XMPP;

namespace DesktopClient.Model
{
    /// <summary>
    /// Bans visitors: the operator confirms, the nx/ban service bans the visitor on the server,
    /// and the other online operators are told to mark it banned too.
    /// </summary>
    public class BanHelper
    {
        public void ShowBanDialog(Visitor visitor)
        {
            if (visitor == null || visitor.IsBanned)
                return;

            Messages.Question(string.Format("{0} {1}?", GetString.Get("txt_BanUser"), visitor.DisplayName), GetString.Get("txt_BanUser"), ok =>
            {
                if (ok)
                    Ban(visitor, true);
            });
        }

        /// <param name="notify">True when this operator bans: the server and the other operators
        /// are told. False when another operator's command only marks the visitor here.</param>
        public void Ban(Visitor visitor, bool notify)
        {
            if (visitor == null || visitor.IsBanned)
                return;

            if (!notify)
            {
                visitor.IsBanned = true;
                return;
            }

            var url = string.Format(App.Connection.Nx[NxService.Ban], Uri.EscapeDataString(App.Connection.UserLogin), Uri.EscapeDataString(visitor.Jid.UserName));
            App.Miscalenious.Async(() =>
            {
                using (var web = App.Connection.CreateWebClient())
                    web.DownloadString(url);
                App.Miscalenious.DoOnUIThreadAsync(() => visitor.IsBanned = true);
                BanVisitorOperatorCommand.Create(visitor.Id).SendToAllOnlineOperators();
            }, () => ExceptionManager.Error("BanHelper", "Cannot ban visitor " + visitor.Id), 0, "Ban visitor");
        }
    }
}
