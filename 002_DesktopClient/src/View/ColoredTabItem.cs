/*
 * Tab item whose header colour, font colour, selection, visibility and highlight are bound to
 * properties of its data context when its template is applied. A second placement value is coerced
 * to follow the Placement of the enclosing MVVMTabControl. That control is found either as the
 * items control that owns this container or as the templated parent, and the value is coerced
 * again whenever the template or visual parent changes. Selecting or deselecting the tab raises
 * one SelectionChanged event, whose handler list is updated with a compare-and-swap loop.
 */
namespace DesktopClient.View
{
    using System;
    using System.Threading;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Data;
    using System.Windows.Media;
    using Controls;

    public class ColoredTabItem : TabItem
    {
        /// <summary>
        /// Defaults to Dock.Top, but the coerce callback replaces any set value with the parent
        /// control's Placement whenever such a parent is found.
        /// </summary>
        public static readonly DependencyProperty TabStrip2PlacementProperty = DependencyProperty.Register(
            "TabStrip2Placement", 
            typeof(Dock), 
            typeof(TabItem), 
            new FrameworkPropertyMetadata(
                Dock.Top, null, new CoerceValueCallback(ColoredTabItem.CoerceValueCallback)));

        public static readonly DependencyProperty InnerBackgroundProperty = DependencyProperty.Register(
            "InnerBackground", typeof(Brush), typeof(ColoredTabItem), new PropertyMetadata(Brushes.Transparent));

        public static readonly DependencyProperty HeaderColorProperty = DependencyProperty.Register(
            "HeaderColor", typeof(Brush), typeof(ColoredTabItem), new PropertyMetadata(Brushes.Transparent));

        public static readonly DependencyProperty HeaderFontWeightProperty = DependencyProperty.Register(
            "HeaderFontWeight", typeof(FontWeight), typeof(ColoredTabItem), new UIPropertyMetadata(FontWeights.Normal));

        /// <summary>
        /// The default brush lives in the shared metadata, so every tab without its own value uses
        /// the same black brush object.
        /// </summary>
        public static readonly DependencyProperty HeaderFontColorProperty = DependencyProperty.Register(
            "HeaderFontColor", typeof(Brush), typeof(ColoredTabItem), new UIPropertyMetadata(new SolidColorBrush(Colors.Black)));

        public static readonly DependencyProperty HighlightProperty = DependencyProperty.Register(
            "Highlight", typeof(bool), typeof(ColoredTabItem), new PropertyMetadata(false));

        /// <summary>
        /// Backing delegate for SelectionChanged, invoked from both OnSelected and OnUnselected.
        /// </summary>
        private EventHandler selectionChanged;

        /// <summary>
        /// Looks first for the MVVMTabControl that generated this item as its container, then for
        /// an MVVMTabControl templated parent. Only when neither exists is the requested value
        /// kept, so setting TabStrip2Placement on a tab inside an MVVMTabControl yields the
        /// parent's Placement instead.
        /// </summary>
        private static object CoerceValueCallback(DependencyObject d, object value)
        {
            var colTab = (ColoredTabItem)d;
            var tabControlParent = colTab.TabControlParent;
            if (tabControlParent != null)
            {
                return tabControlParent.Placement;
            }

            tabControlParent = colTab.TemplatedParent as MVVMTabControl;
            return tabControlParent != null ? tabControlParent.Placement : value;
        }

