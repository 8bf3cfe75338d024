namespace DesktopClient.View
{
    /// <summary>
    /// Two-type form that fixes the converter parameter type to string.
    /// </summary>
    public abstract class GenericValueConverter<V,T> : GenericValueConverter<V,T,string>
    {
        public GenericValueConverter()
        {
        }
        public GenericValueConverter(string parameter) : base(parameter)
        {
        }
    }
}
