/*
 * Holds one shared instance of each feature type and switches them on or off to match the account.
 * Update reads the current session, the white-label settings and App.Settings, and then picks a
 * profile. The profiles are white label, limited, RedConnect, or one chosen by evaluation type.
 * Each profile first calls SwitchAll and then adjusts single features through the typed
 * properties. All of those properties resolve through Get.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using DesktopClient.Logic.Features;
using DesktopClient.Model;

namespace DesktopClient.Logic
{
    public class FeatureHelper
    {
        /// <summary>
        /// The constructor is protected, so this instance is the normal way in. The feature list is
        /// built when the type initializes.
        /// </summary>
        public static readonly FeatureHelper Instance = new FeatureHelper();

        /// <summary>
        /// Set once ImportParts has filled _features, so the list is built only once.
        /// </summary>
        private bool _importsSatisfied;

        protected FeatureHelper()
        {
            ImportParts();
        }

        /// <summary>
        /// One object per feature type, in the list order. SwitchAll walks this order.
        /// </summary>
        [ImportMany(typeof (BaseFeature), AllowRecomposition = true, RequiredCreationPolicy = CreationPolicy.Shared)]
        private List<BaseFeature> _features { get; set; }

        /// <summary>
        /// Called by the constructor and again by every Get. After the first run it returns at
        /// once.
        /// </summary>
        public void ImportParts()
        {
            if (_importsSatisfied)
            {
                return;
            }

            _features = new List<BaseFeature>
                            {
                                new AwayFeature(),
                                new CobrowseFeature(),
                                new SpellcheckFeature(),
                                new CustomFieldsFeature(),
                                new SkinFeature(),
                                new RedirectFeature(),
                                new SupervisorFeature(),
                                new AwayFeature(),
                                new VisitorCommentFeature(),
                                new VisitorTypingFeature(),
                                new VisitorDetailsFeature(),
                                new InvitationFeature(),
                                new QuickResponseFeature(),
                                new FileTransferFeature(),
                                new SeizeVisitorFeature(),
                                new OpenVisitorByIdFeature(),
                                new TalneDorFeature(),
                                new GeneralFeature(),
                            };
            _importsSatisfied = true;
        }

        private T Get<T>() where T : BaseFeature
        {
            try
            {
                ImportParts();
                if (!_importsSatisfied)
                {
                    return default(T);
                }
                // Returns the first instance of T. If a type is listed twice, only its first
                // instance is reachable through the properties. If T is not in the list, First
                // throws, the error is logged below, and the property returns null.
                return _features.OfType<T>().First();
            }
            catch (System.Exception ex)
            {
                ExceptionManager.Error(ex, "FeatureHelper", "Error while getting feature " + typeof(T));
            }
            return default(T); 
        }

        public CobrowseFeature Cobrowse
        {
            get { return Get<CobrowseFeature>(); }
        }

        public SpellcheckFeature Spellcheck
        {
            get { return Get<SpellcheckFeature>(); }
        }

        public CustomFieldsFeature CustomFields
        {
            get { return Get<CustomFieldsFeature>(); }
        }

        public SkinFeature Skin
        {
            get { return Get<SkinFeature>(); }
        }

        public RedirectFeature Redirect
        {
            get { return Get<RedirectFeature>(); }
        }

        public SupervisorFeature Supervisor
        {
            get { return Get<SupervisorFeature>(); }
        }

        public AwayFeature Away
        {
            get { return Get<AwayFeature>(); }
        }

        public VisitorCommentFeature VisitorComment
        {
            get { return Get<VisitorCommentFeature>(); }
        }

        public VisitorTypingFeature VisitorTyping
        {
            get { return Get<VisitorTypingFeature>(); }
        }

        public VisitorDetailsFeature VisitorDetails
        {
            get { return Get<VisitorDetailsFeature>(); }
        }

        public InvitationFeature Invitation
        {
            get { return Get<InvitationFeature>(); }
        }

        public QuickResponseFeature QuickResponse
        {
            get { return Get<QuickResponseFeature>(); }
        }

        public FileTransferFeature FileTransfer
        {
            get { return Get<FileTransferFeature>(); }
        }

        public SeizeVisitorFeature SeizeVisitor
        {
            get { return Get<SeizeVisitorFeature>(); }
        }

        public OpenVisitorByIdFeature OpenVisitorById
        {
            get { return Get<OpenVisitorByIdFeature>(); }
        }

        public TalneDorFeature TalneDor
        {
            get { return Get<TalneDorFeature>(); }
        }

        public GeneralFeature General
        {
            get { return Get<GeneralFeature>(); }
        }

        public enum Modes
        {
            WhiteLabel,

            RhPayed_RcOn,

            Rh,
        }

        /// <summary>
        /// Calls Switch on every non-null feature, duplicates included. The profiles below rely on
        /// calling this first, so that later Enable or Disable calls override it.
        /// </summary>
        public void SwitchAll(bool on_off)
        {
            Log.Information("FeatureHelper", "Switching access to " + on_off);
            foreach (var feature in _features)
            {
                if (feature != null)
                {
                    feature.Switch(on_off);
                }
            }
        }

        public void WhiteLabel()
        {
            SwitchAll(true);
        }

        /// <summary>
        /// Limited accounts keep only the TalneDor feature.
        /// </summary>
        public void Limited()
        {
            // Everything is switched off first; enabling before this call would be undone by it.
            SwitchAll(false);
            TalneDor.Enable();
        }

        /// <summary>
        /// Everything is on except OpenVisitorById.
        /// </summary>
        public void Payed()
        {
            SwitchAll(true);
            OpenVisitorById.Disable();
        }

        /// <summary>
        /// Same result as WhiteLabel: everything is on, including OpenVisitorById, which Payed
        /// turns off.
        /// </summary>
        public void Pro()
        {
            SwitchAll(true);
        }

        /// <summary>
        /// After turning everything on, this disables nine features and sets the visitor list to
        /// the Short template. Cobrowse, CustomFields, Skin, Away, VisitorComment, VisitorDetails,
        /// Invitation and General stay on.
        /// </summary>
        private void GotoRedConnectMode()
        {
            SwitchAll(true);
            App.Router.VisitorListMode = ViewModel.Visitors.VisitorTemplates.Short;
            TalneDor.Disable();
            OpenVisitorById.Disable();
            QuickResponse.Disable();
            FileTransfer.Disable();
            Redirect.Disable();
            SeizeVisitor.Disable();
            Spellcheck.Disable();
            Supervisor.Disable();
            VisitorTyping.Disable();
        }

        public void Update()
        {
            var session = App.Provider.CurrentSession;

            // Limited when there is no session. Because of this, the GotoTypeMode calls below,
            // reached only when isLimited is false, always see a non-null session.
            var isLimited = session == null
                    || session.EvaluationType == EvaluationType.Limited
                        || App.Settings.IsLimited;

            // White mode wins over every other setting, including a limited account.
            if (App.WhiteLabel.WhiteMode)
            {
                WhiteLabel();
                return;
            }

            if (App.WhiteLabel.Mode == DesktopClient.Model.Modes.RedConnect)
            {
                if (isLimited)
                {
                    GotoRedConnectMode();
                    return;
                }
                // For a non-limited RedConnect account, the features follow the evaluation type,
                // and then the client adjusts the chat view and the connection.
                GotoTypeMode(session.EvaluationType);
                // A one-time request: the flag is cleared so the chat height is set to 400 only
                // once.
                if (App.Settings.ReopenChatWhenAvailable)
                {
                    App.Settings.ReopenChatWhenAvailable = false;
                    Views.Controls.ChatTab.ChatViewControl.ChatSize.Vertical = new System.Windows.GridLength(400);
                }
                // Brings the client online if it is offline when a full RedConnect account is
                // applied.
                if (App.Connection.State == DesktopClient.Model.OnlineState.Offline)
                {
                    App.Connection.GoOnline();
                }
                return;
            }

            if (isLimited)
            {
                Limited();
                return;
            }

            GotoTypeMode(session.EvaluationType);


        }

        /// <summary>
        /// Limited maps to Limited; Undefined, Trial, Payed and Gift map to Payed; Pro maps to Pro.
        /// Any other value changes nothing and leaves the previous switches in place.
        /// </summary>
        private void GotoTypeMode(EvaluationType type)
        {
            switch (type)
            {
                case EvaluationType.Limited:
                    Limited();
                    break;
                case EvaluationType.Undefined:
                case EvaluationType.Trial:
                case EvaluationType.Payed:
                case EvaluationType.Gift:
                    Payed();
                    break;
                case EvaluationType.Pro:
                    Pro();
                    break;
            }
        }
    }
}
