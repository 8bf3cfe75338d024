/*
 * Notification carrying a visitor's new department id and the NewOpratorLogin.
 */
namespace DesktopClient.Network
{
    public class VisitorChangedDepartment : BaseNotification
    {
        public int NewDepartmentId { get; set; }

        public string NewOpratorLogin { get; set; }
    }
}
