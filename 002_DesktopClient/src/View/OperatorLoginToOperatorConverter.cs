/*
 * Resolves a login string to its Operator through App.Operators.GetByLogin. A bound value that is
 * not a string reaches the lookup as null.
 */
using DesktopClient.Model;

namespace DesktopClient.View
{
    public class OperatorLoginToOperatorConverter : GenericValueConverter<string, Operator, string>
    {
        public OperatorLoginToOperatorConverter()
        {
        }

        public OperatorLoginToOperatorConverter(string parameter)
            : base(parameter)
        {
        }

        protected override Operator Convert(string value)
        {
            return App.Operators.GetByLogin(value);
        }
    }
}
