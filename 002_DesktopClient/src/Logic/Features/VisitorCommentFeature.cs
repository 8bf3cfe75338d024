/*
 * Visitor comment feature with only BaseFeature behaviour, exported under the BaseFeature
 * contract.
 */
using System.ComponentModel.Composition;
namespace DesktopClient.Logic.Features
{
    [Export(typeof (BaseFeature))]
    public class VisitorCommentFeature : BaseFeature
    {
    }
}
