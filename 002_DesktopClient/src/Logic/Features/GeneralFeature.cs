/*
 * Exported through MEF as a BaseFeature, adding nothing to the base class.
 */
using System.ComponentModel.Composition;

namespace DesktopClient.Logic.Features
{
    [Export(typeof(BaseFeature))]
    public class GeneralFeature : BaseFeature
    {
    }
}
