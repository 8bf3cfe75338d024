/*
 * Declares an empty class with no members.
 */
namespace DesktopClient.Model.Operators
{
    public class OperatorStanza
    {
    }
}
