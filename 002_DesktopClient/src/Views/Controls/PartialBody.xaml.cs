/*
 * Builds a document paragraph whose bindings read from the item given to Create, which is set as
 * its DataContext. ToString assumes that item is a Typing.
 */
using System.Windows.Documents;
using DesktopClient.Model;
using DesktopClient.Network;
using DesktopClient.XMPP;
using DesktopClient.Views;

namespace DesktopClient.Views.Controls
{
    public partial class PartialBody : Paragraph
    {
        private PartialBody()
        {
            InitializeComponent();

            if (App.Debug.DebugMode) Highlighter.TurnOnHighlight(this);

        }

        public static Block Create(object item)
        {
            return new PartialBody
            {
                DataContext = item
            };
        }

        public override string ToString()
        {
            // The cast throws InvalidCastException when the DataContext holds anything else.
            var speech = (Typing)DataContext;
            return string.Format("PartialBody [{0}]{1}:{2}", speech.TimeStamp.TimeOfDay, speech.GetType().Name, speech.Message);
        }
    }
}
