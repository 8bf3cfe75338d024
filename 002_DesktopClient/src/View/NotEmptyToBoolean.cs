/*
 * Gives true for a non-empty string; null, an empty string, or a bound value that is not a string
 * gives false.
 */
namespace DesktopClient.View
{
    public class NotEmptyToBoolean : GenericValueConverter<string, bool, string>
    {
        public NotEmptyToBoolean()
        {
        }
        public NotEmptyToBoolean(string parameter) : base(parameter)
        {
        }

        protected override bool Convert(string value)
        {
            return !string.IsNullOrEmpty(value);
        }
    }
}
