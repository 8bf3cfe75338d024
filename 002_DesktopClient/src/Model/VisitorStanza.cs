/*
 * Empty model class with only a parameterless constructor and no state.
 */
namespace DesktopClient.Model
{
    public class VisitorStanza
    {
        public VisitorStanza()
        { 
            
        }
    }
}
