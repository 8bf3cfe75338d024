using System.ComponentModel.Composition;
using DesktopClient.Model;

namespace DesktopClient.Logic.Features
{
    /// <summary>
    /// Exported through MEF so the feature registry finds it as a BaseFeature.
    /// </summary>
    [Export(typeof(BaseFeature))]
    public class TalneDorFeature : BaseFeature
    {
        /// <summary>
        /// Outside RedConnect every licence leaves this feature on (FeatureHelper.Update), so it
        /// starts on: the first presence of a login, sent before the licence is known, then keeps
        /// the state the operator asked for (away, DND) and is not turned into "online".
        /// </summary>
        public TalneDorFeature()
        {
            if (App.WhiteLabel.Mode != Modes.RedConnect)
                Enable();
        }

        /// <summary>
        /// GoOnline announces "chat" only while this feature is on, and the first announcement
        /// of a login goes out before the licence is known. So when the licence switches the
        /// feature while the operator is online, the presence is announced again.
        /// </summary>
        protected override void IsEnabledChanged()
        {
            if (App.Connection.IsConnected && App.Connection.State == OnlineState.Online)
            {
                App.Connection.GoOnline();
            }
        }
    }
}
