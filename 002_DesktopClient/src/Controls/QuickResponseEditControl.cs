/*
 * Shows one quick response as a templated button with a read mode and an edit mode, where the user
 * can change its text and hotkey, save, cancel or delete it. Entering edit mode, through the edit
 * part or automatically for a response still carrying the new-item label, records the current text
 * and hotkey so cancel can restore them. Save and Commit write the hotkey editor's value to
 * App.Hotkeys under an action built from the response id and raise TextChanged. Commit, and
 * unloading while in edit mode, delete the response when App.QuickResponses reports it empty.
 * EditMode drives the visual states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using DesktopClient.Logic;
using DesktopClient.Model;
using DesktopClient.Views.Controls.Settings;


namespace DesktopClient.Controls
{
    public class QuickResponseEditControl : ButtonBase
    {
        private TextBox _txtText;
        /// <summary>
        /// Text captured when edit mode starts; cancel and unloading while editing restore it.
        /// </summary>
        private string _oldText;
        /// <summary>
        /// Hotkey captured when edit mode starts; cancel puts it back into the hotkey editor.
        /// </summary>
        private Hotkey _oldHotkey;
        /// <summary>
        /// Key under which this response's hotkey is stored in App.Hotkeys, rebuilt whenever
        /// QuickResponse changes.
        /// </summary>
        private HotkeyAction _hotkeyAction;
        /// <summary>
        /// Shared by all instances and holding responses weakly, so a new response gets its
        /// automatic edit focus once, even if a template is applied again or another control shows
        /// it.
        /// </summary>
        static readonly List<WeakReference> _alreadyHighlighted = new List<WeakReference>();
        private HotKeyEditor _hotkeyEditor;
        private TextBlock _txtHotkey;

        public QuickResponseEditControl()
        {
            DefaultStyleKey = typeof(QuickResponseEditControl);
            // Visual state follows keyboard focus, so both gaining and losing focus refresh it.
            GotFocus += (s,e) =>UpdateVisualState();
            LostFocus += (s, e) => UpdateVisualState();

            DeleteCommand=new RelayCommand(DoDelete);
            
            // Leaving the tree while editing reverts the text to the value captured at edit start
            // and deletes a response left empty. The hotkey is not saved on this path.
            Unloaded += (s, e) =>
                            {
                                if(EditMode==QuickResponseEditMode.Edit)
                                {
                                    EditMode = QuickResponseEditMode.Read;
                                    QuickResponse.Text = _oldText;
                                    if(App.QuickResponses.IsEmpty(QuickResponse))
                                        App.QuickResponses.Delete(QuickResponse);
                                }
                                
                            };
        }


        /// <summary>
        /// Does nothing without a response; deletion happens only after the user confirms the
        /// question.
        /// </summary>
        private void DoDelete()
        {
            if(QuickResponse==null)
                return;
            Messages.Question(GetString.Get("txt_quick_response_confirm_deletion"),
                "Question",
                ok =>
                {
                    if (!ok)
                        return;
                    App.QuickResponses.Delete(QuickResponse);

                });
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _txtText = GetTemplateChild("txtText") as TextBox;
            

            UpdateVisualState(false);
            // Runs before the hotkey editor is fetched, so it reads the starting hotkey from
            // App.Hotkeys rather than from the editor.
            Highlight();

            var cmdEdit = GetTemplateChild("cmdEdit") as TextBlock;
            if (cmdEdit != null)
            {
                // Entering edit mode takes the snapshot of text and hotkey that cancel restores.
                cmdEdit.MouseLeftButtonDown += (s, e) =>
                                                   {
                                                       if (QuickResponse == null)
                                                           return;
                                                       EditMode = QuickResponseEditMode.Edit;
                                                       _oldText = QuickResponse.Text;
                                                       _oldHotkey = _hotkeyEditor.Hotkey;
                                                   };
            }

            var cmdSave = GetTemplateChild("cmdSave") as TextBlock;
            if (cmdSave != null )
            {
                // Save keeps the edited text, stores the editor's hotkey, refreshes the hotkey
                // display and notifies listeners.
                cmdSave.MouseLeftButtonDown += (s, e) =>
                                                   {
                                                       EditMode = QuickResponseEditMode.Read;
                                                       SaveHotkey();
                                                       ShowHotkey();
                                                       InvokeTextChanged();
                                                   };
            }
            var cmdCancel = GetTemplateChild("cmdCancel") as TextBlock;
            if (cmdCancel != null)
            {
                // Cancel reverts the text and the editor's hotkey to the snapshot taken when
                // editing began; nothing is written to App.Hotkeys.
                cmdCancel.MouseLeftButtonDown += (s, e) =>
                                                     {
                                                         EditMode = QuickResponseEditMode.Read;
                                                         QuickResponse.Text = _oldText;
                                                         _hotkeyEditor.Hotkey = _oldHotkey;
                                                         InvokeTextChanged();
                                                     };
            }

            // Save is enabled only while App.QuickResponses does not judge the response empty; the
            // next line sets the same state for the starting text.
            _txtText.TextChanged += (s, e) =>
                                        {
                                            cmdSave.IsEnabled = !App.QuickResponses.IsEmpty(QuickResponse);
                                        };
            cmdSave.IsEnabled = !App.QuickResponses.IsEmpty(QuickResponse);
            _hotkeyEditor = GetTemplateChild("hotkeyEditor") as HotKeyEditor;
            _txtHotkey = GetTemplateChild("txtHotkey") as TextBlock;
            // Runs again now that the hotkey editor exists, so the editor is loaded with the
            // stored hotkey. The property callback may have run earlier, while the editor was
            // still null.
            QuickResponseUpdate();
            ShowHotkey();
        }

        /// <summary>
        /// Unlike the save part, this also deletes the response when it is empty after committing.
        /// </summary>
        public void Commit()
        {
            EditMode = QuickResponseEditMode.Read;
            InvokeTextChanged();
            SaveHotkey();
            ShowHotkey();
            if (App.QuickResponses.IsEmpty(QuickResponse))
                App.QuickResponses.Delete(QuickResponse);
        }

        #region TextChanged

        public event EventHandler TextChanged;

        protected void InvokeTextChanged()
        {
            if (TextChanged != null)
                TextChanged(this, System.EventArgs.Empty);
        }

        #endregion

        #region Highlighting

        void Highlight()
        {
            // Only a response whose text equals the localized new-item label qualifies. It
            // switches to edit mode, focuses the text box and selects all of the text, so typing
            // replaces the label.
            if (_txtText != null && QuickResponse != null && QuickResponse.Text == GetString.Get("txt_quick_response_new_label"))
            {
                // Matches live weak entries by reference; a collected response no longer matches.
                if (_alreadyHighlighted.Any(c => c.IsAlive && c.Target == QuickResponse))
                {
                    return;
                }
                _alreadyHighlighted.Add(new WeakReference(QuickResponse));
                _oldText = QuickResponse.Text;
                _oldHotkey = App.Hotkeys.Get(_hotkeyAction);
                EditMode = QuickResponseEditMode.Edit;
                _txtText.Focus();
                _txtText.SelectAll();
            }
        }

        #endregion

        #region Response

        public static readonly DependencyProperty QuickResponseProperty =
            DependencyProperty.Register("QuickResponse", typeof(QuickResponse), typeof(QuickResponseEditControl), new PropertyMetadata(QuickResponseCallback));
        static void QuickResponseCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            QuickResponseEditControl control = (QuickResponseEditControl)d;
            control.QuickResponseUpdate();
        }
        void QuickResponseUpdate()
        {
            DataContext = QuickResponse;
            // Built from the quick-response action and the response id, so each response has its
            // own hotkey slot.
            _hotkeyAction=new HotkeyAction(HotkeyAction.QuickResponse.Action,QuickResponse.Id.ToString());
            // Before the template is applied the editor is null, so the stored hotkey is loaded
            // later, from OnApplyTemplate.
            if (_hotkeyEditor!=null)
                _hotkeyEditor.Hotkey = App.Hotkeys.Get(_hotkeyAction);
        }

        public QuickResponse QuickResponse
        {
            get { return (QuickResponse)GetValue(QuickResponseProperty); }
            set { SetValue(QuickResponseProperty, value); }
        }
        #endregion

        #region VisualStates

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            UpdateVisualState(true);
        }

        /// <summary>
        /// Sets two separate state groups: focus from IsKeyboardFocusWithin and mode from EditMode.
        /// Calls from focus events and mode changes animate, while template application does not.
        /// </summary>
        public void UpdateVisualState(bool useTransitions = true)
        {
            VisualStateManager.GoToState(this, IsKeyboardFocusWithin ? "Focused" : "Unfocused", useTransitions);
            VisualStateManager.GoToState(this, EditMode == QuickResponseEditMode.Edit ? "Edit" : "Read", useTransitions);
        }
        /// <summary>
        /// Any EditMode change, whether from unloading, save, cancel or Commit, refreshes the
        /// visual states.
        /// </summary>
        static void EditModeCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((QuickResponseEditControl) d).UpdateVisualState();
        }
        public static readonly DependencyProperty EditModeProperty =
            DependencyProperty.Register("EditMode", typeof(QuickResponseEditMode), typeof(QuickResponseEditControl), new PropertyMetadata(QuickResponseEditMode.Read, EditModeCallback));
        public QuickResponseEditMode EditMode
        {
            get { return (QuickResponseEditMode)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }

        #endregion

        #region Commands

        public ICommand DeleteCommand
        {
            get { return (ICommand)GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }

        public static readonly DependencyProperty DeleteCommandProperty =
            DependencyProperty.Register("DeleteCommand", typeof(ICommand), typeof(QuickResponseEditControl), new PropertyMetadata(null));
        #endregion

        #region Hotkey
        /// <summary>
        /// Without a hotkey editor in the template, nothing is stored.
        /// </summary>
        private void SaveHotkey()
        {
            if (_hotkeyEditor != null) 
                App.Hotkeys.SetHotKey(_hotkeyAction, _hotkeyEditor.Hotkey);
        }

        /// <summary>
        /// Shows the hotkey's string form in parentheses, or empty text when the hotkey is none.
        /// </summary>
        private void ShowHotkey()
        {
            if (_txtHotkey != null)
                _txtHotkey.Text = _hotkeyEditor.Hotkey.IsNone ? "" : string.Format("({0})",  _hotkeyEditor.Hotkey);
        }
        #endregion
    }
}
