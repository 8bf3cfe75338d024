/*
 * Provides the language property and the commands that the user panel binds to. Most commands
 * forward to connection, UI or settings services, dialogs or Utils.OpenLink. The language and
 * reset actions first ask through Messages.Question and, only on confirmation, save settings and
 * restart the application.
 */
using System;
using DesktopClient.Classes;
using System.Windows.Input;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.View;
using DesktopClient.Views.Dialogs;
using DesktopClient.ViewModel.Visitors;
using DesktopClient.Views.Controls.MainLayout;
using RemoteDiagnostics.Types;
using System.Windows;

namespace DesktopClient.Views.Controls.MainLayout
{
    public class UserControlPanelViewModel : BaseViewModel<UserControlPanel>
    {
        public UserControlPanelViewModel(UserControlPanel view) : base(view) { }
        
        /// <summary>
        /// Any language other than ru reads as "en-US". The setter writes the new value to
        /// App.Settings and does not change App.Language itself.
        /// </summary>
        public string Culture {
            get {
                if (App.Language != SupportedLanguages.ru) 
                    return "en-US";
                
                return "ru-RU";
            }
            set {

                // A null tag is ignored, and nothing changes unless the user confirms. Saving
                // comes before App.Restart so the chosen language is stored when the application
                // restarts.
                if (value == null) return;
                Messages.Question(GetString.Get("msg_ChangeLanguage"), GetString.Get("msg_ChangeLanguage_Title"),
                      (ok) =>
                          {
                              if (!ok) return;

                              App.Settings.Language = value;
                              App.Settings.Save();

                              App.Restart();

                              InvokePropertyChanged("Culture");
                          });
            }
        }

        /// <summary>
        /// Every command getter in this class builds a new RelayCommand on each read, so the
        /// commands keep no state between uses.
        /// </summary>
        public ICommand History
        {
            get
            {
                return new RelayCommand(() =>
                                            {
                                                Utils.OpenLink("cabinet_url/statistics/history");
                                            });
            }
        }

        public ICommand Preferences
        {
            get
            {
                return new RelayCommand(() =>
                {
                    SettingsWindow.Show();
                });
            }
        }

        public ICommand ControlPanel
        {
            get
            {
                return new RelayCommand(() =>
                                            {
                                                Utils.OpenLink("cabinet_url/settings");
                                            });
            }
        }

        public ICommand Report
        {
            get
            {
                return new RelayCommand(() =>
                                            {
                                                new ReportBugWindow(null).ShowDialog();
                                            });
            }
        }

        public ICommand About
        {
            get
            {
                return new RelayCommand(() =>
                                            {
                                                AboutWindow.Show(null);
                                            });
            }
        } 
        
        public ICommand ShowLicense
        {
            get
            {
                return new RelayCommand(() =>
                                            {
                                                BuyWindow.Show(null);
                                            });
            }
        }

        public ICommand NavigateBuy
        {
            get {
                return new RelayCommand(() =>
                                            {
                                                Utils.OpenLink("cabinet_url/finances");
                                            });
            }
        }

        /// <summary>
        /// Reset has the same confirm-then-restart shape as the language setter.
        /// </summary>
        public ICommand Reset
        {
            get
            {
                return new RelayCommand(() =>
                {
                    Messages.Question(GetString.Get("msg_ResetSettings"), GetString.Get("msg_ResetSettings_Title"),
                    (ok) =>
                    {
                        if (!ok) return;

                        // The settings are reset, NeedsUpgrade is cleared on the reset values, and
                        // both are saved before the restart so the restarted application reads
                        // them.
                        App.Settings.Reset();
                        App.Settings.NeedsUpgrade = false;
                        App.Settings.Save();
                        App.Restart();
                    });
                });
            }
        }

        public ICommand Logout
        {
            get
            {
                return new RelayCommand(App.Logout);
            }
        }

        public ICommand Exit
        {
            get
            {
                // Passes false to App.Exit, as the login form's close button does.
                return new RelayCommand(() => App.Exit(false));
            }
        }

        public ICommand Help
        {
            get
            {
                return new RelayCommand(() =>
                                            {
                                                Utils.OpenLink("provider_url");
                                            });
            }
        }

        public ICommand GoOnline
        {
            get
            {
                return new RelayCommand(() => App.Connection.GoOnline());
            }
        }

        public ICommand GoAway
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // Away does nothing while the Away feature is disabled, and the other status
                    // commands have no such check.
                    if (!App.Features.Away.IsEnabled) return;
                    App.Connection.GoAway();
                });
            }
        }

        public ICommand GoDnd
        {
            get
            {
                // The DND command sets extended away on the connection.
                return new RelayCommand(() => App.Connection.GoExtendedAway());
            }
        }

        public ICommand GoOffline
        {
            get
            {
                return new RelayCommand(() => App.Connection.GoOffline(true));
            }
        }

        public ICommand Minimize
        {
            get
            {
                return new RelayCommand(App.UI.Minimize);
            }
        }

        public ICommand Maximize
        {
            get
            {
                return new RelayCommand(() =>
                {
                    // The button toggles: a maximized window is restored and any other window is
                    // maximized.
                    if (App.UI.IsMaximized) {
                        App.UI.RestoreWindowSize();
                    } else {
                        App.UI.Maximize();
                    }
                });
            }
        }

        public ICommand ViewModeCommand
        {
            get
            {
                return new RelayCommand<string>(delegate(string param)
                {
                    // The parameter must be the name of a VisitorTemplates member. Enum.Parse
                    // matches case-sensitively here and throws ArgumentException for any other
                    // string.
                    App.Router.VisitorListMode = (VisitorTemplates)Enum.Parse(typeof(VisitorTemplates), param);
                });
            }
        }

        public ICommand GenerateAccessCode 
        {
            get {
                return new RelayCommand(() => {
                   // The generated code goes straight to the clipboard and nothing is shown.
                   Clipboard.SetText (AccessCode.Generate());
                });
            }
        }

        public ICommand OnlineHelp {
            get {
                return new RelayCommand(() => {
                    // An empty delegate is passed as the window's callback.
                    TalneDorWindow.Show(() => {});
                });
            }
        }
    }
}
