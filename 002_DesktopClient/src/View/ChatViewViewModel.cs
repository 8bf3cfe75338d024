/*
 * Drives one chat tab. It holds the message box, the invitation text, the history search and the
 * quick-response suggestions, and turns the view's commands into calls on the chat's Visitor and
 * on App services. The constructor builds the bindable values, loads departments, sets up the
 * quick-response view if it does not exist yet, follows visitor changes for supervising and
 * registers the redirect and quick-response hotkeys. Typing in CurrentMessage sets a typing flag,
 * refilters suggestions and calls MessageChangedAction; a one-second timer turns the flag into one
 * typing notification. Dispose stops the timer, unregisters the hotkeys, ends supervising and
 * drops the view, so it has to run when the tab closes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using DesktopClient.Classes;
using DesktopClient.Logic;
using DesktopClient.Views.Controls.ChatTab;
using DesktopClient.XMPP;
using DesktopClient.Model;
using DesktopClient.Model.Companies;
using DesktopClient.Network;
using DesktopClient.Views.Dialogs;
using Microsoft.Win32;

namespace DesktopClient.View
{
	public class ChatViewViewModel : BaseViewModel<ChatViewControl>, IDisposable
	{
		/// <summary>
		/// 5 * 1024 * 1024 = 5,242,880 bytes.
		/// </summary>
		private const long MaxFileSize = 5 * 1024 * 1024; // 5MB
		/// <summary>
		/// Extensions are listed in lowercase without the leading dot.
		/// </summary>
		private readonly string[] _disabledExtensions = new[]
		{
			"ade", "adp", "bat", "chm", "cmd", "com", "cpl", "exe", "hta", "ins", "isp", "jse", "lib", "mde", "msc"
			, "msp", "mst", "pif", "scr", "sct", "shb", "sys", "vb", "vbe", "vbs", "vxd", "wsc", "wsf", "wsh"
		};
		/// <summary>
		/// True after SearchNext and false after SearchPrevious. A search-text change and the
		/// search Enter command reuse this direction.
		/// </summary>
		private bool _lastSearchDirection = false;
		private readonly DispatcherTimer _typingTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
		/// <summary>
		/// Set while the message box holds non-blank text. Each timer tick clears it and sends one
		/// notification, so at most one typing notification goes out per second.
		/// </summary>
		private bool _typingFlag;
		private bool _isSendEmailOpen;

		public Chat Chat { get; set; }

		public Visitor Visitor
		{
			get { return Chat != null ? Chat.Visitor : null; }
		}

		public ChatState ChatState
		{
			get { return Chat.ChatState; }
		}

		public AutoVm<string> Message { get; private set; }
		public AutoVm<string> CurrentMessage { get; private set; }
		public AutoVm<string> SearchText { get; private set; }
		public AutoVm<int> MatchesCount { get; private set; }
		public AutoVm<bool> IsTextSearchActive { get; private set; }
		public AutoVm<bool> IsCorrecting { get; private set; }
		/// <summary>
		/// The sent message being edited. Switching IsCorrecting off sets it back to null.
		/// </summary>
		public DesktopClient.Network.TextMessage CorrectingMessage;

		public bool UseCtrlEnter
		{
			get { return App.Settings.SendOnCtrlEnter; }
		}
		
		public Action<string> MessageChangedAction;
		/// <summary>
		/// Static, so every chat view model shares one filtered, sorted and grouped view over
		/// App.QuickResponses.AllItems.
		/// </summary>
		public static ICollectionView _foundItems;
		public ICollectionView FoundItems { get { return _foundItems; } }
		public AutoVm<QuickResponseAggregateContainer> CurrentQuickResponse { get; private set; }
		public AutoVm<bool> SeizingInProgress { get; private set; }

		private ObservableCollection<Department> _availableDepartments;
		private ListCollectionView _availableDepartmentsView;

		public ListCollectionView AvailableDepartments
		{
			get
			{
				// Built on first read over the departments loaded in the constructor. The filter
				// hides departments that have no operators.
				return _availableDepartmentsView ?? (_availableDepartmentsView = new ListCollectionView(_availableDepartments)
				{
					Filter = s =>
					{
						var department = (Department)s;
						return department.Operators.Count > 0;
					}
				});
			}
		}

		#region CTOR
		public ChatViewViewModel(ChatViewControl view, Chat _chat)
			: base(view)
		{
			Chat = _chat;
			InitializeProperties();

			InitializeDepartments();

			// Only the first instance configures the shared view: the filter, a descending sort
			// and grouping by Type. Later instances reuse it as it is.
			if (_foundItems == null)
			{
				_foundItems = CollectionViewSource.GetDefaultView(App.QuickResponses.AllItems);
				_foundItems.Filter = FilterSuggestions;
				_foundItems.SortDescriptions.Add(new SortDescription { Direction = ListSortDirection.Descending });
				_foundItems.GroupDescriptions.Add(new PropertyGroupDescription("Type"));
			}

			InitializeSupervising();
			InitializeHotkeys();
		}

		private Action<string> _quickResponseHotkey;

		private void InitializeHotkeys()
		{
			// The last argument is the condition under which the hotkey applies; redirect needs a
			// visitor that can be redirected.
			App.Hotkeys.RegisterActionCallback(HotkeyAction.RedirectToOperator, RedirectToOperator, () => Visitor.CanBeRedirected);
			// The lambda is kept in a field so that Dispose can unregister the same delegate
			// instance it registered here.
			App.Hotkeys.RegisterActionCallback(HotkeyAction.QuickResponse, _quickResponseHotkey = param =>
			{
				// Every open chat registers this hotkey, so these checks let only the visible tab
				// of the current visitor act on it.
				if (!View.IsVisible)
				{
					return;
				}

				if (App.Visitors.Current == null)
				{
					return;
				}

				if (App.Visitors.Current != Visitor)
				{
					return;
				}

				try
				{
					// The parameter must be a Guid string. A parse failure falls into the catch
					// and is logged as a warning, not rethrown.
					Guid id = Guid.Parse(param);

					var response = App.QuickResponses.Items.FirstOrDefault(c => c.Id == id);

					if (response == null)
					{
						return;
					}

					// This replaces the whole message box text, not only the text at the cursor.
					CurrentMessage.Value = response.Text ?? "";
					View.MoveCursorToLastSymbolAtChat();
				}
				catch (Exception ex)
				{
					Log.Warning(ex, "ChatViewViewModel", "Error while handling quick response " + param);
				}
			}, () => Visitor.CanSendMessage && App.Features.QuickResponse.IsEnabled);
		}

		/// <summary>
		/// The hotkey passes an operator login. It applies the same visibility and current-visitor
		/// checks as the quick-response hotkey.
		/// </summary>
		private void RedirectToOperator(string operatorLogin)
		{
			if (!View.IsVisible)
			{
				return;
			}

			if (App.Visitors.Current != Visitor)
			{
				return;
			}

			if (!App.Features.Redirect.IsEnabled)
			{
				return;
			}

			Operator @operator = App.Operators.GetByLogin(operatorLogin);
			if (@operator == null)
			{
				return;
			}

			// An offline target gets an information line in the chat instead of the redirect
			// dialog.
			if (@operator.Status == OnlineState.Offline)
			{
				Visitor.PushInformation(GetString.Get("redirect_to_offline_operator"), true);
				return;
			}

			StartRedirect(@operator);
		}

		private void InitializeDepartments()
		{
			if (Visitor == null)
			{
				Log.Warning("ChatViewViewModel", "Visitor is null for chat " + Chat);
				return;
			}

			// Departments are taken for the visitor's company. When the visitor is null, the field
			// stays unset.
			_availableDepartments = App.Operators.GetLiveDepartments(Visitor.CompanyId);
		}

		private void InitializeSupervising()
		{
			// The handler goes through a listener object built from this view model and the
			// Visitor. Its callback receives the view model as i and passes on only the property
			// name.
			var eventListener = new PropertyChangedWeakListener<ChatViewViewModel>(this, Visitor);
			Visitor.PropertyChanged += eventListener.OnEvent;
			eventListener.OnEventAction += (i, s, e) => i.Visitor_PropertyChanged(e.PropertyName);

			// Called once now so that the supervising state is correct before any property
			// changes.
			UpdateVisitorSupervising();
		}

		private void Visitor_PropertyChanged(string propertyName)
		{
			if (propertyName == "CurrentOperator" || propertyName == "ChatState")
			{
				UpdateVisitorSupervising();
			}
		}

		private void UpdateVisitorSupervising()
		{
			// Example: a busy visitor served by another operator gives IsSupervising true and, if
			// the feature is on, a subscription to that operator. If the visitor is the user's
			// own, the code unsubscribes from PreviousOperator.
			Visitor.IsSupervising = Visitor.HasCurrentOperator && !Visitor.IsMine && Visitor.ChatState == VisitorState.Busy;
			if (Visitor.IsMine)
			{
				App.Supervising.SendUnscription(Visitor.Id, Visitor.PreviousOperator);
			}
			else if (Visitor.IsSupervising && App.Features.Supervisor.IsEnabled)
			{
				App.Supervising.SendSubscription(Visitor.Id, Visitor.CurrentOperator);
			}
		}

		#endregion

		#region Other stuff
		protected void InitializeProperties()
		{
			Message = AutoVm<string>.Create(App.Provider.CurrentSession != null && !string.IsNullOrWhiteSpace(App.Provider.CurrentSession.DefaultWelcome) ? App.Provider.CurrentSession.DefaultWelcome : GetString.Get("txt_invitation"),
			() => MessageChanged());
			CurrentMessage = AutoVm<string>.Create("", () =>
			{
				if (!string.IsNullOrWhiteSpace(CurrentMessage.Value))
				{
					// Only non-blank text counts as typing; clearing the box just drops the
					// pending flag.
					Visitor.IsTyping = true;
					_typingFlag = true;
					if (!Visitor.IsTyping) Visitor.SendTypingNotification();
				}
				else
				{
					_typingFlag = false;
				}
				UpdateSuggestions();
				InvokeMessageChanged();

				// Emptying the box ends correction mode, and IsCorrecting's handler then clears
				// CorrectingMessage.
				if (string.IsNullOrEmpty(CurrentMessage.Value)) IsCorrecting.Value = false;
			});
			SearchText = AutoVm<string>.Create("", () =>
			{
				// View becomes null after Dispose, and changes that arrive afterwards are ignored.
				if (View == null) return;
				ShowMatchCount();
				View.ScrollToFirstFoundItem(_lastSearchDirection, true);
			});
			IsTextSearchActive = AutoVm<bool>.Create(false, () =>
			{
				// Reopening the search restores the earlier text through OldValue. Closing it
				// clears the text, which resets the match count to 0 because an empty pattern
				// counts nothing.
				SearchText.Value = IsTextSearchActive.Value ? SearchText.OldValue : "";
			});
			IsCorrecting = AutoVm<bool>.Create(false, () =>
			{
				if (!IsCorrecting.Value) CorrectingMessage = null;
			});

			CurrentQuickResponse = AutoVm<QuickResponseAggregateContainer>.Create(null);
			SeizingInProgress = AutoVm<bool>.Create(false);

			_typingTimer.Tick += (param0, param1) =>
			{
				if (!_typingFlag) return;
				_typingFlag = false;
				Visitor.SendTypingNotification();
			};
			_typingTimer.Start();

			MatchesCount = AutoVm<int>.Create(0);
		}

		/// <summary>
		/// Does nothing while the popup is closed. It first recomputes the cached Available flags,
		/// then Refresh filters with them, then picks a default response unless the text is empty
		/// or "*".
		/// </summary>
		internal void UpdateSuggestions()
		{
			if (!View.IsQuickResponsesOpen) return;
			UpdateSuggestionFiltersAndHotKeys();

			FoundItems.Refresh();

			if (string.IsNullOrEmpty(CurrentMessage.Value) || CurrentMessage.Value == "*")
				return;

			ResetCurrentQuickResponse();
		}

		private void UpdateSuggestionFiltersAndHotKeys()
		{
			// Starts at 1. With QuickResponsesMaxCount = 3, the first three matching responses
			// stay available and the fourth is hidden, because 4 > 3. Tags, which have no
			// Response, are not counted.
			int tagsShown = 1;
			foreach (var container in App.QuickResponses.AllItems.OfType<QuickResponseAggregateContainer>().OrderByDescending(c => c))
			{
				// Reset to null first so that FilterSuggestions computes a fresh answer instead of
				// returning the cached flag.
				container.Available = null;
				container.Available = FilterSuggestions(container);
				if (container.Available == true && container.Response != null)
				{
					if (tagsShown > App.Settings.QuickResponsesMaxCount)
					{
						container.Available = false;
					}
					else
					{
						tagsShown++;
					}
				}
			}
			
		}

		/// <summary>
		/// A cached Available flag wins. Otherwise responses match the text case-insensitively with
		/// one leading "*" removed, so "*hel" matches "Hello"; empty text or "*" matches every
		/// response, and tags follow ShowQuickResponsesTags.
		/// </summary>
		private bool FilterSuggestions(object obj)
		{
			var container = (QuickResponseAggregateContainer)obj;
			if (container.Available != null)
				return container.Available.Value;

			if (container.Response != null)
			{
				if (string.IsNullOrEmpty(CurrentMessage.Value) || CurrentMessage.Value == "*")
					return true;
				var val = CurrentMessage.Value.StartsWith("*") ? CurrentMessage.Value.Substring(1) : CurrentMessage.Value;
				return container.Response.Text.Contains(val, StringComparison.InvariantCultureIgnoreCase);
			}

			return App.Settings.ShowQuickResponsesTags;
		}

		public void ResetCurrentQuickResponse()
		{
			// Takes the first visible response in the view's sort order, or null when none is
			// visible.
			CurrentQuickResponse.Value = FoundItems.OfType<QuickResponseAggregateContainer>().FirstOrDefault(c => c.Response != null);
		}

		public void Dispose()
		{
			_typingTimer.Stop();
			App.Hotkeys.UnregisterActionCallback(HotkeyAction.RedirectToOperator, RedirectToOperator);
			App.Hotkeys.UnregisterActionCallback(HotkeyAction.QuickResponse, _quickResponseHotkey);

			if (Visitor != null)
			{
				Visitor.IsSupervising = false;
				// Unsubscribes from CurrentOperator, whereas UpdateVisitorSupervising uses
				// PreviousOperator.
				App.Supervising.SendUnscription(Visitor.Id, Visitor.CurrentOperator);
			}

			View = null;
		}

		private void DoRefresh()
		{
			Chat.ChatState.OnMessageRead();
		}

		/// <summary>
		/// Fails silently when the feature is off, the text is blank or the connection is down.
		/// After a send, the text is recorded in InviteMessageList through Utils.InsertCrop.
		/// </summary>
		private void DoSendInvitation()
		{
			if (!App.Features.Invitation.IsEnabled)
			{
				return;
			}

			if (string.IsNullOrWhiteSpace(Message.Value))
			{
				return;
			}

			if (!App.Connection.IsConnected)
			{
				return;
			}

			App.BusinessLog.PersonalInvitation.RegisterUsage();
			Visitor.SendInvitation(Message.Value);
			ChatState.OnMessageSent();
			App.Settings.InviteMessageList = Utils.InsertCrop(App.Settings.InviteMessageList, Message.Value);
		}

		private static string PrepareText(string text)
		{
			// Form feeds and the character 0x0E become CRLF, and one trailing CRLF is removed.
			// Example: "Hi\f" becomes "Hi\r\n" and then "Hi".
			var msgToSend = (text ?? "").Replace("\f", "\r\n").Replace('\x000E'.ToString(CultureInfo.InvariantCulture), "\r\n");
			if (msgToSend.EndsWith("\r\n")) { msgToSend = msgToSend.Substring(0, msgToSend.Length - 2); }
			return msgToSend;
		}


		/// <summary>
		/// The command parameter overrides the box text; with null, the box text is sent.
		/// </summary>
		private void DoSendCurrentMessage(string message = null)
		{
			var msg = message ?? CurrentMessage.Value;

			if (string.IsNullOrWhiteSpace(msg))
			{
				return;
			}

			// Captured before the box is cleared, because clearing it switches IsCorrecting off,
			// which sets CorrectingMessage to null.
			var notification = CorrectingMessage;
			CurrentMessage.Value = "";

			if (!App.Connection.IsConnected)
			{
				// все равно стираем сообщения
				return;
			}

			_typingFlag = false;
			// There are three paths: a normal send, a supervisor message while supervising, or a
			// correction of CorrectingMessage.
			if (notification == null)
			{
				if (!Visitor.IsSupervising)
				{
					App.BusinessLog.SendMessage.RegisterUsage();
					Visitor.SendMessage<DesktopClient.Network.TextMessage>(PrepareText(msg));
				}
				else Visitor.SendSupervisingMessage(PrepareText(msg));
			}
			else
			{
				// An unchanged correction sends nothing but still leaves correction mode.
				if (notification.Message != msg) Visitor.Correct(msg, notification);
				IsCorrecting.Value = false;
			}

			Chat.ChatState.OnMessageSent();
			Visitor.IsTyping = false;
			View.FocusOnTextBox();
		}

		private void DoCorrectMessage(BaseNotification notification)
		{
			// Only text messages can be corrected. Any other notification leaves CorrectingMessage
			// null and changes nothing else.
			CorrectingMessage = notification as TextMessage;
			if (CorrectingMessage == null) return;
			IsCorrecting.Value = true;
			CurrentMessage.Value = CorrectingMessage.Message;
			View.MoveCursorToLastSymbolAtChat();
		}

		private void DoSendEmail()
		{
			try
			{
				if (string.IsNullOrEmpty(App.Settings.Emails))
				{
					return;
				}

				IsSendEmailOpen = false;

				string emails = string.Join(";", App.Settings.Emails.Split(new[] { ';', ',', ' ', '\t', '\r', '\n' }
					, StringSplitOptions.RemoveEmptyEntries));

				// The endpoint is a format template taken from the service table and filled with
				// the login, the language and the visitor's user name.
				string address = string.Format(App.Connection.Nx[NxService.SendMessagesOnEmail]
					, App.Connection.UserLogin, App.Language, Visitor.Jid.UserName);
				var web = App.Connection.CreateWebClient();
				// The result appears in the "default" notification channel for five seconds, and
				// the client is disposed once the upload completes.
				web.UploadValuesCompleted += (s, e) =>
				{
					if (e.Error == null)
					{
						App.Notifications.Clear("default");
						App.Notifications.Add(GetString.Get("txt_email_success"), "default", TimeSpan.FromSeconds(5));
					}
					else
					{
						var webEx = e.Error as System.Net.WebException;
						webEx.WebExceptionDescription();

						App.Notifications.Clear("default");
						App.Notifications.AddError(GetString.Get("txt_email_failure"), "default", TimeSpan.FromSeconds(5));
					}

					web.Dispose();
				};

				web.UploadValuesAsync(new Uri(address), "POST", new System.Collections.Specialized.NameValueCollection
				{
					{"emails", emails}
					, {"checksum", App.Connection.Md5Password}
					, {"vid", Visitor.Jid.UserName}
					, {"lang", App.Language.ToString()}
				});
			}
			catch(Exception e)
			{
				// Catches only errors raised while the request is being started; failures of the
				// upload itself are reported in the completion handler.
				Log.Error(e, "ChatViewViewModel", "Error while sending email");
				App.Notifications.AddError(GetString.Get("txt_email_failure"), "default");
			}
		}
		#endregion

		#region Commands
		public ICommand RefreshCommand
		{
			// Each read creates a new RelayCommand.
			get { return new RelayCommand(DoRefresh); }
		}
		public ICommand RefreshOperatorsCommand
		{
			get { return new RelayCommand(DoRefreshOperators); }
		}
		public ICommand SendInvitationCommand
		{
			get { return new RelayCommand(DoSendInvitation); }
		}
		public ICommand SendCurrentMessageCommand
		{
			get { return new RelayCommand<string>(DoSendCurrentMessage); }
		}
		/// <summary>
		/// Bound to the same action as SendCurrentMessageCommand.
		/// </summary>
		public ICommand EnterCommand
		{
			get { return new RelayCommand<string>(DoSendCurrentMessage); }
		}
		public ICommand TitleClickCommand
		{
			get { return new RelayCommand(TitleClick); }
		}
		public ICommand RedirectCommand
		{
			get { return new RelayCommand<Operator>(StartRedirect); }
		}
		public ICommand FileTransferCommand
		{
			get { return new RelayCommand(FileTransfer); }
		}
		public ICommand SeizeVisitorCommand
		{
			get { return new RelayCommand(SeizeVisitor); }
		}
		public ICommand CorrectMessageCommand
		{
			get { return new RelayCommand<BaseNotification>(DoCorrectMessage); }
		}
		public ICommand OpenEmailPanelCommand
		{
			get { return new RelayCommand(() => IsSendEmailOpen = !IsSendEmailOpen); }
		}
		public ICommand SendEmailCommand
		{
			get { return new RelayCommand(DoSendEmail); }
		}
		public ICommand SearchEnterCommand
		{
			get { return new RelayCommand(() =>
			{
				// Enter in the search box repeats the last direction used.
				if (_lastSearchDirection)
					View.DoSearchNext();
				else
					View.DoSearchPrevious();
			}); }
		}

		private int HowManyMatchesStringContain(string value, string pattern)
		{
			if (value == null || string.IsNullOrEmpty(pattern))
				return 0;
			int count = 0;
			// Searching again from index + 1 counts overlapping matches, so "aaa" with "aa" gives
			// 2.
			for (int index = value.IndexOf(pattern, StringComparison.InvariantCultureIgnoreCase); index >= 0; index = value.IndexOf(pattern, index + 1, StringComparison.InvariantCultureIgnoreCase))
				count++;
			return count;
		}

		private void ShowMatchCount()
		{
			// Only text messages in the history are counted.
			var texts = Visitor.MessageHistory.OfType<TextMessage>();
			var matches = texts.Sum(c => HowManyMatchesStringContain(c.Message, SearchText.Value));

			MatchesCount.Value = matches;
		}

		public ICommand SearchPreviousCommand
		{
			get { return new RelayCommand(() =>
			{
				View.DoSearchPrevious();
				_lastSearchDirection = false;
			}); }
		}
		public ICommand SearchNextCommand
		{
			get { return new RelayCommand(() =>
			{
				View.DoSearchNext();
				_lastSearchDirection = true;
			}); }
		}
		public ICommand CloseSearchCommand
		{
			get { return new RelayCommand(() =>
			{
				IsTextSearchActive.Value = false;
			}); }
		}
		public ICommand UpdateSuggestionCommand
		{
			get { return new RelayCommand(() =>
			{
				if (!App.Features.QuickResponse.IsEnabled) return;
				UpdateSuggestions();
				View.FocusOnTextBox();
			}); }
		}
		/// <summary>
		/// Run by the quick response popup with the picked entry: a response's text goes into the
		/// message box; a tag only opens its responses.
		/// </summary>
		public ICommand UseQuickResponseCommand
		{
			get { return new RelayCommand<QuickResponseAggregateContainer>(container =>
			{
				if (container.Response == null) return;
				CurrentMessage.Value = container.Response.Text ?? "";
				View.MoveCursorToLastSymbolAtChat();
			}); }
		}

		public bool IsSendEmailOpen
		{
			get { return _isSendEmailOpen; }
			set
			{
				// Raises PropertyChanged only on a real change.
				if (value == _isSendEmailOpen) return;
				_isSendEmailOpen = value;
				InvokePropertyChanged("IsSendEmailOpen");
			}
		}
		#endregion

		private void TitleClick()
		{
			Utils.OpenLink(Visitor.CurrentUrl);
		}

		private void MessageChanged()
		{
			if (string.IsNullOrWhiteSpace(Message.Value))
			{
				return;
			}

			// A trailing CRLF means Enter was pressed. Every CRLF is removed and the invitation is
			// sent; the assignment runs this handler again.
			if (Message.Value.EndsWith("\r\n"))
			{
				Message.Value = Message.Value.Replace("\r\n", "");
				DoSendInvitation();
			}

			// Example: with a limit of 5, "Hello!" is cut to "Hello".
			if (Message.Value.Length > App.Settings.MaxInviteMessageLength)
			{
				Message.Value = Message.Value.Remove(App.Settings.MaxInviteMessageLength);
			}
		}

		private void StartRedirect(Operator op)
		{
			// Modal dialog. The redirect goes out only when it is confirmed, carrying the dialog's
			// message.
			var dialog = new RedirectWindow(op);
			if (dialog.ShowDialog() == true)
			{
				Visitor.Redirect(op.Login, dialog.Message);
			}
		}

		public void ReassignVisitor(Visitor visitor)
		{
			Chat.ReassignVisitor(visitor);
		}

		public void DoRefreshOperators()
		{
			App.Operators.Refresh();
		}

		private void InvokeMessageChanged()
		{
			if (MessageChangedAction != null)
				MessageChangedAction(CurrentMessage.Value);
		}

		private void FileTransfer()
		{
			if (!App.Features.FileTransfer.IsEnabled)
			{
				return;
			}

			var dialog = new Microsoft.Win32.OpenFileDialog();
			
			// A cancelled dialog does nothing; otherwise the selected path is passed as it is to
			// Visitor.SendFile.
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			var fileName = dialog.FileName;

			Visitor.SendFile(fileName);
		}

		private void SeizeVisitor()
		{
			if (!App.Features.SeizeVisitor.IsEnabled)
			{
				return;
			}

			// Stays true until Seize calls back, whatever the result.
			SeizingInProgress.Value = true;
			Visitor.Seize(ok => SeizingInProgress.Value = false);
		}
	}
}
