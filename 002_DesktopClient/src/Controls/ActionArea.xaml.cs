/*
 * Lists the places in a visitor action area, from the cobrowse icon through visit counts, network,
 * location, browser, URL and referrer copy targets to custom fields and operator.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

using DesktopClient.Model;



namespace DesktopClient.Controls
{
    public enum ActionAreaPlace {
        CobrowseIcon,
        Name,
        Visits,
        PageViews,
        LastUpdate,
        Time,
        Ip,
        Organization,
        Country,
        Os,
        Browser,
        CopyUrl,
        Url,
        CopyReferrer,
        Referrer,
        CustomField,
        Operator
    }
}
