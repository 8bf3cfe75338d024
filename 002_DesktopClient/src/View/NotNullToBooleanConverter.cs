/*
 * Gives true when the bound value is anything but null. Because V is object, every non-null value
 * reaches Convert as it is.
 */
namespace DesktopClient.View
{
    public class NotNullToBooleanConverter : GenericValueConverter<object, bool, string>
    {
        public NotNullToBooleanConverter()
        {
        }

        public NotNullToBooleanConverter(string parameter) : base(parameter)
        {
        }

        protected override bool Convert(object value)
        {
            return value != null;
        }
    }
}
