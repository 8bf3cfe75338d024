/*
 * A WPF tab control that wraps each item in a ColoredTabItem and sorts TabItemContainer items by
 * type: visitor-list and offline-visitor-list items are published through VisitorTab and
 * OfflineVisitorTab, and every non-chat item gets a zero-size, unfocusable container. Two template
 * parts, itemVisitorTab and itemOfflineVisitorTab, select their bound item when pressed. The
 * offline part's MaxWidth is animated between 40 and 300 by one shared storyboard according to its
 * selection, except when Placement is Left, where it is held at 300. Placement follows
 * TabStripPlacement through a self-binding, and each change re-coerces TabStrip2PlacementProperty
 * on the generated containers and both template parts.
 */
using DesktopClient.View;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media.Animation;
namespace DesktopClient.Controls
{
    public class MVVMTabControl : TabControl
    {
        public static readonly DependencyProperty OfflineVisitorTabProperty =  DependencyProperty.Register("OfflineVisitorTab", typeof(object), typeof(MVVMTabControl), new PropertyMetadata(null));
        public static readonly DependencyProperty VisitorTabProperty = DependencyProperty.Register("VisitorTab", typeof(object), typeof(MVVMTabControl), new PropertyMetadata(null));
        /// <summary>
        /// The changed callback is the only metadata given, so every Placement change, including
        /// those pushed by the binding in the constructor, runs PlacementUpdate.
        /// </summary>
        public static readonly DependencyProperty PlacementProperty = DependencyProperty.Register("Placement", typeof(Dock), typeof(MVVMTabControl), new PropertyMetadata(PlacementCallback));
        public static readonly DependencyProperty FilterCommandProperty = DependencyProperty.Register("FilterCommand", typeof(ICommand), typeof(MVVMTabControl), new PropertyMetadata(null));
        public static readonly DependencyProperty CodeCommandProperty = DependencyProperty.Register("CodeCommand", typeof(ICommand), typeof(MVVMTabControl), new PropertyMetadata(null));
        public static readonly DependencyProperty VisitorsItemTemplateProperty = DependencyProperty.Register("VisitorsItemTemplate", typeof(DataTemplate), typeof(MVVMTabControl), new PropertyMetadata(null));
        public static readonly DependencyProperty OfflineVisitorsItemTemplateProperty = DependencyProperty.Register("OfflineVisitorsItemTemplate", typeof(DataTemplate), typeof(MVVMTabControl), new PropertyMetadata(null));
        public static readonly DependencyProperty RefreshCommandProperty = DependencyProperty.Register("RefreshCommand", typeof(ICommand), typeof(MVVMTabControl), new PropertyMetadata(null));

        /// <summary>
        /// One storyboard is reused for both directions; UpdateOfflineVisitorTab stops and empties
        /// it before adding the next animation, so it holds at most one child.
        /// </summary>
        private Storyboard story;
        private DoubleAnimation aniCollapse;
        private DoubleAnimation aniExpand;
        private ColoredTabItem itemVisitors;
        private ColoredTabItem itemOfflineVisitors;

        public MVVMTabControl()
        {
            DefaultStyleKey = typeof(MVVMTabControl);
            // This binding can fire before the template is applied; the part fields are still null
            // then, and UpdateOfflineVisitorTab returns early.
            this.SetBinding(PlacementProperty, new Binding() { Source = this, Path = new PropertyPath("TabStripPlacement") });
            story = new Storyboard();
            // Collapse runs 300 to 40 and expand is its mirror, so aniCollapse.To (40) and
            // aniExpand.To (300) serve elsewhere as the collapsed and expanded widths.
            aniCollapse = new DoubleAnimation() { From = 300, To = 40,  Duration = TimeSpan.FromMilliseconds(300),  FillBehavior = FillBehavior.HoldEnd, EasingFunction = new CubicEase() };
            aniExpand = new DoubleAnimation() {From = aniCollapse.To, To = aniCollapse.From, Duration = TimeSpan.FromMilliseconds(300),  FillBehavior = FillBehavior.HoldEnd, EasingFunction = new CubicEase() };
            // Only the property path is set here; the target element is assigned in
            // OnApplyTemplate once the offline part exists.
            Storyboard.SetTargetProperty(aniCollapse, new PropertyPath("MaxWidth"));
            Storyboard.SetTargetProperty(aniExpand, new PropertyPath("MaxWidth"));
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // A missing part yields null, which the checks below handle; a part of another type
            // makes this cast throw.
            itemVisitors = (ColoredTabItem)GetTemplateChild("itemVisitorTab");

            itemOfflineVisitors = (ColoredTabItem)GetTemplateChild("itemOfflineVisitorTab");

            if (itemVisitors != null)
                itemVisitors.PreviewMouseLeftButtonDown += item_MouseLeftButtonDown;

            if (itemOfflineVisitors != null)
            {
                Storyboard.SetTarget(aniCollapse, itemOfflineVisitors);
                Storyboard.SetTarget(aniExpand, itemOfflineVisitors);

                itemOfflineVisitors.SelectionChanged += (_, __) => UpdateOfflineVisitorTab();
                itemOfflineVisitors.PreviewMouseLeftButtonDown += item_MouseLeftButtonDown;
                // The offline part starts collapsed at 40 before PlacementUpdate decides whether
                // to expand it.
                itemOfflineVisitors.MaxWidth = (double)aniCollapse.To;
            }
            // Called after the parts are found so they are coerced too and the offline width rule
            // is applied to the new template.
            PlacementUpdate();
        }
        private void UpdateOfflineVisitorTab()
        {
            if (itemOfflineVisitors == null)
                return;
            // With the strip docked Left, the animation is dropped and the width fixed at 300,
            // whatever the selection.
            if (Placement == Dock.Left)
            {
                story.Stop();
                story.Children.Clear();
                itemOfflineVisitors.MaxWidth = (double)aniExpand.To;
                return;
            }

            // Example: selecting the offline part animates MaxWidth from 40 to 300 over 300 ms
            // with a cubic ease, and HoldEnd keeps 300 afterwards; deselecting runs the reverse.
            if (itemOfflineVisitors.IsSelected)
            {
                story.Stop();
                story.Children.Clear();
                story.Children.Add(aniExpand);
                story.Begin();
            }
            else
            {
                story.Stop();
                story.Children.Clear();
                story.Children.Add(aniCollapse);
                story.Begin();
            }
        }
    

