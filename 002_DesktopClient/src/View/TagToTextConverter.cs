/*
 * Yields the response text of a quick-response container whose Type is exactly "response"; any
 * other type, or a null container, gives null.
 */
using DesktopClient.Logic;

namespace DesktopClient.View
{
    public class TagToTextConverter : GenericValueConverter<QuickResponseAggregateContainer, string, string>
    {
        public TagToTextConverter() 
        { }

        public TagToTextConverter(string parameter)
            : base(parameter)
        { }

        protected override string Convert(QuickResponseAggregateContainer value)
        {
            if (value == null)
                return null;

            if(value.Type == "response")
                return value.Response.Text;
           
            return null;           
        }
    }
}
