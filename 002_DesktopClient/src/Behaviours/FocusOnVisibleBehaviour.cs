/*
 * Moves keyboard focus onto the attached element each time it becomes visible, and returns focus
 * to whatever held it before once the element is hidden again. Visibility and focus-loss events
 * reach the private handlers through listeners created in OnAttached. The remembered element is
 * the only state those handlers share. ClearOnHide only takes effect while FocusPreviousItemOnHide
 * is true.
 */
namespace DesktopClient.Behaviours
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Interactivity;

    public class FocusOnVisibleBehaviour : Behavior<FrameworkElement>
    {
        private IInputElement _previouslyFocused;

        public FocusOnVisibleBehaviour()
        {
            this.FocusPreviousItemOnHide = true;
        }

        protected override void OnAttached()
        {
            base.OnAttached();

            var isVisibleChangedListener = new Classes.WeakEventListener<FocusOnVisibleBehaviour, FrameworkElement, DependencyPropertyChangedEventArgs>(this, this.AssociatedObject);
            this.AssociatedObject.IsVisibleChanged += isVisibleChangedListener.OnEvent;

            // The lambda gets the behaviour as its instance argument instead of capturing this.
            isVisibleChangedListener.OnEventAction = (instance, source, eventArgs) => instance.OnVisibilityChanged();

            var lostFocusedListener = new Classes.WeakEventListener<FocusOnVisibleBehaviour, FrameworkElement, RoutedEventArgs>(this, this.AssociatedObject);
            this.AssociatedObject.LostFocus += lostFocusedListener.OnEvent;

            lostFocusedListener.OnEventAction = (instance, source, eventArgs) => instance.OnFocusLost();
        }

        public bool Select { get; set; }

        public bool ClearOnHide { get; set; }

        private void OnFocusLost()
        {
            // Once focus has left the attached element, the element remembered on show is dropped,
            // so hiding will not pull focus back to it.
            this._previouslyFocused = null;
        }
        
        public bool FocusPreviousItemOnHide
        {
            get; set;
        }
        
        private void OnVisibilityChanged()
        {
            if (this.AssociatedObject != null && this.AssociatedObject.IsVisible)
            {
                if (this.Select)
                {
                    var asTextBox = this.AssociatedObject as TextBox;
                    if (asTextBox != null && !string.IsNullOrEmpty(asTextBox.Text))
                    {
                        asTextBox.CaretIndex = asTextBox.CaretIndex = asTextBox.Text.Length;
                        asTextBox.SelectAll();
                    }
                }

                // The focused element is read before Focus() runs, since reading it afterwards
                // would normally return the attached element itself.
                var focusScope = FocusManager.GetFocusScope(this.AssociatedObject);
                this._previouslyFocused = FocusManager.GetFocusedElement(focusScope);

                this.AssociatedObject.Focus();
            }
            else if (this.AssociatedObject != null && !this.AssociatedObject.IsVisible)
            {
                if (this.FocusPreviousItemOnHide)
                {
                    if (this._previouslyFocused != null)
                    {
                        this._previouslyFocused.Focus();
                    }
                    // Clearing sits inside the FocusPreviousItemOnHide branch, so a TextBox is
                    // emptied only when both flags are true.
                    if (this.ClearOnHide)
                    {
                        var asTextBox = this.AssociatedObject as TextBox;
                        if (asTextBox != null)
                        {
                            asTextBox.Text = string.Empty;
                        }
                    }
                }
            }
        }
    }
}