        /// <summary>
        /// Handled in the preview phase and mapped through DataContext, so the control's
        /// SelectedItem becomes the item the part is bound to rather than the part itself.
        /// </summary>
        void item_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.SelectedItem = ((ColoredTabItem)sender).DataContext;
        }
        

        public object OfflineVisitorTab
        {
            get { return GetValue(OfflineVisitorTabProperty); }
            set { SetValue(OfflineVisitorTabProperty, value); }
        }

        public object VisitorTab
        {
            get { return GetValue(VisitorTabProperty); }
            set { SetValue(VisitorTabProperty, value); }
        }
        static void PlacementCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            MVVMTabControl tab = (MVVMTabControl)d;
            tab.PlacementUpdate();
        }
        void PlacementUpdate()
        {
            // ContainerFromItem returns null for items whose containers have not been generated
            // yet; those are skipped.
            foreach (var item in Items)
            {
                var container = ItemContainerGenerator.ContainerFromItem(item);
                if (container != null)
                {
                    container.CoerceValue(ColoredTabItem.TabStrip2PlacementProperty);
                }
            }
            if (itemVisitors != null)
                itemVisitors.CoerceValue(ColoredTabItem.TabStrip2PlacementProperty);
            if (itemOfflineVisitors != null)
                itemOfflineVisitors.CoerceValue(ColoredTabItem.TabStrip2PlacementProperty);
            // Rerun last because the offline width rule depends on the new Placement.
            UpdateOfflineVisitorTab();
        }
        public Dock Placement
        {
            get { return (Dock)GetValue(PlacementProperty); }
            set { SetValue(PlacementProperty, value); }
        }

        public ICommand FilterCommand
        {
            get { return (ICommand)GetValue(FilterCommandProperty); }
            set { SetValue(FilterCommandProperty, value); }
        }

        public ICommand CodeCommand
        {
            get { return (ICommand)GetValue(CodeCommandProperty); }
            set { SetValue(CodeCommandProperty, value); }
        }

        /// <summary>
        /// Every generated container is a ColoredTabItem, which the casts in OnApplyTemplate and
        /// PrepareContainerForItemOverride rely on.
        /// </summary>
        protected override DependencyObject GetContainerForItemOverride()
        {
            return new ColoredTabItem();
        }

        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            // Each item must be a TabItemContainer; any other type makes this cast throw.
            var citem = (TabItemContainer)item;
            var tabItem = (ColoredTabItem)element;
            // If several items share a type, the last one prepared is the one stored.
            if (citem.Type==TabItemContainer.Types.VisitorList)
                VisitorTab = item;
            if (citem.Type == TabItemContainer.Types.OfflineVisitorList)
                OfflineVisitorTab = item;
            // Non-chat items are shrunk to nothing and removed from keyboard focus order in the
            // tab strip, leaving the template parts to present them.
            if (citem.Type!= TabItemContainer.Types.Chat)
            {
                tabItem.Width = 0;
                tabItem.Height = 0;
                tabItem.Margin = new Thickness();
                tabItem.IsTabStop = false;
                tabItem.TabIndex = -1;
            }
        }

        public DataTemplate VisitorsItemTemplate
        {
            get { return (DataTemplate)GetValue(VisitorsItemTemplateProperty); }
            set { SetValue(VisitorsItemTemplateProperty, value); }
        }

        public DataTemplate OfflineVisitorsItemTemplate
        {
            get { return (DataTemplate)GetValue(OfflineVisitorsItemTemplateProperty); }
            set { SetValue(OfflineVisitorsItemTemplateProperty, value); }
        }

        public ICommand RefreshCommand
        {
            get { return (ICommand)GetValue(RefreshCommandProperty); }
            set { SetValue(RefreshCommandProperty, value); }
        }
    }
}
