/*
 * Turns a license EvaluationType into display text by looking up a text key with GetString.Get.
 * The constructor parameter is passed to the base and not read here.
 */
using System.Windows;
using DesktopClient.Logic;

namespace DesktopClient.View
{
    public class LicenseTypeNameConverter : GenericValueConverter<EvaluationType, string, string>
    {
        public LicenseTypeNameConverter()
        {
        }
        public LicenseTypeNameConverter(string parameter) : base(parameter)
        {
        }


        protected override string Convert(EvaluationType value)
        {
            switch (value)
            {
                case EvaluationType.Payed:
                    return GetString.Get("txt_license_payed");
                // Pro uses the same text key as Payed, so both show the same label.
                case EvaluationType.Pro:
                    return GetString.Get("txt_license_payed");
                case EvaluationType.Trial:
                    return GetString.Get("txt_license_trial");
                case EvaluationType.Limited:
                    return GetString.Get("txt_license_limited");
                case EvaluationType.Gift:
                    return GetString.Get("txt_license_gift");
                case EvaluationType.Undefined:
                    return GetString.Get("txt_license_undefined");
                // Any value without a case shows its enum name instead of localized text.
                default:
                    return value.ToString();
            }
        }
    }
}
