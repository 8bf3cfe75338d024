/*
 * Three converters decide whether license-related elements show, using the bound EvaluationType
 * and the global App.WhiteLabel settings. Each one checks WhiteMode first and collapses when it is
 * set, so white-label mode hides every one of these elements whatever the license type. After
 * that, each converter applies its own rule.
 */
using System.Windows;
using DesktopClient.Logic;
using DesktopClient.Model;

namespace DesktopClient.View
{
    public class LicenseButtonVisibilityConverter : GenericValueConverter<EvaluationType, Visibility, string>
    {
        protected override Visibility Convert(EvaluationType type)
        {
            if (App.WhiteLabel.WhiteMode)
            {
                return Visibility.Collapsed;
            }
            // In RedConnect mode the license button shows for every license type, before the type
            // is even looked at.
            if (App.WhiteLabel.Mode == Modes.RedConnect)
            {
                return Visibility.Visible;
            }
            // Otherwise only Payed, Gift and Pro show the button; Trial, Limited, Undefined and
            // any other value collapse it.
            switch (type)
            {
                case EvaluationType.Payed:
                case EvaluationType.Gift:
                case EvaluationType.Pro:
                    return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }
    }

    public class LicenseProVisibilityConverter : GenericValueConverter<EvaluationType, Visibility, string>
    {
        protected override Visibility Convert(EvaluationType type)
        {
            if (App.WhiteLabel.WhiteMode)
            {
                return Visibility.Collapsed;
            }
            if (type == EvaluationType.Pro)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }
    }

    public class LimitedButtonVisibilityConverter : GenericValueConverter<EvaluationType, Visibility, string>
    {
        protected override Visibility Convert(EvaluationType type)
        {
            if (App.WhiteLabel.WhiteMode)
            {
                return Visibility.Collapsed;
            }
            // RedConnect mode hides the limited button even when the license is Limited.
            if (App.WhiteLabel.Mode == Modes.RedConnect)
            {
                return Visibility.Collapsed;
            }
            if (type == EvaluationType.Limited)
            {
                return Visibility.Visible;
            }

            return Visibility.Collapsed;
        }
    }
}
