/*
 * Picks the header template for tab items that hold a TabItemContainer, resolving it by resource
 * key from the element WPF passes in.
 */
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.View
{
    public class TabLayoutHeaderTemplateSelector : DataTemplateSelector
    {
        public override DataTemplate SelectTemplate(object item, DependencyObject obj)
        {
            if (item == null)
            {
                return null;
            }
            var tab = (TabItemContainer)item;
            // Every tab type, including unlisted ones, resolves the same "tabHeaderTemplate" key;
            // FindResource searches upward from obj and throws if the key is missing.
            switch (tab.Type)
            {
                case TabItemContainer.Types.VisitorList:
                    return (DataTemplate)((FrameworkElement)obj).FindResource("tabHeaderTemplate");

                case TabItemContainer.Types.Chat:
                    return (DataTemplate)((FrameworkElement)obj).FindResource("tabHeaderTemplate");

                default:
                    return (DataTemplate)((FrameworkElement)obj).FindResource("tabHeaderTemplate");
            }
        }
    }
}
