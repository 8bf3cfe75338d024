/*
 * Custom fields feature exported as BaseFeature. Its empty IsEnabledChanged override means nothing
 * runs when its enabled state changes.
 */
using System.ComponentModel.Composition;
using DesktopClient.Model;

namespace DesktopClient.Logic.Features
{
    [Export(typeof (BaseFeature))]
    public class CustomFieldsFeature : BaseFeature
    {
        protected override void IsEnabledChanged()
        {
        }
    }
}
