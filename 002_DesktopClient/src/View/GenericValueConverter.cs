using System;
using System.ComponentModel;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Markup;

namespace DesktopClient.View
{
    /// <summary>
    /// Typed base of the value converters: V is the bound value, T the result and P the parameter.
    /// The parameter comes from the constructor, so a converter can be written inline as
    /// {view:IntShiftConverter 1}, or from the binding's ConverterParameter, which wins for that
    /// call.
    /// </summary>
    public abstract class GenericValueConverter<V, T, P> : MarkupExtension, IValueConverter
    {
        public GenericValueConverter()
        {
        }
        public GenericValueConverter(P parameter)
        {
            Parameter = parameter;
        }

        protected P Parameter { get; private set; }

        protected abstract T Convert(V value);

        protected virtual V ConvertBack(T value)
        {
            throw new NotSupportedException();
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var ownParameter = Parameter;
            if (parameter != null)
                Parameter = ToParameter(parameter);
            try
            {
                // A value of another type (null, UnsetValue) converts as the type's default.
                return Convert(value is V ? (V)value : default(V));
            }
            finally
            {
                Parameter = ownParameter;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return ConvertBack(value is T ? (T)value : default(T));
        }

        /// <summary>
        /// Markup gives parameters as text, so they are converted to P (e.g. "1" to an int).
        /// </summary>
        private static P ToParameter(object parameter)
        {
            if (parameter is P)
                return (P)parameter;
            return (P)TypeDescriptor.GetConverter(typeof(P)).ConvertFromInvariantString(parameter.ToString());
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }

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
