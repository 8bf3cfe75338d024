/*
 * Shows a visitor's chat items in a list and keeps the view scrolled to the bottom as items
 * arrive. When the DataContext becomes a Visitor, weak-listener wrappers subscribe to that
 * visitor's MessageHistory changes and to App.Visitors.CurrentVisitorChanged. Both feed a scroll
 * request that runs through a single 300 ms DispatcherTimer. Scroll requests do nothing until
 * scrollViewer_Loaded has captured the ScrollViewer. The control also loads static DataTemplate
 * fields once per process, which MessageTemplateSelector returns, and handles Ctrl+A and Ctrl+C to
 * select and copy messages.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using DesktopClient.Classes;
using DesktopClient.Controls;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Network;

namespace DesktopClient.View
{
	public partial class ChatControl
	{
		/// <summary>
		/// These templates are static and are loaded from application resources by the first
		/// control built outside design mode. MessageTemplateSelector reads them directly, so they
		/// stay null until that happens.
		/// </summary>
		public static DataTemplate _messageTemplate;
		public static DataTemplate _informationTemplate;
		public static DataTemplate _invitationTemplate;
		public static DataTemplate _fileTransferTemplate;
		public static DataTemplate _fileTransferProgressTemplate;
		public static DataTemplate _personalInvitationTemplate;
		public static DataTemplate _redirectTemplate;
		public static DataTemplate _partialTemplate;
		public static DataTemplate _supervisorTypingTemplate;
		public static DataTemplate _historyTemplate;
		public static DataTemplate _notificationContainerTemplate;
		public static DataTemplate _supervisingMessageTemplate;
		public static DataTemplate _unknownTemplate;
		private ScrollViewer _scroll;
		private bool _shouldScrollToTheBottom = true;
		/// <summary>
		/// Created lazily by ScrollToTheBottom and reused afterwards. Because every request stops
		/// and restarts it, the timer works as a debounce.
		/// </summary>
		private DispatcherTimer _scrollTimer;
		/// <summary>
		/// Compared in OnVisitorChanged so that only a switch to this control's own visitor
		/// triggers a scroll.
		/// </summary>
		private string _visitorId;

		public ChatControl()
		{
			InitializeComponent();
			
			// Design-time instances skip the resource lookups and the event wiring below.
			if (App.IsDesignMode)
			{
				return;
			}

			list.ItemTemplateSelector = (DataTemplateSelector)Application.Current.Resources["MessageTemplateSelector"];

			// Only _messageTemplate is checked as the guard because all the templates are assigned
			// together. FindResource throws if any key is missing.
			if (_messageTemplate == null)
			{
				_messageTemplate = (DataTemplate)Application.Current.FindResource("messageTemplate");
				_partialTemplate = (DataTemplate)Application.Current.FindResource("partialTemplate");
				_informationTemplate = (DataTemplate)Application.Current.FindResource("informationTemplate");
				_invitationTemplate = (DataTemplate)Application.Current.FindResource("invitationTemplate");
				_personalInvitationTemplate = (DataTemplate)Application.Current.FindResource("personalInvitationTemplate");
				_redirectTemplate = (DataTemplate)Application.Current.FindResource("redirectTemplate");
				_historyTemplate = (DataTemplate)Application.Current.FindResource("historyTemplate");
				_fileTransferTemplate = (DataTemplate)Application.Current.FindResource("fileTransferTemplate");
				_supervisorTypingTemplate = (DataTemplate)Application.Current.FindResource("supervisorTypingTemplate");
				_notificationContainerTemplate = (DataTemplate)Application.Current.FindResource("notificationContainerTemplate");
				_supervisingMessageTemplate = (DataTemplate)Application.Current.FindResource("supervisingMessageTemplate");
				_unknownTemplate = (DataTemplate)Application.Current.FindResource("unknownTemplate");
			}

			// Listening starts each time the DataContext becomes a Visitor, and any other value is
			// ignored. The subscription is posted through App.Miscalenious.DoOnUIThreadAsync.
			DataContextChanged += (s, e) =>
			{
				var visitor = DataContext as Visitor;
				if (visitor == null)
				{
					return;
				}
				App.Miscalenious.DoOnUIThreadAsync(delegate { ListenToNewMessages(visitor); });
			};

			// Handling PreviewDragOver here stops child elements from setting their own effect, so
			// every drag over the control shows as allowed.
			PreviewDragOver += (s, e) =>
			{
				e.Handled = true;
				e.Effects = DragDropEffects.All;
			};
		}

		/// <summary>
		/// Runs _scrollToTheBottom 300 ms after the latest call. Each call stops and restarts the
		/// shared timer, so several calls within that window produce one scroll. The Tick handler
		/// is attached only when the timer is created, so it keeps the recursion value from that
		/// first call.
		/// </summary>
		private void ScrollToTheBottom(int recursion = 0)
		{
			if (_scrollTimer == null)
			{
				_scrollTimer = new DispatcherTimer
				{
					Interval = TimeSpan.FromMilliseconds(300)
				};
				_scrollTimer.Tick += delegate
				{
					_scrollTimer.Stop();
					_scrollToTheBottom(recursion);
				};
			}
			_scrollTimer.Stop();
			_scrollTimer.Start();
		}

		private void _scrollToTheBottom(int recursion)
		{
			if (_scroll == null)
			{
				return;
			}
			
			// Forces a pending layout pass so that ScrollableHeight includes items that were just
			// added.
			_scroll.UpdateLayout();

			// Already within one pixel of the end, so there is nothing to do and the chain of
			// retries stops here.
			if (Math.Abs(_scroll.ScrollableHeight - _scroll.VerticalOffset) < 1)
			{
				return;
			}

			_scroll.ScrollToVerticalOffset(_scroll.ScrollableHeight);

			// If the offset still falls short of ScrollableHeight after the jump, another
			// debounced attempt is queued.
			if (_scroll.ScrollableHeight > _scroll.VerticalOffset && recursion < 50)
			{
				ScrollToTheBottom(recursion + 1);
			}
		}

		/// <summary>
		/// Any click inside the chat first clears the text selection held by ChatTextBox.
		/// </summary>
		protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
		{
			ChatTextBox.ClearGlobalSelection();
			base.OnPreviewMouseDown(e);
		}

		protected override void OnPreviewKeyDown(KeyEventArgs e)
		{
			var ctrl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

			// if ctrl+a ... select all messages
			if (ctrl && e.Key == Key.A)
			{
				SelectAllMessages();
				e.Handled = true;
				return;
			}
			// if ctrl+c ... copy selected messages to clipboard
			else if (ctrl && e.Key == Key.C)
			{
				ChatTextBox.CopyToClipboard();
				e.Handled = true;
				return;
			}

			base.OnPreviewKeyDown(e);
		}

		/// <summary>
		/// Marks every BaseNotification in the list as selected and registers it with ChatTextBox,
		/// while OfType skips items of other types. Errors are logged rather than rethrown, so the
		/// key press still counts as handled.
		/// </summary>
		protected void SelectAllMessages()
		{
			try
			{
				foreach (BaseNotification notification in list.Items.OfType<BaseNotification>())
				{
					notification.IsSelected = true;
					ChatTextBox.AddToSelected(notification);
				}
			}
			catch (Exception exception)
			{
				ExceptionManager.Error(exception, "ChatControl", "Error while selecting all messages");
			}
		}

		/// <summary>
		/// Returns true when no ScrollViewer exists yet or when the view is within 3 px of the
		/// bottom. Otherwise it returns true only if a new item is a BaseNotification other than
		/// Typing, Cobrowse, CommandNotification or UnknownNotification. For example, offset 500
		/// with ScrollableHeight 502 gives a gap of 2, which is at most 3, so the view scrolls. A
		/// lone Typing item added while the view is 200 px up does not scroll.
		/// </summary>
		private bool AllowAutoScroll(IList newItems)
		{
			if (_scroll == null)
			{
				return true;
			}

			if (Math.Abs(_scroll.VerticalOffset - _scroll.ScrollableHeight) <= 3)
			{
				return true;
			}

			// if we added some visible information
			if (newItems != null && newItems.Count > 0)
			{
				return newItems.OfType<BaseNotification>().Any(c => !(c is Typing || c is Cobrowse || c is CommandNotification || c is UnknownNotification));
			}

			return false;
		}

		/// <summary>
		/// Stores the visitor id and subscribes through weak-listener wrappers that forward changes
		/// to ScrollDown and OnVisitorChanged. It then requests an initial scroll.
		/// </summary>
		private void ListenToNewMessages(Visitor visitor)
		{
			_visitorId = visitor.Id;

			var weakListener = new CollectionChangedWeakListener<ChatControl>(this, visitor.MessageHistory);
			visitor.MessageHistory.CollectionChanged += weakListener.OnEvent;
			weakListener.OnEventAction += (i, s, e) => i.ScrollDown(e);
			
			var weak = new WeakEventListener<ChatControl, VisitorHelper, EventArgs>(this, App.Visitors);
			App.Visitors.CurrentVisitorChanged += weak.OnEvent;
			weak.OnEventAction += (i, s, e) => i.OnVisitorChanged(e);
			
			ScrollToTheBottom();
		}
		
		private void OnVisitorChanged(EventArgs e)
		{
			if (App.Visitors.Current == null)
			{
				return;
			}

			if (_visitorId != App.Visitors.Current.Id)
			{
				return;
			}

			ScrollToTheBottom();
		}

		private void ScrollDown(NotifyCollectionChangedEventArgs e)
		{
			// Removals and events without new items never scroll; any other action with new items
			// goes on to AllowAutoScroll.
			if (e.NewItems == null || e.NewItems.Count == 0 || e.Action == NotifyCollectionChangedAction.Remove)
			{
				return;
			}

			try
			{
				if (!AllowAutoScroll(e.NewItems))
				{
					return;
				}

				_shouldScrollToTheBottom = true;
				// There is nothing to scroll before the viewer loads, and scrollViewer_Loaded
				// requests its own scroll when it captures the viewer.
				if (_scroll == null)
				{
					return;
				}
				ScrollToTheBottom();
			}
			catch (Exception exception)
			{
				ExceptionManager.Error(exception, "ChatControl", "Error while trying to scroll down chat");
			}
		}

		public void Close()
		{
			list.ItemsSource = null;
		}

		/// <summary>
		/// ContainerFromItem returns null when no TreeViewItem container exists for the item, and
		/// in that case nothing happens.
		/// </summary>
		public void ScrollToNotification(BaseNotification notification)
		{
			var container = list.ItemContainerGenerator.ContainerFromItem(notification) as TreeViewItem;

			if (container != null)
			{
				container.BringIntoView();
			}
		}

		/// <summary>
		/// Captures only the first ScrollViewer that loads and wires its handlers once. The null
		/// check makes any later Loaded event do nothing.
		/// </summary>
		private void scrollViewer_Loaded(object sender, RoutedEventArgs e)
		{
			if (_scroll == null)
			{
				_scroll = (ScrollViewer)sender;

				App.Debug.Object = _scroll;
				
				_scroll.ScrollChanged += (s, args) =>
				{
					if (args.VerticalChange > 0)
					{
						_shouldScrollToTheBottom = false;
					}
					
					// If the extent grows by more than 300 px in one change, the view scrolls to
					// the bottom without consulting AllowAutoScroll.
					if (args.ExtentHeightChange > 300)
					{
						ScrollToTheBottom();
					}
				};

				_scroll.LayoutUpdated += (scroll, arguments) =>
				{
				};

				ScrollToTheBottom();
			}
		}

	}
}
