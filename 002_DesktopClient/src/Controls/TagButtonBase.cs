using System;
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DesktopClient.Model;

namespace DesktopClient.Controls
{
    /// <summary>
    /// Coloured tag label. Tag holds the tag object, MarkColor its colour key in
    /// App.QuickResponses.Colors and Label its text. A click starts editing as EditMode says: Text
    /// edits the label (template part "txtLabel", a TextBox; Enter or leaving it commits through
    /// OnEdited, Escape cancels), Selector opens the list of AvailableTags, and choosing one runs
    /// TagChangedCommand with (old tag, new tag). DeleteCommand is run with Tag.
    /// </summary>
    public class TagButtonBase : Control
    {
        public static readonly DependencyProperty MarkColorProperty =
            DependencyProperty.Register("MarkColor", typeof(int), typeof(TagButtonBase), new PropertyMetadata(0, MarkColorCallback));

        public static readonly DependencyProperty LabelProperty =
            DependencyProperty.Register("Label", typeof(string), typeof(TagButtonBase), new PropertyMetadata(null, LabelCallback));

        public static readonly DependencyProperty EditModeProperty =
            DependencyProperty.Register("EditMode", typeof(TagEditMode), typeof(TagButtonBase), new PropertyMetadata(TagEditMode.Text));

        public static readonly DependencyProperty IsEditingProperty =
            DependencyProperty.Register("IsEditing", typeof(bool), typeof(TagButtonBase), new PropertyMetadata(false));

        public static readonly DependencyProperty IsSelectorOpenProperty =
            DependencyProperty.Register("IsSelectorOpen", typeof(bool), typeof(TagButtonBase), new PropertyMetadata(false));

        public static readonly DependencyProperty AvailableTagsProperty =
            DependencyProperty.Register("AvailableTags", typeof(IEnumerable), typeof(TagButtonBase), new PropertyMetadata(null));

        public static readonly DependencyProperty TagChangedCommandProperty =
            DependencyProperty.Register("TagChangedCommand", typeof(ICommand), typeof(TagButtonBase), new PropertyMetadata(null));

        public static readonly DependencyProperty DeleteCommandProperty =
            DependencyProperty.Register("DeleteCommand", typeof(ICommand), typeof(TagButtonBase), new PropertyMetadata(null));

        public static readonly DependencyProperty DeleteVisibilityProperty =
            DependencyProperty.Register("DeleteVisibility", typeof(Visibility), typeof(TagButtonBase), new PropertyMetadata(Visibility.Collapsed));

        private TextBox _txtLabel;

        public TagButtonBase()
        {
            DefaultStyleKey = typeof(TagButtonBase);
            SelectTagCommand = new RelayCommand<object>(newTag =>
            {
                // The selector closes on any choice, even one that changes nothing.
                IsSelectorOpen = false;
                // Both operands are object, so this compares references: a distinct but equal
                // object still counts as a change.
                if (TagChangedCommand != null && newTag != null && newTag != Tag)
                    TagChangedCommand.Execute(Tuple.Create<object, object>(Tag, newTag));
            });
            DeleteTagCommand = new RelayCommand(() =>
            {
                // CanExecute is asked with the same Tag that Execute receives.
                if (DeleteCommand != null && DeleteCommand.CanExecute(Tag))
                    DeleteCommand.Execute(Tag);
            });
        }

        public int MarkColor
        {
            get { return (int)GetValue(MarkColorProperty); }
            set { SetValue(MarkColorProperty, value); }
        }

        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        public TagEditMode EditMode
        {
            get { return (TagEditMode)GetValue(EditModeProperty); }
            set { SetValue(EditModeProperty, value); }
        }

        public bool IsEditing
        {
            get { return (bool)GetValue(IsEditingProperty); }
            set { SetValue(IsEditingProperty, value); }
        }

        public bool IsSelectorOpen
        {
            get { return (bool)GetValue(IsSelectorOpenProperty); }
            set { SetValue(IsSelectorOpenProperty, value); }
        }

        public IEnumerable AvailableTags
        {
            get { return (IEnumerable)GetValue(AvailableTagsProperty); }
            set { SetValue(AvailableTagsProperty, value); }
        }

        public ICommand TagChangedCommand
        {
            get { return (ICommand)GetValue(TagChangedCommandProperty); }
            set { SetValue(TagChangedCommandProperty, value); }
        }

        public ICommand DeleteCommand
        {
            get { return (ICommand)GetValue(DeleteCommandProperty); }
            set { SetValue(DeleteCommandProperty, value); }
        }

        public Visibility DeleteVisibility
        {
            get { return (Visibility)GetValue(DeleteVisibilityProperty); }
            set { SetValue(DeleteVisibilityProperty, value); }
        }

        /// <summary>
        /// Bound by the entries of the selector list, with the chosen tag.
        /// </summary>
        public ICommand SelectTagCommand { get; private set; }

        /// <summary>
        /// Bound by the delete button of the template.
        /// </summary>
        public ICommand DeleteTagCommand { get; private set; }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Without a "txtLabel" TextBox part, clicks in Text mode start no edit.
            _txtLabel = GetTemplateChild("txtLabel") as TextBox;
            if (_txtLabel != null)
            {
                _txtLabel.KeyDown += (s, e) =>
                {
                    if (e.Key == Key.Return)
                    {
                        EndEdit(true);
                        // Handled, so Enter and Escape go no further up the tree once the edit has
                        // used them.
                        e.Handled = true;
                    }
                    else if (e.Key == Key.Escape)
                    {
                        EndEdit(false);
                        e.Handled = true;
                    }
                };
                // Clicking away commits, as Enter does.
                _txtLabel.LostKeyboardFocus += (s, e) => EndEdit(true);
            }
            // The template parts exist now, so colours set before the template was applied take
            // effect here.
            ColorUpdate();
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // Clicks while editing, such as inside the text box, do not restart the edit.
            if (IsEditing)
                return;
            if (EditMode == TagEditMode.Text && _txtLabel != null)
            {
                // The box starts from the current Label each time, which drops any text left over
                // from a cancelled edit.
                _txtLabel.Text = Label;
                IsEditing = true;
                // The text box becomes visible with IsEditing, so focus waits for the next pass.
                Dispatcher.BeginInvoke((Action)(() =>
                {
                    _txtLabel.Focus();
                    _txtLabel.SelectAll();
                }));
                e.Handled = true;
            }
            else if (EditMode == TagEditMode.Selector)
            {
                IsSelectorOpen = true;
                e.Handled = true;
            }
        }

        private void EndEdit(bool commit)
        {
            // Guards against a second call. Hiding the box after Enter or Escape may raise
            // LostKeyboardFocus, which would otherwise commit again or override an Escape.
            if (!IsEditing)
                return;
            // Cleared before OnEdited, so any re-entry from it returns at once.
            IsEditing = false;
            // Unchanged text raises no OnEdited.
            if (commit && _txtLabel.Text != Label)
                OnEdited(Tag, _txtLabel.Text);
        }

        private static void MarkColorCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TagButtonBase)d).ColorUpdate();
        }

        private static void LabelCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TagButtonBase)d).LabelUpdate();
        }

        /// <summary>
        /// The label was edited to text; tag is the edited tag object (Tag).
        /// </summary>
        protected virtual void OnEdited(object tag, string text)
        {
        }

        /// <summary>
        /// Applies the colours of MarkColor.
        /// </summary>
        protected virtual void ColorUpdate()
        {
        }

        /// <summary>
        /// Override to react to Label changes. It runs only when the value changes, not when the
        /// template is applied.
        /// </summary>
        protected virtual void LabelUpdate()
        {
        }
    }
}
