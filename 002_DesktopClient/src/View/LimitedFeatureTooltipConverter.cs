/*
 * Picks tooltip text from a bool: true looks up the text key given as Parameter, and false looks
 * up the key for the payment-required message.
 */
namespace DesktopClient.View
{
    public class LimitedFeatureTooltipConverter : GenericValueConverter<bool, string, string>
    {
        public LimitedFeatureTooltipConverter()
        {
        }
        public LimitedFeatureTooltipConverter(string parameter) : base(parameter)
        {}

        protected override string Convert(bool value)
        {
            return value ? GetString.Get(Parameter) : GetString.Get("txt_feature_requirepayment");
        }
    }
}
