/*
 * Holds the "requires payment" text, looked up by key once when the type initializes.
 */
namespace DesktopClient.Logic
{
    public class FeatureConstants
    {
        public static readonly string RequiresPayment = GetString.Get("txt_feature_requirepayment");
    }
}
