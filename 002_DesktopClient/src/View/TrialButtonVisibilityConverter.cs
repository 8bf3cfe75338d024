/*
 * Shows the trial button only for a Trial license, and hides it in white-label mode or RedConnect
 * mode whatever the type. These mode checks run before the type check, so either mode overrides
 * the license type.
 */
using System.Windows;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.View
{
    public class TrialButtonVisibilityConverter : GenericValueConverter<EvaluationType, Visibility, string>
    {
        protected override Visibility Convert(EvaluationType type)
        {
            if (App.WhiteLabel.WhiteMode)
            {
                return Visibility.Collapsed;
            }
            if (App.WhiteLabel.Mode == Modes.RedConnect)
            {
                return Visibility.Collapsed;
            }
            if (type == EvaluationType.Trial)
            {
                return Visibility.Visible;                
            }
            return Visibility.Collapsed;
        }
    }
}
