/*
 * Shows the shared operator list in a panel that slides in and out when IsOpen changes, and
 * mirrors the list's selection into SelectedOperator both ways. The control clips itself to its
 * current size on every resize, so the part of the slide container moved outside its bounds stays
 * hidden. The slide container starts collapsed and becomes visible on the first IsOpen change.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using DesktopClient.Model;

namespace DesktopClient.Views.Controls
{
    public partial class ChatOperatorList : UserControl
    {
        public ChatOperatorList()
        {
            InitializeComponent();
            
            SizeChanged += (param0, param1) => UpdateSize();
            slideContainer.Visibility = Visibility.Collapsed;
            list.ItemsSource = App.Operators.List;

            // Two-way binding keeps SelectedOperator and the list's selected item in step in
            // either direction.
            list.SetBinding(Selector.SelectedItemProperty,
                            new Binding {Source = this, Path = new PropertyPath("SelectedOperator"), Mode = BindingMode.TwoWay});
        }

        private void UpdateSize()
        {
            Clip = new RectangleGeometry(new Rect(0, 0, ActualWidth, ActualHeight));
        }

        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register("IsOpen", typeof (bool), typeof (ChatOperatorList), new PropertyMetadata(IsOpenCallback));

        public static readonly DependencyProperty SelectedOperatorProperty =
            DependencyProperty.Register("SelectedOperator", typeof (Operator), typeof (ChatOperatorList),
                                        new PropertyMetadata(null));

        /// <summary>
        /// Runs only when IsOpen actually changes value, so setting the same value twice starts no
        /// animation.
        /// </summary>
        private static void IsOpenCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var source = (ChatOperatorList)d;
            source.UpdateVisualState();
        }

        public Operator SelectedOperator
        {
            get { return (Operator)GetValue(SelectedOperatorProperty); }
            set { SetValue(SelectedOperatorProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)GetValue(IsOpenProperty); }
            set { SetValue(IsOpenProperty, value); }
        }
        
        private double AnimationHeight { 
          get { return ActualHeight; }
        }

        /// <summary>
        /// Rewrites the key frames of the shared open or close storyboard from the current height
        /// before starting it; with a height of 200, opening runs from -200 to 0 and closing from 0
        /// to -200. Both resources need a DoubleAnimationUsingKeyFrames with at least two key
        /// frames as their first child.
        /// </summary>
        protected void UpdateVisualState()
        {
            slideContainer.Visibility = Visibility.Visible;
            Storyboard sb;
            DoubleAnimationUsingKeyFrames da;
            if (IsOpen)
            {
                sb = (Storyboard)Resources["open"];
                da = (DoubleAnimationUsingKeyFrames)sb.Children[0];
                da.KeyFrames[0].Value = -AnimationHeight;
                da.KeyFrames[1].Value = 0;
            }
            else
            {
                sb = (Storyboard)Resources["close"];
                da = (DoubleAnimationUsingKeyFrames)sb.Children[0];
                da.KeyFrames[0].Value = 0;
                da.KeyFrames[1].Value = -AnimationHeight;
            }
            sb.Begin();
        }
    }
}
