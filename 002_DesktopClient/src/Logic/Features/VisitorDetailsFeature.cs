/*
 * Decides which visitor detail fields may be shown. While the visitor details feature is enabled,
 * every field is allowed. Otherwise the fields named in a fixed set are hidden and all other
 * fields stay visible. The class is exported as BaseFeature.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using DesktopClient.Model;
namespace DesktopClient.Logic.Features
{
    [Export(typeof (BaseFeature))]
    public class VisitorDetailsFeature : BaseFeature
    {
        /// <summary>
        /// Matched with the default case-sensitive comparer, so "viewedPages" matches only with a
        /// lowercase v.
        /// </summary>
        private readonly HashSet<string> _disabledFields = new HashSet<string>
                                                               {
                                                                   "CurrentOperator",
                                                                   "CurrentOperatorDisplayText",
                                                                   "City",
                                                                   "Organization",
                                                                   "TimeOnSite",
                                                                   "Referrer",
                                                                   "Relevance",
                                                                   "LastUpdate",
                                                                   "Keywords",
                                                                   "Trigger",
                                                                   "DisplayInviteState",
                                                                   "Ip",
                                                                   "OsWithIcon",
                                                                   "Browser",
                                                                   "CurrentPageTitle",
                                                                   "viewedPages",
                                                                   "Visits"
                                                               };

        public bool IsFieldEnabled(string fieldName)
        {
            // The enabled state is read through App.Features.VisitorDetails, not through this
            // object's own IsEnabled. For example, when that feature is off, "City" gives false
            // and "Name" gives true.
            if (App.Features.VisitorDetails.IsEnabled)
            {
                return true;
            }

            return !_disabledFields.Contains(fieldName);
        }

        /// <summary>
        /// The empty override means nothing runs when the enabled state changes; callers query
        /// IsFieldEnabled instead.
        /// </summary>
        protected override void IsEnabledChanged()
        {
        }
    }
}
