/*
 * Pairs one operator with one department as a plain settable holder.
 */
using DesktopClient.Model.Companies;

namespace DesktopClient.Model
{
    public class OperatorDepartment
    {
        public Operator Operator { get; set; }
        public Department Department { get; set; }
    }
}
