/*
 * Maps each TabItemContainer's Type to one of three DataTemplate properties, so the tab content
 * shown depends on whether the tab is a visitor list, an offline visitor list or a chat.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DesktopClient.View
{
    public class TabLayoutItemTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Unassigned properties stay null, and returning null leaves the item without a selected
        /// template.
        /// </summary>
        public DataTemplate VisitorListTemplate { get; set; }
        public DataTemplate VisitorChatTemplate { get; set; }
        public DataTemplate OfflineVisitorListTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject obj)
        {
            if (item == null)
            {
                return null;
            }
            // This cast sits outside the try, so an item that is not a TabItemContainer throws
            // instead of yielding null.
            var tab = (TabItemContainer)item;
            try
            {
                switch (tab.Type)
                {
                    case TabItemContainer.Types.VisitorList:
                        return VisitorListTemplate;

                    case TabItemContainer.Types.OfflineVisitorList:
                        return OfflineVisitorListTemplate;

                    case TabItemContainer.Types.Chat:
                        return VisitorChatTemplate;

                    default:
                        return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
