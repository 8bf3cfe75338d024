/*
 * Provides a Button whose template is looked up under its own style key, with a StorkeThickness
 * value for that template and an option to raise Click on press.
 */
using System.Windows;
using System.Windows.Input;

namespace DesktopClient.Controls
{
    public class CloseButton : System.Windows.Controls.Button
    {
        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public static readonly DependencyProperty StorkeThicknessProperty = DependencyProperty.Register("StorkeThickness", typeof(double), typeof(CloseButton), new PropertyMetadata(1d));

        static CloseButton()
        {
            FrameworkElement.DefaultStyleKeyProperty.OverrideMetadata(typeof(CloseButton), new FrameworkPropertyMetadata(typeof(CloseButton)));
        }

        public double StorkeThickness
        {
            get { return (double)GetValue(StorkeThicknessProperty); }
            set { SetValue(StorkeThicknessProperty, value); }
        }

        /// <summary>
        /// With ClickOnMouseDown set, a left press raises Click at once and marks the event
        /// handled; other buttons, or the option off, follow normal Button handling.
        /// </summary>
        protected override void  OnMouseDown(MouseButtonEventArgs e)
        {
            if(ClickOnMouseDown && e.ChangedButton == MouseButton.Left)
            {
                OnClick();
                e.Handled = true;
            }
            else
            {
                base.OnMouseDown(e);
            }
            
        }

        /// <summary>
        /// Plain CLR property, so it cannot be bound or styled.
        /// </summary>
        public bool ClickOnMouseDown { get; set; }
    }
}
