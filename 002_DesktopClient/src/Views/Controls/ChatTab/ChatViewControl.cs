/*
 * Hosts one visitor's chat as a templated WPF control: it looks up named parts of its template,
 * wires keyboard, mouse and drag-and-drop handlers to them, and creates a ChatViewViewModel that
 * becomes the DataContext of the layout root. The constructor subscribes to application-wide
 * events, OnApplyTemplate registers hotkey callbacks and ends by calling DoLoad, and Close removes
 * those subscriptions and disposes the child parts. DoLoad needs Initialize to have supplied the
 * chat first; until then the viewmodel is not created and Visitor returns null. Quick-response
 * popup state, tag creation, file drops, editing the last sent message and in-chat text search are
 * driven from here, mostly through dependency properties that the template binds to.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using Awesomium.Core;
using DesktopClient.Controls;
using DesktopClient.Controls.PopupMenu;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.ViewModel;
using System.Windows.Shapes;
using DesktopClient.Views.Controls.Common;
using DesktopClient.View;
using System.Windows.Threading;

namespace DesktopClient.Views.Controls.ChatTab
{
	/// <summary>
	/// Represents one chat window with all associated logic
	/// </summary>
	public class ChatViewControl : Control
	{
		/// <summary>
		/// Tells the Loaded handler which timing measurement to finish: the open time on the first
		/// load that has a visitor, the switch time on every later load.
		/// </summary>
		private bool _firstOpening = true;

        /// <summary>
        /// Written by UpdateIsCurrent; true only when this control's visitor is non-null and is the
        /// same object as the application's current visitor.
        /// </summary>
        public static readonly DependencyProperty IsCurrentProperty = DependencyProperty.Register(
           "IsCurrent",
           typeof(bool),
           typeof(ChatViewControl), new PropertyMetadata { DefaultValue = false });

        #region Static properties and initialization
		static ChatViewControl()
		{
			// Makes the control take its default style, and so the template whose parts
			// OnApplyTemplate reads, from a style keyed on this type.
			DefaultStyleKeyProperty.OverrideMetadata(typeof(ChatViewControl), new FrameworkPropertyMetadata(typeof(ChatViewControl)));
		}
		#endregion

		#region Constructors and initilization
		public ChatViewControl()
		{
			// No application services are available in the designer, so no handlers or commands
			// are wired there.
			if (App.IsDesignMode)
			{
				return;
			}

			App.BusinessLog.Chats.RegisterUsage();

			// Processing data loading into new chat
			Loaded += (param0, param1) =>
			{
				// Loaded can fire again each time the control re-enters the visual tree, for
				// example when switching between chats; both timers are reset afterwards so the
				// next open or switch is measured from scratch.
				if (Visitor != null)
				{
					Log.Information("ChatViewControl", "Finished loading chat");
					// Finishing and resetting time tracking
					if (_firstOpening)
					{
						App.BusinessLog.ChatOpenTime.Finish(Visitor.Id);
					}
					else
					{
						App.BusinessLog.ChatSwitchTime.Finish(Visitor.Id);
					}
					App.BusinessLog.ChatSwitchTime.Reset(Visitor.Id);
					App.BusinessLog.ChatOpenTime.Reset(Visitor.Id);
					_firstOpening = false;
				}
			};

			// Marking last message as read
			this.AddHandler(
				PreviewMouseDownEvent,
				new MouseButtonEventHandler((s, e) =>
				{
					// Any mouse press inside the chat counts as reading the latest message;
					// handledEventsToo lets presses already handled by inner controls still reach
					// this handler.
					if (Visitor == null || Visitor.Chat == null)
					{
						return;
					}
					Visitor.Chat.ChatState.OnMessageRead();               
				}),
				handledEventsToo: true);

			// Initializing commands
			SelectNewQuickRespondTagCommand = new RelayCommand<QuickResponseTag>(SelectNewQuickRespond);
			// These are plain CLR commands stored in dependency properties so the template can
			// bind buttons to them.
			CreateNewTagForQuickResponseCommand = new RelayCommand(CreateNewTagForQuickResponse);
			InstallChat = new RelayCommand(() => Utils.OpenLink("cabinet_url/welcome"));
			// Closing collapses the chat row to zero height and then sets the reopen flag; because
			// the flag is set after the size change, it ends up true even if the Vertical handler
			// below runs for that change.
			CloseChat = new RelayCommand(() =>
			{
				ChatSize.Vertical = new GridLength(0);
				App.Settings.ReopenChatWhenAvailable = true;
			});
			// ChatSize is static, so this handler sees Vertical changes made by any chat view;
			// every such change clears the reopen flag.
			ChatSize.PropertyChanged += (s, e) =>
			{
				if (e.PropertyName == "Vertical")
				{
					App.Settings.ReopenChatWhenAvailable = false;
				}
			};

			// Processing global events
			App.UI.MainWindow.MouseLeftButtonDown += GlobalClick;

			// Initializing list of events
			AddHandler(PreviewDragEnterEvent, new DragEventHandler(OnPreviewDragEnter), true);
			// DragOver is also routed to OnPreviewDragEnter so the drop panel is shown again if a
			// leave event collapsed it while the drag continues over the control.
			AddHandler(PreviewDropEvent, new DragEventHandler(OnPreviewDrop), true);
			AddHandler(PreviewDragOverEvent, new DragEventHandler(OnPreviewDragOver), true);
			AddHandler(DragOverEvent, new DragEventHandler(OnPreviewDragEnter), true);
			AddHandler(PreviewDragLeaveEvent, new DragEventHandler(OnPreviewDragLeave), true);

			// Removed again in Close; without that the application would keep calling into a
			// discarded control.
			App.Visitors.CurrentVisitorChanged += CurrentVisitorChanged;
		}

		/// <summary>
		/// Recomputes IsCurrent on every change of the current visitor, and marks the last message
		/// read when this chat is the one that became current.
		/// </summary>
		private void CurrentVisitorChanged(object sender, EventArgs e)
		{
			UpdateIsCurrent();
			if (IsCurrent && Visitor != null && Visitor.Chat != null)
			{
				Visitor.Chat.ChatState.OnMessageRead();
			}
		}

		private void UpdateIsCurrent()
		{
			// Reference identity is used, not value equality; the null check keeps two nulls from
			// counting as current.
			IsCurrent = Object.ReferenceEquals(App.Visitors.Current, Visitor) && Visitor != null;
		}
		
		public bool IsCurrent
        {
            get { return (bool)GetValue(IsCurrentProperty); }
            set { SetValue(IsCurrentProperty, value); }
        }
		#endregion

		/// <summary>
		/// Files go to App.Visitors.Current rather than this control's Visitor, and nothing is sent
		/// when file transfer is disabled, there is no current visitor or the operator is only
		/// supervising.
		/// </summary>
		void OnPreviewDrop(object s, DragEventArgs e)
		{
			// Collapsed first so the drop panel closes even when the drop is then rejected.
			PanelDropVisibility = Visibility.Collapsed;
			if (!App.Features.FileTransfer.IsEnabled)
			{
				return;
			}

			Visitor visitor = App.Visitors.Current;
			if (visitor == null)
			{
				return;
			}

			if (visitor.IsSupervising)
			{
				return;
			}

			// GetData with conversion returns null when the dragged data holds no file list;
			// otherwise each path is passed to SendFile in the order given.
			string[] files = (string[])e.Data.GetData(DataFormats.FileDrop, true);
			if (files == null)
			{
				return;
			}

			// Sending each file for current visitor
			foreach (var file in files)
			{
				visitor.SendFile(file);
			}
		}

		void OnPreviewDragLeave(object s, DragEventArgs e)
		{
			PanelDropVisibility = Visibility.Collapsed;
		}

		/// <summary>
		/// With file transfer disabled the drag shows a no-drop effect; when enabled the effect is
		/// left to the default handling.
		/// </summary>
		void OnPreviewDragOver(object s, DragEventArgs e)
		{
			if (!App.Features.FileTransfer.IsEnabled)
			{
				e.Effects = DragDropEffects.None;
				e.Handled = true;
			}
		}

		/// <summary>
		/// The interceptor is notified on every enter and drag-over, before any checks. The drop
		/// panel is shown only when a chat is current, the panel is still collapsed, the data
		/// carries files, file transfer is enabled and this control's visitor is not supervising.
		/// </summary>
		void OnPreviewDragEnter(object s, DragEventArgs e)
		{
			App.Interceptor.Invoke("DragEnter", e.Data, e.Source);

			// Making drop box with labels visible
			if (App.Chat.Current != null &&
				PanelDropVisibility == Visibility.Collapsed &&
				e.Data.GetDataPresent(DataFormats.FileDrop, true))
			{
				if (!App.Features.FileTransfer.IsEnabled)
				{
					return;
				}

				// Not showing this panel for supervisors
				if (Visitor.IsSupervising)
				{
					return;
				}
				PanelDropVisibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// Any left click on the main window closes the quick-response popup, but only once the
		/// template has supplied the popup part.
		/// </summary>
		void GlobalClick(object sender, MouseButtonEventArgs e)
		{
			if (_suggestionPopup == null)
			{
				return;
			}
			IsQuickResponsesOpen = false;
		}

		/// <summary>
		/// An empty or whitespace tag name shows a notification that grows more insistent while it
		/// stays visible: with none shown the level resets to 0, the base text is used and the
		/// level becomes 1; a second click while it is still shown uses the "_explain" text (level
		/// 2); a third and later ones use "_explain_harder". Clear before Add keeps a single
		/// notification under that id.
		/// </summary>
		private void CreateNewTagForQuickResponse()
		{
			if (_cmdAddTag == null || _viewmodel == null)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(NewTagText))
			{
				bool hasNotification = App.Notifications.Any("AddQuickResponse");
				App.Notifications.Clear("AddQuickResponse");

				string key = "txt_quick_respond_tag_label_required";
				if (hasNotification)
				{
					if (_quickResponseNotificationLevel == 1)
					{
						key += "_explain";
					}
					if (_quickResponseNotificationLevel > 1)
					{
						key += "_explain_harder";
					}
				}
				else
				{
					_quickResponseNotificationLevel = 0;
				}

				App.Notifications.Add(
							GetString.Get(key),
							"AddQuickResponse");
				_quickResponseNotificationLevel++;
			}
			else
			{
				// A valid name ends the escalation, closes the add-tag menu, creates the tag,
				// empties the editor and stores the typed message as a quick response under that
				// tag.
				_quickResponseNotificationLevel = 0;

				_cmdAddTag.IsChecked = false;

				var tag = App.QuickResponses.CreateTag(NewTagText, lookForExisting: true);
				NewTagText = string.Empty;

				// Adding quick question and closing popup menu
				App.QuickResponses.CreateQuickResponse(
					_viewmodel.CurrentMessage.Value,
					tag);
				App.QuickResponses.CommitAll();
			}
		}

		/// <summary>
		/// Same as the valid-name path of CreateNewTagForQuickResponse but with an existing tag
		/// picked from the menu; it needs the cmdAddTag template part, since that is used without a
		/// null check.
		/// </summary>
		private void SelectNewQuickRespond(QuickResponseTag tag)
		{
			if (_viewmodel == null)
			{
				return;
			}

			_cmdAddTag.IsChecked = false;

			// Adding quick question and closing popup menu
			App.QuickResponses.CreateQuickResponse(
				_viewmodel.CurrentMessage.Value,
				tag);
			App.QuickResponses.CommitAll();
		}

		/// <summary>
		/// Only stores the chat; the viewmodel is created later by DoLoad, either at the end of
		/// OnApplyTemplate or on the first read of Visitor.
		/// </summary>
		internal void Initialize(Chat chat)
		{
			Log.Information("ChatViewControl", "ChatViewControl.Initialize()");
			_chat = chat;
		}

		/// <summary>
		/// Shared by every chat view, so collapsing the chat row in one instance changes the layout
		/// size object all instances use.
		/// </summary>
		public static ChatLayoutSize ChatSize = new ChatLayoutSize();

		/// <summary>
		/// Chat ViewModel
		/// </summary>
		internal ChatViewViewModel _viewmodel;

		/// <summary>
		/// Main grid of chat window
		/// </summary>
		public Grid LayoutRoot;

		/// <summary>
		/// Control where client is placed
		/// </summary>
		public ChatControl chatControl;

		/// <summary>
		/// Visitor details ContentPresenter
		/// </summary>
		public ContentPresenter visitorDetailsPlaceholder;

		/// <summary>
		/// Control with cobrowse logic
		/// </summary>
		public CobrowseView cobrowse;

		/// <summary>
		/// Main tab control
		/// </summary>
		public TabControl tabControl;

		/// <summary>
		/// Tab containing dynamic log
		/// </summary>
		public TabItem _logHolder;

		/// <summary>
		/// Connected chat model, containing all network logic
		/// </summary>
		public Chat _chat;

		/// <summary>
		/// Placeholder for text controls
		/// </summary>
		public ContentControl _textControlholder;

		/// <summary>
		/// Tab item conaining cobrowse control
		/// </summary>
		private TabItem _itemCobrowse;

		/// <summary>
		/// Menu item for add quick response
		/// </summary>
		private RibbonMenuButton _cmdAddTag;

		/// <summary>
		/// Text box for typing messages
		/// </summary>
		private GrammarBox _txtMessage;

		/// <summary>
		/// Popup with quick response suggestions
		/// </summary>
		internal PopupMenu _suggestionPopup;

		/// <summary>
		/// Looked up under the same template name "Popup" as _suggestionPopup; this reference
		/// receives keys forwarded from the message box.
		/// </summary>
		private PopupMenu _popup;

		private KeyConverter _keyConverter = new KeyConverter();

		public static readonly DependencyProperty HeaderFontColorProperty = DependencyProperty.Register(
			"HeaderFontColor",
			typeof(Brush),
			typeof(ChatViewControl),
			new PropertyMetadata(null));

		public static readonly DependencyProperty HeaderFontWeightProperty = DependencyProperty.Register(
			"HeaderFontWeight",
			typeof(FontWeight),
			typeof(ChatViewControl),
			new PropertyMetadata(FontWeights.Normal));

		public static readonly DependencyProperty HeaderColorProperty = DependencyProperty.Register(
			"HeaderColor",
			typeof(Brush),
			typeof(ChatViewControl),
			new PropertyMetadata(null));

		/// <summary>
		/// Flag indicating that cobrowse was requested by switching to it
		/// </summary>
		private bool _requireCobrowse;

		/// <summary>
		/// Dependency for selected command
		/// </summary>
		public static readonly DependencyProperty SelectNewQuickRespondTagCommandProperty =
			DependencyProperty.Register("SelectNewQuickRespondTagCommand",
			typeof(ICommand),
			typeof(ChatViewControl),
			new PropertyMetadata(null));

		public static readonly DependencyProperty InstallChatProperty = DependencyProperty.Register(
			"InstallChat",
			typeof(ICommand),
			typeof(ChatViewControl),
			new PropertyMetadata(null));

		public static readonly DependencyProperty CloseChatProperty = DependencyProperty.Register(
			"CloseChat",
			typeof(ICommand),
			typeof(ChatViewControl),
			new PropertyMetadata(null));

		public static readonly DependencyProperty CreateNewTagForQuickResponseCommandProperty =
			   DependencyProperty.Register("CreateNewTagForQuickResponseCommand",
			   typeof(ICommand),
			   typeof(ChatViewControl),
			   new PropertyMetadata(null));

		public static readonly DependencyProperty NewTagTextProperty = DependencyProperty.Register(
			"NewTagText",
			   typeof(string),
			   typeof(ChatViewControl),
			   new PropertyMetadata(null));

		// Open state of popup menu
		public static readonly DependencyProperty IsQuickResponsesOpenProperty =
			DependencyProperty.Register("IsQuickResponsesOpen",
			typeof(bool),
			typeof(ChatViewControl),
			new PropertyMetadata(false));

		public static readonly DependencyProperty IsTagEditorVisibleProperty =
			DependencyProperty.Register("IsTagEditorVisible",
			typeof(bool),
			typeof(ChatViewControl),
			new PropertyMetadata(false));

		public static readonly DependencyProperty PanelDropVisibilityProperty =
			DependencyProperty.Register("PanelDropVisibility",
			typeof(Visibility),
			typeof(ChatViewControl),
			new PropertyMetadata(Visibility.Collapsed));

		public static readonly DependencyProperty CurrentFoundMessageProperty = DependencyProperty.Register(
			"CurrentFoundMessage",
			typeof(TextMessage),
			typeof(ChatViewControl),
			new PropertyMetadata(null));

		public static readonly DependencyProperty CurrentFoundMessageIndexProperty = DependencyProperty.Register(
			"CurrentFoundMessageIndex",
			typeof(int),
			typeof(ChatViewControl),
			new PropertyMetadata(0));

		/// <summary>
		/// Counts consecutive empty-name attempts while the "AddQuickResponse" notification stays
		/// visible; picks the suffix of the notification text.
		/// </summary>
		int _quickResponseNotificationLevel = 0;

		#region Override OnTemplateApplied
		/// <summary>
		/// Each part is fetched with an "as" cast, so a template without that part leaves the field
		/// null and the related wiring is skipped. DoLoad runs last so the viewmodel is attached to
		/// parts found here.
		/// </summary>
		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			if (App.IsDesignMode)
			{
				return;
			}

			// Initializing controls
			LayoutRoot = GetTemplateChild("LayoutRoot") as Grid;
			visitorDetailsPlaceholder = GetTemplateChild("visitorDetailsPlaceholder") as ContentPresenter;
			cobrowse = GetTemplateChild("cobrowse") as CobrowseView;
			chatControl = GetTemplateChild("chatControl") as ChatControl;
			if (chatControl != null)
			{
				// The first item of the chat control's context menu is used as the copy command;
				// the direct cast needs a context menu to be set and its first item to be a
				// MenuItem.
				var copyItem = (MenuItem)chatControl.ContextMenu.Items[0];

				// Processing opening of default context menu
				chatControl.ContextMenuOpening += (param0, param1) =>
					{
						// Re-evaluated at every opening, so Copy is enabled only while text is
						// selected.
						copyItem.IsEnabled = ChatTextBox.HasSelection();
					};
				copyItem.Click += (param0, param1) =>
				{
					ChatTextBox.CopyToClipboard();
				};
			}

			tabControl = GetTemplateChild("tabControl") as TabControl;
			if (tabControl != null)
			{
				tabControl.SelectionChanged += (param0, param1) =>
				{
					// Selecting the tab at index 1 permanently turns off the cobrowse tip.
					if (tabControl.SelectedIndex == 1)
					{
						App.Settings.ShowCobrowseTip = false;
					}
				};
			}

			// Getting placeholder where text controls should be placed as soon as possible
			_textControlholder = GetTemplateChild("textControlHolder") as ContentControl;

			// Processing opening of dynamic log, because it adds much overload
			_logHolder = GetTemplateChild("logHolder") as TabItem;
			if (_logHolder != null)
			{
				_logHolder.IsVisibleChanged += (param0, param1) =>
				{
					// The log control is built once, the first time the tab becomes visible while
					// still empty; its binding has no source, so DynamicLog is resolved against
					// the inherited DataContext.
					if (_logHolder.Content != null)
					{
						return;
					}

					if (!_logHolder.IsVisible)
					{
						return;
					}

					DynamicLogControl ctrl = new DynamicLogControl();
					ctrl.SetBinding(DynamicLogControl.LogProperty, new Binding
					{
						Path = new PropertyPath("DynamicLog")
					});

					_logHolder.Content = ctrl;
				};
			}

			_itemCobrowse = GetTemplateChild("itemCobrowse") as TabItem;
			if (_itemCobrowse != null)
			{
				_itemCobrowse.Loaded += (param0, param1) =>
				{
					// Removing attention from cobrowse tab
					if (App.BusinessLog.Cobrowse.Value == 0 && !App.Settings.CobrowseShowed)
					{
						App.Settings.CobrowseShowed = true;
						App.Settings.Save();
					}

					// Processing loading of cobrowse tab after attempt of activation
					if (_requireCobrowse)
					{
						tabControl.SelectedItem = _itemCobrowse;
					}
				};
			}


			// Escape anywhere in the control, even when already handled, ends an active text
			// search; the viewmodel is used without a null check.
			AddHandler(KeyUpEvent, new KeyEventHandler((s, e) =>
			{
				if (e.Key == Key.Escape && _viewmodel.IsTextSearchActive.Value == true)
				{
					_viewmodel.IsTextSearchActive.Value = false;
				}
			}), true);

			// Each callback comes with a predicate that decides whether the hotkey applies at that
			// moment; both are unregistered in Close.
			App.Hotkeys.RegisterActionCallback(HotkeyAction.OpenQuickResponsesList, OpenQuickResponsesList, CanUseQuickResponses);
			App.Hotkeys.RegisterActionCallback(HotkeyAction.EditLastMessage, EditLastMessage, CanEditLastMessage);

			// Initializing controls
			_popup = GetTemplateChild("Popup") as PopupMenu;
			_txtMessage = GetTemplateChild("txtMessage") as GrammarBox;
			if (_txtMessage != null)
			{
				// Processing keys on control
				_txtMessage.PreviewKeyDown += (s, e) =>
					{
						try
						{
							bool handle = true;
							// Processing keys
							string typedText = _viewmodel.CurrentMessage.Value ?? "";
							// Compact means at most 25 characters and a single line: "thanks" (6
							// characters) is compact, 26 characters or any line break is not, so
							// Up then moves the caret instead.
							bool compactMode = (typedText.Length <= 25 && !typedText.Contains("\n"));
							// Processing quick response shortcut
							if (compactMode && e.Key == Key.Up && !App.Settings.QuickResponseHotkey)
							{
								if (!IsQuickResponsesOpen) // not opened off
								{
									if (App.Features.QuickResponse.IsEnabled)
									{
										App.BusinessLog.QuickResponses_UpKey.RegisterUsage();
										IsQuickResponsesOpen = true;
										_viewmodel.UpdateSuggestions();
									}
								}
								else
								{
									e.Handled = true;
									if (e.Key == Key.Escape)
									{
										IsQuickResponsesOpen = false;
									}
									else
									{
										e.Handled = false;
									}
								}
							}
							else
							{
								// While the popup is open, keys are meant for it; the Handled
								// values set here decide only when no popup part exists, because
								// the ProcessKey call below overwrites Handled.
								if (IsQuickResponsesOpen)
								{
									e.Handled = true;
									if (e.Key == Key.Escape)
									{
										IsQuickResponsesOpen = false;
									}
									else
									{
										e.Handled = false;
									}
								}
								else
								{
									bool ctrlPressed = ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control);
									if (e.Key == Key.Return)
									{
										// With SendOnCtrlEnter on, only Ctrl+Enter sends; with it
										// off, only plain Enter sends. Whitespace-only text is
										// never sent and the key continues normally.
										if ((App.Settings.SendOnCtrlEnter && ctrlPressed) ||
											(!App.Settings.SendOnCtrlEnter && !ctrlPressed)
										   )
										{
											// The text is captured now, so later edits to the box
											// do not change what is sent.
											var currentText = _viewmodel.CurrentMessage.Value;

											if (!String.IsNullOrWhiteSpace(currentText))
											{
												e.Handled = true;
												// Sending is queued rather than run inline, so it
												// happens after this key handler returns.
												App.Miscalenious.DoOnUIThreadAsync(() =>
												{
													_viewmodel.SendCurrentMessageCommand.Execute(currentText);
												});
												// Clearing handle stops the popup from also
												// processing the Return that sent the message.
												handle = false;
											}
										}
									}
								}
							}

							if (_popup != null)
							{
								if (handle)
								{
									e.Handled = _popup.ProcessKey(e.Key);
								}
							}
						}
						catch (Exception ex)
						{
							// Errors are logged with the key and swallowed, so they do not leave
							// the event handler.
							ExceptionManager.Error(ex, "ChatViewControl", String.Format("Error while handling key {0}", e.Key));
						}
					};

				// Processing close of popup based on control losing focus
				_txtMessage.PreviewLostKeyboardFocus += (s, e) => { IsQuickResponsesOpen = false; };

				// Opening quick responses by typing "*"
				_txtMessage.TextChanged += (param0, param1) =>
				{
					// Opens only when the whole box is exactly "*", e.g. typing "*" into an empty
					// box; "a*" does not open it.
					if (_txtMessage.Text == "*" && App.Features.QuickResponse.IsEnabled)
					{
						App.BusinessLog.QuickResponses_UpKey.RegisterUsage();
						IsQuickResponsesOpen = true;
						_viewmodel.UpdateSuggestions();
					}
				};

				// Closing quick response popup when clicking on the text box
				_txtMessage.AddHandler(UIElement.MouseLeftButtonDownEvent, new MouseButtonEventHandler(
					(s, e) =>
					{
						// handledEventsToo is needed because the text box handles left mouse down
						// itself.
						IsQuickResponsesOpen = false;
					}), handledEventsToo: true);
			}

			_cmdAddTag = GetTemplateChild("cmdAddTag") as RibbonMenuButton;
			if (_cmdAddTag != null)
			{
				// Hiding tag editor on menu opening, which requires a message
				_cmdAddTag.OnOpening +=
					(s, e) =>
					{
						// The add-tag menu needs typed text to save as the response; without it
						// the opening is cancelled and a hint is shown next to the visitor's tab.
						IsTagEditorVisible = false;
						if (String.IsNullOrWhiteSpace(_viewmodel.CurrentMessage.Value))
						{
							e.Cancel = true;
							ShowHelpNotification_MessageRequiredForQuickResponse();
						}
					};
			}

			var cmdQuickRespond = GetTemplateChild("cmdQuickResponds") as ToggleButton;
			if (cmdQuickRespond != null)
			{
				cmdQuickRespond.Checked += (param0, param1) =>
				{
					App.BusinessLog.QuickResponses_ButtonClick.RegisterUsage();
				};
			}

			_suggestionPopup = GetTemplateChild("Popup") as PopupMenu;
			if (_suggestionPopup != null)
			{
				_suggestionPopup.OnCommand += (s, e) =>
					{
						// Every chosen suggestion is counted both for that quick response and in
						// the overall usage log.
						App.QuickResponses.RegisterUsage(e.Item);
						App.BusinessLog.QuickResponses_Usage.RegisterUsage();
					};
			}

			// Redirect menu
			var redirectMenu = GetTemplateChild("cmdRedirect") as RibbonMenuButton;
			if (redirectMenu != null)
			{
				redirectMenu.OnOpening += (s, e) =>
					{
						// When redirection is not active the menu never opens; repeated clicks
						// alternate between showing and clearing the explanation under the
						// visitor's id.
						if (App.Operators.IsRedirectionActive)
						{
							return;
						}

						e.Cancel = true;
						if (App.Notifications.Any(Visitor.Id))
						{
							App.Notifications.Clear(Visitor.Id);
						}
						else
						{
							App.Notifications.Add(GetString.Get("txt_redirect_need_more_operators"), Visitor.Id);
						}
					};
			}

			var cmdTip = GetTemplateChild("CobrowseTip") as ContentControl;
			if (cmdTip != null)
			{
				cmdTip.MouseLeftButtonDown += (param0, param1) =>
				{
				};
			}

			var closeButton = GetTemplateChild("cmdCloseCobrowseTip") as ButtonBase;
			if (closeButton != null)
			{
				closeButton.Click += (param0, param1) =>
				{
					App.Settings.ShowCobrowseTip = false;
				};
			}

			App.Interceptor.Creation.OnChat(this);

			// Doing load after performed plugins initialization, because control can be replaced at plugin
			DoLoad();
		}
		#endregion

		/// <summary>
		/// Hotkey predicate. When the hotkey is Left and the box has text, it returns false so Left
		/// keeps moving the caret; otherwise it applies only while focus is inside the message box.
		/// </summary>
		private bool CanEditLastMessage()
		{
			if (App.Debug.LastVisitorChats)
			{
				return false;
			}

			// Not allowed on supervising
			if (Visitor != null && Visitor.IsSupervising)
			{
				return false;
			}

			// If control is empty, can edit last message
			if(App.Hotkeys.Get(HotkeyAction.EditLastMessage).Key == Key.Left && !String.IsNullOrEmpty(_txtMessage.Text))
			{
				return false;
			}

			return _txtMessage.IsKeyboardFocusWithin;
		}

		private bool CanUseQuickResponses()
		{
			if (App.Debug.LastVisitorChats)
			{
				return false;
			}

			// Not triggering on up key with non empty field at small chat
			if (App.Hotkeys.Get(HotkeyAction.OpenQuickResponsesList).Key == Key.Up && _txtMessage.Text != null)
			{
				if (_txtMessage.Text.Length > 25 || _txtMessage.Text.Contains("\n"))
				{
					return false;
				}
			}

			// Also requires the feature, the user setting, a non-supervising visitor and a closed
			// popup; Visitor and _txtMessage are used without null checks.
			return _txtMessage.IsKeyboardFocusWithin && App.Features.QuickResponse.IsEnabled && !Visitor.IsSupervising && App.Settings.QuickResponseEnabledByUser && !IsQuickResponsesOpen;
		}

		/// <summary>
		/// Picks the last outgoing text message and asks the viewmodel to correct it, provided it
		/// has a visitor and is no older than 30 minutes by the local clock: sent 25 minutes ago it
		/// is edited, 31 minutes ago nothing happens.
		/// </summary>
		private void EditLastMessage(string action)
		{
			if (!App.Features.General.IsEnabled)
			{
				return;
			}

			// Getting message with last operator's response
			var lastMyMessage = _viewmodel.Visitor.MessageHistory
				.Where(c => c is TextMessage)
				.LastOrDefault(c => !c.IsIncoming);
			if (lastMyMessage == null ||
				lastMyMessage.Visitor == null ||
				DateTime.Now - lastMyMessage.TimeStamp > TimeSpan.FromMinutes(30)
			   )
			{
				return;
			}

			_viewmodel.CorrectMessageCommand.Execute(lastMyMessage);
		}

		private void OpenQuickResponsesList(string action)
		{
			if (!App.Features.QuickResponse.IsEnabled)
			{
				return;
			}

			// The help hint is switched off for good the first time the list is opened this way.
			App.BusinessLog.QuickResponses_UpKey.RegisterUsage();

			if (App.Settings.ShowQuickResponseHelp)
			{
				App.Settings.ShowQuickResponseHelp = false;
			}
			IsQuickResponsesOpen = true;

			// The selection is reset before suggestions are rebuilt, so the list opens without a
			// previously chosen entry.
			_viewmodel.ResetCurrentQuickResponse();
			_viewmodel.UpdateSuggestions();
		}

		/// <summary>
		/// Sets cursor to a text box to the end after inserting the macro
		/// </summary>
		public void MoveCursorToLastSymbolAtChat()
		{
			if (_txtMessage == null || _txtMessage.Text == null)
			{
				return;
			}

			_txtMessage.Focus();
			// Puts the caret after the last character, e.g. position 5 for "Hello".
			_txtMessage.SelectionStart = _txtMessage.Text.Length;
		}

		void ShowHelpNotification_MessageRequiredForQuickResponse()
		{
			if (Visitor == null)
			{
				return;
			}

			// Showing message near channel tab
			var visitorId = Visitor.Id;
			// Clearing first keeps a single notification under the visitor's id.
			App.Notifications.Clear(visitorId);
			App.Notifications.Add(GetString.Get("txt_quick_responses_message_required"), visitorId);
		}

		#region Properties
		/// <summary>
		/// Returns attached visitor
		/// </summary>
		public Visitor Visitor
		{
			get
			{
				// Reading Visitor can create the viewmodel and attach it, with all DoLoad side
				// effects; each read before Initialize retries and returns null.
				if (_viewmodel == null)
				{
					DoLoad();
				}
				if (_viewmodel != null)
				{
					return _viewmodel.Visitor;
				}

				return null;
			}
		}

		/// <summary>
		/// Returns viewmodel
		/// </summary>
		public ChatViewViewModel ViewModel
		{
			get
			{
				return _viewmodel;
			}
		}

		public Brush HeaderFontColor
		{
			get
			{
				return (Brush)GetValue(HeaderFontColorProperty);
			}
			set
			{
				SetValue(HeaderFontColorProperty, value);
			}
		}

		public FontWeight HeaderFontWeight
		{
			get
			{
				return (FontWeight)GetValue(HeaderFontWeightProperty);
			}
			set
			{
				SetValue(HeaderFontWeightProperty, value);
			}
		}

		public Brush HeaderColor
		{
			get
			{
				return (Brush)GetValue(HeaderColorProperty);
			}
			set
			{
				SetValue(HeaderColorProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets command executed for select new quick respond tag
		/// </summary>
		public ICommand SelectNewQuickRespondTagCommand
		{
			get
			{
				return (ICommand)GetValue(SelectNewQuickRespondTagCommandProperty);
			}
			set
			{
				SetValue(SelectNewQuickRespondTagCommandProperty, value);
			}
		}

		public ICommand InstallChat
		{
			get { return (ICommand)GetValue(InstallChatProperty); }
			set { SetValue(InstallChatProperty, value); }
		}

		public ICommand CloseChat
		{
			get { return (ICommand)GetValue(CloseChatProperty); }
			set { SetValue(CloseChatProperty, value); }
		}

		public ICommand CreateNewTagForQuickResponseCommand
		{
			get
			{
				return (ICommand)GetValue(CreateNewTagForQuickResponseCommandProperty);
			}
			set
			{
				SetValue(CreateNewTagForQuickResponseCommandProperty, value);
			}
		}

		public String NewTagText
		{
			get
			{
				return (String)GetValue(NewTagTextProperty);
			}
			set
			{
				SetValue(NewTagTextProperty, value);
			}
		}

		/// <summary>
		/// Gets or sets whether popup menu with quick respond is opened
		/// </summary>
		public Boolean IsQuickResponsesOpen
		{
			get
			{
				return (Boolean)GetValue(IsQuickResponsesOpenProperty);
			}
			set
			{
				SetValue(IsQuickResponsesOpenProperty, value);
			}
		}

		public Boolean IsTagEditorVisible
		{
			get
			{
				return (Boolean)GetValue(IsTagEditorVisibleProperty);
			}
			set
			{
				SetValue(IsTagEditorVisibleProperty, value);
			}
		}

		public Visibility PanelDropVisibility
		{
			get
			{
				return (Visibility)GetValue(PanelDropVisibilityProperty);
			}
			set
			{
				SetValue(PanelDropVisibilityProperty, value);
			}
		}

		public TextMessage CurrentFoundMessage
		{
			get
			{
				return (TextMessage)GetValue(CurrentFoundMessageProperty);
			}
			set
			{
				SetValue(CurrentFoundMessageProperty, value);
			}
		}

		public int CurrentFoundMessageIndex
		{
			get
			{
				return (int)GetValue(CurrentFoundMessageIndexProperty);
			}

			set
			{
				SetValue(CurrentFoundMessageIndexProperty, value);
			}
		}
		#endregion

		#region Logic
		/// <summary>
		/// Creates the viewmodel and attaches it to the chat layout
		/// </summary>
		private void DoLoad()
		{
			// Repeated calls create at most one viewmodel and one details view, but reassign the
			// DataContext and queue the visibility and IsCurrent updates again each time.
			if (_chat == null)
			{
				return;
			}

			// Creating viewmodel
			if (_viewmodel == null)
			{
				_viewmodel = new ChatViewViewModel(this, _chat);
			}

			// Attaching datacontext
			if (LayoutRoot != null)
			{
				LayoutRoot.DataContext = _viewmodel;
			}

			// Adding visitor details view
			if (visitorDetailsPlaceholder != null && visitorDetailsPlaceholder.Content == null)
			{
				visitorDetailsPlaceholder.Content = new VisitorDetailsView { DataContext = _viewmodel.Visitor };
			}

			App.Miscalenious.DoOnUIThreadAsync(() =>
			{
				// Making it visible after 50 ms, because height width of chat.ActualWidth can be zero
				if (tabControl != null)
				{
					tabControl.Visibility = Visibility.Visible;
				}
			}, DispatcherPriority.Normal, 50);

			// Queued so IsCurrent is computed after the viewmodel, and therefore Visitor, exists.
			App.Miscalenious.DoOnUIThreadAsync(UpdateIsCurrent);
		}

		public VisitorDetailsView VisitorDetailsView
		{
			get
			{
				// Null when the placeholder part is missing or holds content of another type.
				if (visitorDetailsPlaceholder == null)
				{
					return null;
				}
				return visitorDetailsPlaceholder.Content as VisitorDetailsView;
			}
		}
 
		/// <summary>
		/// Disposes the resources used by the chat view
		/// </summary>
		public void Close()
		{
			// Subscriptions and hotkeys are removed first so no callback reaches the control while
			// its parts are being disposed.
			App.Visitors.CurrentVisitorChanged -= CurrentVisitorChanged;
			App.Hotkeys.UnregisterActionCallback(HotkeyAction.OpenQuickResponsesList, OpenQuickResponsesList);
			App.Hotkeys.UnregisterActionCallback(HotkeyAction.EditLastMessage, EditLastMessage);

			// Ensuring disposing of browser 
			if (cobrowse != null)
			{
				cobrowse.Dispose();
			}

			if (chatControl != null)
			{
				chatControl.Close();
			}

			if (_viewmodel != null)
			{
				_viewmodel.Dispose();
			}

			// Removing reference from current visitor control
			if (ReferenceEquals(App.Visitors.CurrentControl, this))
			{
				App.Visitors.CurrentControl = null;
			}

			// Removing log references
			if (_logHolder != null)
			{
				_logHolder.Content = null;
			}

			// Removing chat controls
			if (_textControlholder != null)
			{
				_textControlholder.Content = null;
			}

			if (visitorDetailsPlaceholder != null)
			{
				// The details view is disposed only if it implements IDisposable; the placeholder
				// content itself is left in place.
				var disposable = visitorDetailsPlaceholder.Content as IDisposable;
				if (disposable != null)
				{
					disposable.Dispose();
				}
			}

			_textControlholder = null;
			Tag = null;

			// Processing global events
			App.UI.MainWindow.MouseLeftButtonDown -= GlobalClick;
		}

		/// <summary>
		/// Reassigns visitor for chat, if it is currently opened
		/// </summary>
		/// <param name="visitor"></param>
		public void ReassignVisitor(Visitor visitor)
		{
			// Does nothing before the viewmodel exists.
			if (_viewmodel != null)
			{
				_viewmodel.ReassignVisitor(visitor);
			}
		}

		/// <summary>
		/// Opens cobrowse for customer
		/// </summary>
		public void OpenCobrowse()
		{
			// Check if cobrowse tab is loaded
			if (_itemCobrowse != null && _itemCobrowse.IsLoaded)
			{
				// Selects the tab immediately when it is loaded; otherwise the selection happens
				// in the tab's Loaded handler set in OnApplyTemplate.
				tabControl.SelectedItem = _itemCobrowse;
			}
			else
			{
				// Requiring cobrowse activation on cobrowse tab control loading
				_requireCobrowse = true;
			}
		}

		public void FocusOnTextBox()
		{
			if (_txtMessage == null)
			{
				return;
			}

			Keyboard.Focus(_txtMessage);
		}

		/// <summary>
		/// First tries the next or previous occurrence inside the current found message, then moves
		/// on to other messages. For "ab ab ab" and "ab", forward from 0 gives 3, then 6, then -1,
		/// which moves to another message; backward from 6 gives 3, then 0, and from 0 the index is
		/// set to -1 directly because LastIndexOf cannot start at -1.
		/// </summary>
		public void ScrollToFirstFoundItem(bool searchForward, bool isFirstSearch = false)
		{
			if (isFirstSearch)
			{
				// A first search forgets the previous hit, so the scan starts from the beginning
				// of the list.
				CurrentFoundMessage = null;
			}

			if (_viewmodel == null || String.IsNullOrEmpty(_viewmodel.SearchText.Value))
			{
				return;
			}
			var searchText = _viewmodel.SearchText.Value;

			if (CurrentFoundMessage != null && CurrentFoundMessageIndex >= 0)
			{
				if (searchForward)
				{
					CurrentFoundMessageIndex =
						CurrentFoundMessage.Message.IndexOf(searchText,
						startIndex: CurrentFoundMessageIndex + 1, comparisonType: StringComparison.InvariantCultureIgnoreCase);
				}
				else
				{
					if (CurrentFoundMessageIndex > 0)
					{
						CurrentFoundMessageIndex =
							CurrentFoundMessage.Message.LastIndexOf(searchText,
							startIndex: CurrentFoundMessageIndex - 1, comparisonType: StringComparison.InvariantCultureIgnoreCase);
					}
					else
					{
						CurrentFoundMessageIndex = -1;
					}
				}

				if (CurrentFoundMessageIndex >= 0)
				{
					// Not scrolling like usual
					return;
				}
			}

			// Getting all messages with plain text
			var messages = _viewmodel.Visitor.MessageHistory.OfType<TextMessage>().ToList();
			// Reversing the list lets the same forward scan find earlier messages for a backward
			// search.
			if (!searchForward)
			{
				messages.Reverse();
			}

			// Searching first found message
			int startIndex = messages.IndexOf(CurrentFoundMessage) + 1;
			var firstMessage =
				messages.Skip(startIndex)
				.FirstOrDefault(c => c.Message.Contains(_viewmodel.SearchText.Value, StringComparison.InvariantCultureIgnoreCase))
				??
				messages.FirstOrDefault(c => c.Message.Contains(_viewmodel.SearchText.Value, StringComparison.InvariantCultureIgnoreCase))
				;

			// Set even when no scrolling follows, and set to null when no message matches.
			CurrentFoundMessage = firstMessage;

			if (firstMessage == null || chatControl == null)
			{
				return;
			}

			// Forward starts at the first occurrence and backward at the last, so continuing in
			// the same direction walks through the message in order.
			CurrentFoundMessageIndex =
				searchForward ?
				firstMessage.Message.IndexOf(searchText, comparisonType: StringComparison.InvariantCultureIgnoreCase) :
					firstMessage.Message.LastIndexOf(searchText, comparisonType: StringComparison.InvariantCultureIgnoreCase);
			chatControl.ScrollToNotification(firstMessage);
		}

		public void DoSearchPrevious()
		{
			// Both wrappers continue an existing search and then call InvalidateVisual so the
			// control re-renders with the new position.
			this.ScrollToFirstFoundItem(searchForward: false, isFirstSearch: false);
			this.InvalidateVisual();
		}

		public void DoSearchNext()
		{
			this.ScrollToFirstFoundItem(searchForward: true, isFirstSearch: false);
			this.InvalidateVisual();
		}
		#endregion
	}
}
