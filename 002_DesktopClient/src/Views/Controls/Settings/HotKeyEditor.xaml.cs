/*
 * Lets the user capture a single-key hotkey for the bound HotkeyAction. Focus starts editing: the
 * mouse is captured and the committed Hotkey is copied into the pending _hotkey. Key presses
 * change the pending value and check App.Hotkeys for a conflict. Escape, Return, Delete, or losing
 * focus or mouse capture ends editing, and ending writes _hotkey back to Hotkey. Hotkey's change
 * callback resyncs the pending value and raises HotkeyChanged, while changes reported by
 * App.Hotkeys for the same action are applied only when the control is not editing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Classes;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.Views.Controls.Settings
{
    public partial class HotKeyEditor
    {
        /// <summary>
        /// These keys alone never become the hotkey, so holding Ctrl or Shift leaves the pending
        /// value unchanged; only the key itself is passed to new Hotkey.
        /// </summary>
        readonly List<Key> IgnoreKeys = new List<Key> { Key.LeftCtrl, Key.RightCtrl, Key.LeftAlt, Key.RightAlt, Key.LeftShift, Key.RightShift, Key.System };
        /// <summary>
        /// Pending value while editing; it is committed into Hotkey only by StopEditing.
        /// </summary>
        private Hotkey _hotkey;
        /// <summary>
        /// True from StartEdit until StopEditing; key presses and external updates check it.
        /// </summary>
        private bool _isEditing;
        public static readonly DependencyProperty HotkeyActionProperty = DependencyProperty.Register("HotkeyAction", typeof(HotkeyAction), typeof(HotKeyEditor));
        /// <summary>
        /// The default is Hotkey.None, and HotkeyCallback runs on every value change.
        /// </summary>
        public static readonly DependencyProperty HotkeyProperty = DependencyProperty.Register("Hotkey", typeof(Hotkey), typeof(HotKeyEditor), new PropertyMetadata(Hotkey.None, HotkeyCallback));
        public static readonly DependencyProperty WarningProperty = DependencyProperty.Register("Warning", typeof(string), typeof(HotKeyEditor));
        public HotKeyEditor()
        {
            InitializeComponent();

            GotFocus += (s, e) => StartEdit();
            LostFocus += (s, e) => StopEditing();
            // Losing the capture taken in StartEdit ends editing, for example after the mouse-down
            // handler calls ReleaseMouseCapture.
            LostMouseCapture+= (s, e) => StopEditing();
            MouseEnter += (s, e) => { if (!_isEditing) edit.Visibility = Visibility.Visible; };
            MouseLeave += (s, e) => edit.Visibility = Visibility.Collapsed;
            PreviewKeyDown += (s, e) => DoKeyDown(e); 
            // All key events are marked handled so keystrokes are consumed here.
            PreviewKeyUp += (s, e) => e.Handled = true;
            KeyUp += (s, e) => e.Handled = true;
            KeyDown += (s, e) => e.Handled = true;

            // While editing, a click releases capture, which ends editing through
            // LostMouseCapture. Otherwise the click is swallowed and cmdHotkey is focused, which
            // raises GotFocus and so StartEdit.
            LayoutRoot.PreviewMouseDown += (s, e) =>
                                               {
                                                   if (ReferenceEquals(e.Source, cmdDelete)) return;
                                                   if (_isEditing) { ReleaseMouseCapture(); return; }
                                                   e.Handled = true;
                                                   App.Miscalenious.DoOnUIThreadAsync(() =>
                                                       {
                                                           cmdHotkey.Focus();
                                                       });
                                               };
            StopEditing();
            ShowHotKey();

            // Events from App.Hotkeys reach HotkeyWasChanged through this listener, which is given
            // this editor as i.
            WeakEventListener<HotKeyEditor, HotkeyHelper, EventArgs<Tuple<Hotkey, HotkeyAction>>> listener = new WeakEventListener<HotKeyEditor, HotkeyHelper, Model.EventArgs<Tuple<Hotkey, HotkeyAction>>>(this, App.Hotkeys);
            App.Hotkeys.OnHotkeyChanged += listener.OnEvent;
            listener.OnEventAction = (i, s, e) => i.HotkeyWasChanged(e.Item);
            
            // A disabled editor is drawn at a quarter of full opacity.
            IsEnabledChanged += (s, e) => Opacity = IsEnabled ? 1 : 0.25;
        }
       
        public HotkeyAction HotkeyAction
        {
            get { return (HotkeyAction)GetValue(HotkeyActionProperty); }
            set { SetValue(HotkeyActionProperty, value); }
        }

        private void HotkeyWasChanged(Tuple<Hotkey, HotkeyAction> tuple)
        {
            var hotkey = tuple.Item1;
            var hotkeyAction = tuple.Item2;
            // Ignored while editing so that an outside change does not overwrite a key the user is
            // capturing.
            if (_isEditing) return;
            if (!HotkeyAction.Equals(hotkeyAction)) return;
            Hotkey = hotkey;
        }

        private void DoKeyDown(KeyEventArgs e)
        {
            if (!_isEditing) return;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey; for
            // example, Alt+F gives SystemKey F.
            var k = e.Key == Key.System ? e.SystemKey : e.Key;
            if (k == Key.Escape)
            {
                // Escape resets the pending value to the committed one, so StopEditing writes back
                // an unchanged Hotkey.
                _hotkey = Hotkey;
                ShowHotKey();
                StopEditing();
            }
            else if (k == Key.Return)
            {
                StopEditing();
            }
            else if (k == Key.Delete)
            {
                // Delete clears the pending value, so StopEditing commits Hotkey.None.
                _hotkey = Hotkey.None;
                ShowHotKey();
                StopEditing();
            }
            else
            {
                if (!IgnoreKeys.Contains(k))
                {
                    _hotkey = new Hotkey(k);
                    ShowHotKey();
                    var conflict = App.Hotkeys.GetHotkeyAction(_hotkey);
                    // When the pressed key equals the current Hotkey, the action found is this
                    // one, so no warning is shown. For example, with F5 assigned, pressing F5 is
                    // silent, while pressing a key bound to another action shows that action's
                    // description.
                    if (!conflict.IsNone && !_hotkey.Equals(Hotkey))
                    {
                        warning.Visibility = Visibility.Visible;
                        Warning = GetString.Get("hotkey_conflict") + conflict.Description;
                        warning.ToolTip = Warning;
                    }
                    else
                    {
                        warning.Visibility = Visibility.Collapsed;
                        Warning = null;
                    }
                }
            }
            // Every key that reaches this point while editing is consumed, including ignored
            // modifiers.
            e.Handled = true;
        }

        private void log(string message)
        {
        }

        private void ShowHotKey()
        {
            txtHotkey.Text = _hotkey.ToString();
        }

        static void HotkeyCallback(DependencyObject d , DependencyPropertyChangedEventArgs e)
        {
            var i = (HotKeyEditor) d;
            i.HotkeyUpdate();
            // The delete button is shown only when a hotkey is assigned.
            i.cmdDelete.Visibility = i.Hotkey.IsNone ? Visibility.Collapsed : Visibility.Visible;
        }
        private void HotkeyUpdate()
        {
            // Resyncing the pending value means a later StopEditing keeps an externally set Hotkey
            // instead of reverting it.
            _hotkey = Hotkey;
            ShowHotKey();
            if (HotkeyChanged != null)
                HotkeyChanged();
        }
        public event Action HotkeyChanged; 

        public Hotkey Hotkey
        {
            get { return (Hotkey)GetValue(HotkeyProperty); }
            set { SetValue(HotkeyProperty, value); }
        }

        public string Warning
        {
            get { return (string)GetValue(WarningProperty); }
            set { SetValue(WarningProperty, value); }
        }

        private void StartEdit()
        {
            log("start editing: hotkey is " + Hotkey);
            Border.Visibility = Visibility.Visible;
            _isEditing = true;
            warning.Visibility = Visibility.Collapsed;
            edit.Visibility = Visibility.Collapsed;
            _hotkey = Hotkey;
            CaptureMouse();
        }

        private void StopEditing()
        {
            log("Stop editing: new hotkey is " + _hotkey);
            Border.Visibility = Visibility.Collapsed;
            warning.Visibility = Visibility.Collapsed;
            // Committing fires HotkeyCallback only if the value differs, and the callback then
            // raises HotkeyChanged.
            Hotkey = _hotkey;
            _isEditing = false;
            
            Warning = null;
            ReleaseMouseCapture();
            // Dropping keyboard focus lets the next click focus cmdHotkey again and re-enter
            // StartEdit.
            ClearFocus();
        }
        void ClearFocus()
        {
            var scope = FocusManager.GetFocusScope(cmdHotkey);
            FocusManager.SetFocusedElement(scope, null);
            Keyboard.ClearFocus();
        }
        
        /// <summary>
        /// The mouse-down handler skips cmdDelete, so this click clears the hotkey without starting
        /// an edit.
        /// </summary>
        private void DeleteHotKey(object sender, RoutedEventArgs e)
        {
            Hotkey = Hotkey.None;
            ShowHotKey();
        }
    }
}
