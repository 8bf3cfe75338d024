/*
 * Chooses the data template for each row of the visitor list. Header rows always get the header
 * template; when the visitor-details feature is off every visitor row uses the limited template;
 * otherwise App.Router.VisitorListMode decides. Templates are looked up in application resources
 * on first call and reused, and FindResource throws if a key is missing.
 */
using System.Windows;
using System.Windows.Controls;
using DesktopClient.Model;
using DesktopClient.View;

namespace DesktopClient.ViewModel.Visitors
{
    public class VisitorTemplateSelector : DataTemplateSelector
    {
        /// <summary>
        /// Static, so these three lookups are shared across all selector instances; the header
        /// template below is cached per instance.
        /// </summary>
        private static DataTemplate _visitor_detailed;
        private static DataTemplate _visitor_short;
        private static DataTemplate _visitor_limited;

        private DataTemplate _visitor_header;

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if(_visitor_detailed == null)
            {
                _visitor_detailed = (DataTemplate)Application.Current.FindResource("VisitorTemplate_Detailed");
            }

            if (_visitor_short == null)
            {
                _visitor_short = (DataTemplate)Application.Current.FindResource("VisitorTemplate_Short_New");
            }
            
            if (_visitor_limited == null)
            {
                _visitor_limited = (DataTemplate)Application.Current.FindResource("VisitorTemplate_Limited");
            }

            if (_visitor_header == null)
            {
                _visitor_header = (DataTemplate)Application.Current.FindResource("VisitorHeaderTemplate");
            }

            // Checked before the feature flag so headers keep their own template even in limited
            // mode.
            if (item is VisitorHeader)
            {
                return _visitor_header;
            }

            if (!App.Features.VisitorDetails.IsEnabled)
            {
                return _visitor_limited;
            }

            switch (App.Router.VisitorListMode)
            {
                case VisitorTemplates.Detailed:
                    return _visitor_detailed;
                case VisitorTemplates.Short:
                    return _visitor_short;
                case VisitorTemplates.Limited:
                    return _visitor_limited;
                default:
                    // Any other mode value yields null.
                    return null;
            }
        }
    }
}
