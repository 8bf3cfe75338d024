/*
 * Lets a read-only chat text box take part in a selection that spans many rows of a TreeView: a
 * left-button press in one box starts a drag, and mouse moves mark the rows the pointer passes
 * over as selected. The selection state is static, so every ChatTextBox shares one set of selected
 * items, one list of boxes with a text selection and one last-pressed box; CopyToClipboard and
 * HasSelection read that shared state. Once a drag covers more than one row, the TreeView takes
 * mouse capture and feeds moves, button release and wheel turns back to the starting box until
 * release. OnRender also paints a tint under every search match and a tint over the whole text of
 * a selected row.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.ViewModel.Converters;

namespace DesktopClient.Controls
{
    public class ChatTextBox : _TextBoxWithHyperlinks
    {
        /// <summary>
        /// Maps each selected row item to its index in Target's items; AddToSelected stores -1 for
        /// items added outside a drag. The map is empty when _MouseDown adds the start item,
        /// because ClearGlobalSelection runs first.
        /// </summary>
        private static readonly Dictionary<ISelectable, int> _selectedItems = new Dictionary<ISelectable, int>();
        /// <summary>
        /// Boxes whose text selection is non-empty. SelectionChanged adds a box on each change with
        /// a length and removes one entry when the length drops to zero.
        /// </summary>
        private static readonly List<ChatTextBox> _selectedTextBox = new List<ChatTextBox>();

        public static readonly DependencyProperty SearchTextProperty = DependencyProperty.Register("SearchText", typeof(string), typeof(ChatTextBox), new PropertyMetadata(SearchTextCallback));
        /// <summary>
        /// The TreeView whose item containers hold these boxes; with no Target a press starts no
        /// drag.
        /// </summary>
        public static readonly DependencyProperty TargetProperty = DependencyProperty.Register("Target", typeof(TreeView), typeof(ChatTextBox), new PropertyMetadata(null));
        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(ChatTextBox), new PropertyMetadata(false, IsSelectedCallback));
        /// <summary>
        /// These two properties only trigger a redraw; OnRender tints the match at
        /// CurrentFoundMessageIndex in blue when DataContext is CurrentFoundMessage.
        /// </summary>
        public static readonly DependencyProperty CurrentFoundMessageProperty = DependencyProperty.Register("CurrentFoundMessage", typeof(TextMessage), typeof(ChatTextBox), new PropertyMetadata(InvalidateCallback));
        public static readonly DependencyProperty CurrentFoundMessageIndexProperty = DependencyProperty.Register("CurrentFoundMessageIndex", typeof(int), typeof(ChatTextBox), new PropertyMetadata(InvalidateCallback));

        /// <summary>
        /// Set once a drag grows past one row and cleared on the next press; with it set, a
        /// single-row copy takes the whole message instead of the partial text selection.
        /// </summary>
        private static bool __fullTextSelected;
        private static string GlobalSelectedText;
        private static ChatTextBox _lastTextBox;

        /// <summary>
        /// True from a press that hit a row until button release.
        /// </summary>
        private bool _active;
        /// <summary>
        /// True once the drag has switched from text selection inside this box to whole-row
        /// selection.
        /// </summary>
        private bool _selfSelected;
        private Point _startPoint;
        /// <summary>
        /// _position is the row index the drag last extended to; _startPosition is the row of the
        /// press.
        /// </summary>
        private int _position;
        private int _startPosition;
        private ISelectable _last;
        private bool _targetCaptured;
        private ScrollViewer _scroll;
        private ScrollContentPresenter _scrollPresenter;
        private readonly List<int> _highlights = new List<int>();

        public ChatTextBox()
        {
            AddHandlers();
            IsReadOnly = true;
        }

        public string SearchText
        {
            get { return (string)GetValue(SearchTextProperty); }
            set { SetValue(SearchTextProperty, value); }
        }

        public TreeView Target
        {
            get { return (TreeView)GetValue(TargetProperty); }
            set { SetValue(TargetProperty, value); }
        }

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public TextMessage CurrentFoundMessage
        {
            get { return (TextMessage)GetValue(CurrentFoundMessageProperty); }
            set { SetValue(CurrentFoundMessageProperty, value); }
        }

        public int CurrentFoundMessageIndex
        {
            get { return (int)GetValue(CurrentFoundMessageIndexProperty); }
            set { SetValue(CurrentFoundMessageIndexProperty, value); }
        }

        private void AddHandlers()
        {
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(_MouseDown), true);
            AddHandler(PreviewMouseLeftButtonUpEvent, new MouseButtonEventHandler(_MouseUp), true);
            AddHandler(PreviewMouseMoveEvent, new MouseEventHandler(_MouseMove), true);
            // While a drag is active the wheel event is marked handled here, so elements further
            // up the route ignore it unless they listen for handled events.
            MouseWheel += (s, e) => { e.Handled = _active; };
            LostMouseCapture += _LostMouseCapture;
            LostFocus += _LostFocus;
            // A new DataContext can change whether this box holds the current search match, which
            // decides the highlight colour.
            DataContextChanged += (s, e) => InvalidateVisual();
            TextChanged += (s, e) =>
            {
                InvalidateVisual();
                UpdateSearch();
            };
            SelectionChanged += (s, e) =>
            {
                if (SelectionLength > 0)
                {
                    // Only the newest selected text is kept globally; CopyToClipboard falls back
                    // to it when it builds nothing else.
                    _selectedTextBox.Add(this);
                    GlobalSelectedText = SelectedText;
                }
                else
                {
                    _selectedTextBox.Remove(this);
                }
            };
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // Any combination that includes Ctrl counts, so Ctrl+Shift+A is swallowed too; the
            // box's own select-all never runs.
            bool isControl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            if (isControl && e.Key == Key.A)
            {
                e.Handled = true;
                return;
            }
            base.OnPreviewKeyDown(e);
        }

        private void _LostFocus(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            InvalidateVisual();
        }

        private void _MouseDown(object sender, MouseButtonEventArgs e)
        {
            _lastTextBox = this;
            // Any press clears the previous shared selection, including rows and text chosen in
            // other boxes.
            ClearGlobalSelection(this);
            if (_active || Target == null)
                return;

            _selfSelected = false;
            var container = FindParent<TreeViewItem>(this);
            var item = Target.ItemContainerGenerator.ItemFromContainer(container) as ISelectable;
            if (item == null)
                return;

            // Row index, position and pointer point are recorded against Target, so later moves
            // can be compared by index and hit-tested in the same column.
            _startPosition = Target.ItemContainerGenerator.IndexFromContainer(container);
            _position = _startPosition;
            _startPoint = e.GetPosition(Target);
            _selectedItems.Add(item, _position);
            _last = item;
            _active = true;
            __fullTextSelected = false;
        }

        /// <summary>
        /// Deselects every shared item and clears the text selection of every recorded box. ToList
        /// copies the list because Select(0, 0) fires SelectionChanged, which removes the box from
        /// _selectedTextBox while the loop runs.
        /// </summary>
        public static void ClearGlobalSelection(ChatTextBox sender = null)
        {
            if (!_selectedItems.Any())
                return;

            foreach (var pair in _selectedItems)
            {
                if (pair.Key.IsSelected)
                    pair.Key.IsSelected = false;
            }
            _selectedItems.Clear();

            foreach (var textBox in _selectedTextBox.ToList())
            {
                textBox.Select(0, 0);
            }
            _selectedTextBox.Clear();
        }

        private void _LostMouseCapture(object sender, MouseEventArgs e)
        {
        }

        private void _MouseUp(object sender, MouseButtonEventArgs e)
        {
            _reset();
        }

        private void _reset()
        {
            // Also reached from the Target's own button-up subscription, so releasing anywhere
            // over the captured TreeView ends the drag and drops capture.
            ReleaseTarget();
            _active = false;
            _selfSelected = false;
        }

        private void _MouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                if (!_active)
                    return;
                // While Target holds capture, moves arrive through the Target.MouseMove
                // subscription (sender is Target); the preview event from this box is ignored so
                // one move is not handled twice.
                if (_targetCaptured && sender == this)
                    return;

                e.Handled = true;
                // The hit test keeps the X of the press and takes only the current Y, so a
                // sideways drift still lands on the row under the pointer in the starting column.
                var hit = VisualTreeHelper.HitTest(Target, new Point(_startPoint.X, e.GetPosition(Target).Y));
                if (hit == null)
                    return;

                var textBox = FindParent<ChatTextBox>(hit.VisualHit);
                if (textBox == null)
                    return;

                var container = FindParent<TreeViewItem>(textBox);
                if (container == null)
                    return;

                var item = Target.ItemContainerGenerator.ItemFromContainer(container) as ISelectable;
                if (item == null)
                    return;

                // The event is left unhandled only while the pointer stays over the starting box
                // before row selection begins, so the TextBox can still extend its own character
                // selection there.
                e.Handled = textBox != this || _selfSelected;
                if (_last == item)
                    return;

                _last = item;

                // Moving back over an already selected row shrinks the selection toward the start.
                // Example: start 5, selected 5 to 8, pointer returns to 6: downward case, so 7 and
                // 8 are removed; returning to 5 removes every other row.
                if (_selectedItems.ContainsKey(item))
                {
                    int position = _selectedItems[item];
                    bool isSelectingUp = position < _startPosition;
                    bool isSelf = position == _startPosition;
                    var toRemove = _selectedItems.Where(c =>
                        (!isSelectingUp && c.Value > position) ||
                        (isSelectingUp && c.Value < position) ||
                        (isSelf && c.Value != position)).ToList();
                    foreach (var pair in toRemove)
                    {
                        pair.Key.IsSelected = false;
                        _selectedItems.Remove(pair.Key);
                    }
                    _position = position;
                }
                else if (textBox != this)
                {
                    int index = Target.ItemContainerGenerator.IndexFromContainer(container);
                    // Every row from the pointer's row back to the previous position is added, so
                    // a fast move that skips rows leaves no gap. Example: _position 5, index 8:
                    // step -1 adds rows 8, 7 and 6, and _position becomes 8.
                    int step = index > _position ? -1 : 1;
                    for (int i = index; i != _position; i += step)
                    {
                        var selectable = Target.Items[i] as ISelectable;
                        if (selectable != null && !_selectedItems.ContainsKey(selectable))
                        {
                            _selectedItems.Add(selectable, i);
                            selectable.IsSelected = true;
                        }
                    }
                    _position = index;

                    // The first time the selection covers two rows, the start row is marked as a
                    // whole, the box's partial text selection is cleared and Target takes capture;
                    // _selfSelected keeps this from repeating during the drag.
                    if (_selectedItems.Count > 1 && !_selfSelected)
                    {
                        _selfSelected = true;
                        __fullTextSelected = true;
                        var startContainer = Target.ItemContainerGenerator.ContainerFromIndex(_startPosition);
                        var startItem = Target.ItemContainerGenerator.ItemFromContainer(startContainer) as ISelectable;
                        if (startItem == null)
                            return;
                        startItem.IsSelected = true;
                        CaptureTarget();
                        SelectionLength = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so a failed lookup during a move leaves the
                // drag running.
                ExceptionManager.Error(ex, "ChatTextBox", "Error in mouse move", "", new object[0]);
            }
        }

        /// <summary>
        /// If Target refuses capture nothing is subscribed and later moves keep arriving through
        /// this box's preview handler. On success this box gives up its own capture and listens on
        /// Target, which now receives the mouse events.
        /// </summary>
        private void CaptureTarget()
        {
            if (_targetCaptured)
                return;
            if (!Target.CaptureMouse())
                return;

            _targetCaptured = true;
            ReleaseMouseCapture();
            Target.MouseMove += _MouseMove;
            Target.MouseLeftButtonUp += _MouseUp;
            Target.MouseWheel += TargetWheel;
        }

        private void ReleaseTarget()
        {
            // The flag is cleared even when Target is null, so a later CaptureTarget call can try
            // again.
            _targetCaptured = false;
            if (Target == null)
                return;

            Target.MouseMove -= _MouseMove;
            Target.MouseLeftButtonUp -= _MouseUp;
            Target.MouseWheel -= TargetWheel;
            Target.ReleaseMouseCapture();
        }

        /// <summary>
        /// Scrolls the captured TreeView itself during a drag, since wheel turns now reach Target
        /// rather than the ScrollViewer under the pointer. The ScrollViewer and its presenter are
        /// found once by breadth-first search and cached.
        /// </summary>
        private void TargetWheel(object sender, MouseWheelEventArgs e)
        {
            if (!_active)
                return;

            if (_scroll == null)
            {
                _scroll = FindChild<ScrollViewer>(Target);
                if (_scroll == null)
                    return;
                _scrollPresenter = FindChild<ScrollContentPresenter>(_scroll);
            }
            if (_scrollPresenter == null)
                return;

            // Each 10 units of Delta moves the offset 30 units: a standard notch of 120 gives 12
            // steps, 360 units in total, upward for positive Delta.
            if (e.Delta > 0)
            {
                for (int i = 0; i < e.Delta / 10; i++)
                    _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset - 30d);
                return;
            }
            for (int i = 0; i < -e.Delta / 10; i++)
                _scroll.ScrollToVerticalOffset(_scroll.VerticalOffset + 30d);
        }

        /// <summary>
        /// Walks up at most 11 levels, preferring the logical Parent, then TemplatedParent, then
        /// the visual parent. Only logical or templated parents are tested against T; visual
        /// parents are stepped through, and when depth runs out the element reached is returned if
        /// it is a T, otherwise null.
        /// </summary>
        private T FindParent<T>(DependencyObject element, int depth = 10) where T : DependencyObject
        {
            if (depth < 0)
                return element as T;
            if (element == null)
                return default(T);

            DependencyObject parent;
            var frameworkElement = element as FrameworkElement;
            if (frameworkElement != null)
            {
                DependencyObject logicalParent = frameworkElement.Parent ?? frameworkElement.TemplatedParent;
                if (logicalParent != null)
                {
                    if (logicalParent is T)
                        return (T)logicalParent;
                    parent = logicalParent;
                }
                else
                {
                    parent = VisualTreeHelper.GetParent(element);
                }
            }
            else
            {
                parent = VisualTreeHelper.GetParent(element);
            }
            return FindParent<T>(parent, depth - 1);
        }

        /// <summary>
        /// Breadth-first over the visual tree, so the match nearest to reference by level wins, and
        /// reference itself is tested first.
        /// </summary>
        private static T FindChild<T>(DependencyObject reference) where T : class
        {
            if (reference == null)
                return default(T);

            var queue = new Queue<DependencyObject>();
            queue.Enqueue(reference);
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                var found = current as T;
                if (found != null)
                    return found;
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                    queue.Enqueue(VisualTreeHelper.GetChild(current, i));
            }
            return default(T);
        }

        private static void SearchTextCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChatTextBox)d).UpdateSearch();
        }

        private static void IsSelectedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((ChatTextBox)d).IsSelectedUpdate();
        }

        private void IsSelectedUpdate()
        {
            // A row losing selection also drops its text selection; the redraw removes the
            // whole-row tint.
            if (!IsSelected)
                SelectionLength = 0;
            InvalidateVisual();
        }

        /// <summary>
        /// With several rows selected, the rows that are notifications are sorted by TimeStamp and
        /// each becomes "time TAB name", the message, and a blank line; other item types are
        /// skipped. With one row, the last pressed box's partial text is used unless a multi-row
        /// drag set __fullTextSelected, in which case the whole message is taken.
        /// </summary>
        public static void CopyToClipboard()
        {
            try
            {
                if (_selectedItems.Count == 0)
                    return;

                string text = "";
                var converter = new JidToUserNameConverter();

                if (_selectedItems.Count > 1)
                {
                    var notifications = _selectedItems.Select(c => c.Key).OfType<BaseNotification>().OrderBy(c => c.TimeStamp).ToList();
                    foreach (var notification in notifications)
                    {
                        if (notification is TextMessage)
                        {
                            var message = (TextMessage)notification;
                            // The converter is given the whole notification, not a jid string, to
                            // produce the sender name.
                            var userName = converter.Convert(notification, null, null, null);
                            text += string.Format("{2}\t{0}\r\n{1}\r\n\r\n", userName, message.Message, message.TimeStamp);
                        }
                        else if (notification is Invitation)
                        {
                            var invitation = (Invitation)notification;
                            text += string.Format("{2}\t{0}\r\n{1}\r\n\r\n", invitation.OperatorName, invitation.Message, invitation.TimeStamp);
                        }
                        else if (notification is Information)
                        {
                            var information = (Information)notification;
                            text += string.Format("{2}\t{0}\r\n{1}\r\n\r\n", App.WhiteLabel.Title, information.Message, information.TimeStamp);
                        }
                    }
                }
                else if (_selectedItems.Count == 1)
                {
                    if (_lastTextBox != null && !__fullTextSelected)
                    {
                        text = _lastTextBox.SelectedText;
                    }
                    else
                    {
                        var userMessage = _selectedItems.First().Key as IUserMessage;
                        if (userMessage != null)
                            text = userMessage.Message;
                    }
                }

                // An empty result falls back to the most recent text selection seen in any box.
                Clipboard.SetText(string.IsNullOrEmpty(text) ? GlobalSelectedText : text);
            }
            catch (Exception ex)
            {
                ExceptionManager.Error(ex, "TreeViewSelector", "Error while copying text clipboard", "", new object[0]);
            }
        }

        /// <summary>
        /// Collects the start index of every case-insensitive match and steps one character past
        /// each start, so overlapping matches count: searching "aa" in "aaa" records 0 and 1.
        /// </summary>
        private void UpdateSearch()
        {
            _highlights.Clear();
            if (!string.IsNullOrEmpty(Text) && !string.IsNullOrEmpty(SearchText))
            {
                int index = 0;
                while (index < Text.Length)
                {
                    index = Text.IndexOf(SearchText, index, StringComparison.InvariantCultureIgnoreCase);
                    if (index == -1)
                        break;
                    _highlights.Add(index++);
                }
            }
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext context)
        {
            base.OnRender(context);

            // The text is laid out with a transparent brush only to measure it, using the width
            // left after padding, borders and 4 more units, never below 1.
            var formattedText = new FormattedText(Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(FontFamily.Source), FontSize, Brushes.Transparent, null, TextFormattingMode.Display);
            formattedText.MaxTextWidth = Math.Max(ActualWidth - Padding.Left - Padding.Right - BorderThickness.Left - BorderThickness.Right - 4d, 1d);
            formattedText.MaxTextHeight = 10000d;
            formattedText.Trimming = TextTrimming.None;

            // Clipping keeps tints for text laid out beyond the box, up to the 10000-unit height,
            // from painting outside it.
            context.PushClip(new RectangleGeometry(new Rect(0d, 0d, ActualWidth, ActualHeight)));

            double left = 3d + BorderThickness.Left;
            double top = 1d + BorderThickness.Top;

            // Search tints are drawn whether or not the row is selected; only the whole-row
            // overlay below depends on IsSelected.
            foreach (int index in _highlights)
            {
                var geometry = formattedText.BuildHighlightGeometry(new Point(3d, 3d), index, SearchText.Length);
                var color = DataContext == (object)CurrentFoundMessage && index == CurrentFoundMessageIndex
                    ? Color.FromArgb(100, 0, 0, 255)
                    : Color.FromArgb(100, 255, 62, 162);
                context.DrawGeometry(new SolidColorBrush(color), new Pen(), geometry);
            }

            if (!IsSelected)
                return;

            // The text is drawn with the transparent brush, so only the selection overlay that
            // follows is visible.
            context.DrawText(formattedText, new Point(left - HorizontalOffset, top - VerticalOffset));
            // Without a range, the geometry covers the whole laid-out text, so a selected row is
            // tinted over all its lines.
            var selectionGeometry = formattedText.BuildHighlightGeometry(new Point(4d, 3d));
            context.DrawGeometry(new SolidColorBrush(Color.FromArgb(100, 62, 160, 255)), new Pen(), selectionGeometry);
        }

        /// <summary>
        /// Lets outside code add a notification to the shared selection; -1 marks it as having no
        /// row index, and a duplicate is ignored.
        /// </summary>
        public static void AddToSelected(BaseNotification item)
        {
            if (_selectedItems.ContainsKey(item))
                return;
            _selectedItems.Add(item, -1);
        }

        private static void InvalidateCallback(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((ChatTextBox)sender).InvalidateVisual();
        }

        /// <summary>
        /// Several rows always count as a selection; a single row counts only when the last pressed
        /// box has selected text. Example: a press alone adds its row, but with no text chosen this
        /// returns false.
        /// </summary>
        public static bool HasSelection()
        {
            if (_selectedItems.Count == 0)
                return false;
            return _selectedItems.Count != 1 || (_lastTextBox != null && !string.IsNullOrEmpty(_lastTextBox.SelectedText));
        }
    }
}
