/*
 * Invitation feature with only BaseFeature behaviour, exported under the BaseFeature contract.
 */
using System.ComponentModel.Composition;
using DesktopClient.Model;

namespace DesktopClient.Logic.Features
{
    [Export(typeof (BaseFeature))]
    public class InvitationFeature : BaseFeature
    {
    }
}