        private MVVMTabControl TabControlParent
        {
            get
            {
                return ItemsControl.ItemsControlFromItemContainer(this) as MVVMTabControl;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // Paths resolve against the DataContext. The two-way IsSelected binding pushes tab
            // selection back to the data object and lets the data object select the tab.
            SetBinding(HeaderColorProperty, new Binding("Brush"));
            SetBinding(HeaderFontColorProperty, new Binding("FontColor.Value") { Mode = BindingMode.TwoWay });
            SetBinding(IsSelectedProperty, new Binding("IsSelected") { Mode = BindingMode.TwoWay });
            SetBinding(VisibilityProperty, new Binding("Visibility") { Mode = BindingMode.OneWay });
            SetBinding(HighlightProperty, new Binding("Highlighted.Value") { Mode = BindingMode.OneWay });

            // Runs after the bindings are set so that HeaderColor already holds the bound Brush
            // when it is copied.
            Refresh();

            // The parent may only be reachable once the template is applied, so the placement is
            // coerced again here.
            this.CoerceValue(TabStrip2PlacementProperty);
        }

        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);

            // Moving the item under another parent can change which MVVMTabControl supplies the
            // placement.
            this.CoerceValue(TabStrip2PlacementProperty);
        }

        protected override void OnSelected(RoutedEventArgs e)
        {
            base.OnSelected(e);

            // The same event fires on selection and on deselection with empty args, so handlers
            // must read IsSelected to tell which happened.
            if (this.selectionChanged != null)
            {
                this.selectionChanged(this, EventArgs.Empty);
            }
        }

        protected override void OnUnselected(RoutedEventArgs e)
        {
            base.OnUnselected(e);
            if (this.selectionChanged != null)
            {
                this.selectionChanged(this, EventArgs.Empty);
            }
        }

        public event EventHandler SelectionChanged
        {
            add
            {
                EventHandler handler2;
                EventHandler selectionChanged = this.selectionChanged;
                // CompareExchange stores the combined delegate only if the field still holds the
                // value read. If another thread changed it, the returned newer value is used for
                // the next try. For example, with A stored, adding B swaps A for A+B; if C was
                // added meanwhile, the loop retries and stores A+C+B.
                do
                {
                    handler2 = selectionChanged;
                    EventHandler handler3 = (EventHandler)Delegate.Combine(handler2, value);
                    selectionChanged = Interlocked.CompareExchange<EventHandler>(ref this.selectionChanged, handler3, handler2);
                }
                while (selectionChanged != handler2);
            }
            remove
            {
                EventHandler handler2;
                EventHandler selectionChanged = this.selectionChanged;
                // Same retry loop as add, but built with Delegate.Remove. Removing a handler that
                // is not in the list leaves the list unchanged.
                do
                {
                    handler2 = selectionChanged;
                    EventHandler handler3 = (EventHandler)Delegate.Remove(handler2, value);
                    selectionChanged = Interlocked.CompareExchange<EventHandler>(ref this.selectionChanged, handler3, handler2);
                }
                while (selectionChanged != handler2);
            }
        }

        public Dock TabStrip2Placement
        {
            get { return (Dock)GetValue(TabStrip2PlacementProperty); }
            set { SetValue(TabStrip2PlacementProperty, value); }
        }

        /// <summary>
        /// Copies instead of binding, and is called only from OnApplyTemplate here, so
        /// InnerBackground reflects HeaderColor as it was at that moment.
        /// </summary>
        private void Refresh()
        {
            this.InnerBackground = this.HeaderColor;
        }

        public Brush InnerBackground
        {
            get { return (Brush)GetValue(InnerBackgroundProperty); }
            set { SetValue(InnerBackgroundProperty, value); }
        }

        public Brush HeaderColor
        {
            get { return (Brush)GetValue(HeaderColorProperty); }
            set { SetValue(HeaderColorProperty, value); }
        }

        public FontWeight HeaderFontWeight
        {
            get { return (FontWeight)GetValue(HeaderFontWeightProperty); }
            set { SetValue(HeaderFontWeightProperty, value); }
        }

        public Brush HeaderFontColor
        {
            get { return (Brush)GetValue(HeaderFontColorProperty); }
            set { SetValue(HeaderFontColorProperty, value); }
        }

        public bool Highlight 
        {
            get { return (bool)GetValue(HighlightProperty); }
            set { SetValue(HighlightProperty, value); }
        }
    }
}
