using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.View
{
    /// <summary>
    /// List of visitors. FilterText is the quick filter typed above the list, and
    /// IsTemplateDetailed chooses the detailed or the short visitor template.
    /// </summary>
    public class VisitorListBox : ListBox
    {
        public static readonly DependencyProperty FilterTextProperty =
            DependencyProperty.Register("FilterText", typeof(string), typeof(VisitorListBox), new PropertyMetadata(null));

        public static readonly DependencyProperty IsTemplateDetailedProperty =
            DependencyProperty.Register("IsTemplateDetailed", typeof(bool), typeof(VisitorListBox), new PropertyMetadata(true));

        public string FilterText
        {
            get { return (string)GetValue(FilterTextProperty); }
            set { SetValue(FilterTextProperty, value); }
        }

        public bool IsTemplateDetailed
        {
            get { return (bool)GetValue(IsTemplateDetailedProperty); }
            set { SetValue(IsTemplateDetailedProperty, value); }
        }

        protected override DependencyObject GetContainerForItemOverride()
        {
            // Each visitor is wrapped in a VisitorListBoxItem container.
            return new VisitorListBoxItem();
        }

        protected override bool IsItemItsOwnContainerOverride(object item)
        {
            // Items that already are VisitorListBoxItems are shown as they are, without a wrapper.
            return item is VisitorListBoxItem;
        }
    }
}
