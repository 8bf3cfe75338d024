/*
 * Holds company and department data by database id. Each department exposes a lazily built,
 * filtered view over the application-wide operator list, showing only operators assigned to that
 * department.
 */
namespace DesktopClient.Model.Companies
{
    using System.Collections;
    using System.Collections.ObjectModel;
    using System.Windows.Data;

    public class Company
    {
        /// <summary>
        /// id из базы
        /// </summary>
        public int Id { get; set; }

        public string Name { get; set; }

        public ObservableCollection<Department> Departments { get; set; }
    }

    public class Department
    {
        /// <summary>
        /// Built on the first read of Operators and reused afterwards.
        /// </summary>
        private CollectionView _operators;

        /// <summary>
        /// Each item is cast to Operator, so an item of another type throws. Id is read when the
        /// filter runs, so an Id changed later takes effect only after the view refreshes.
        /// </summary>
        private bool DoFilter(object obj)
        {
            var op = (Operator)obj;

            return op.DepartmentIds.Contains(Id);
        }

        /// <summary>
        /// id из базы
        /// </summary>
        public int Id { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// id из базы
        /// </summary>
        public int CompanyId { get; set; }

        public CollectionView Operators
        {
            get
            {
                // The view wraps App.Operators.List itself, not a copy. Added or removed operators
                // appear in the view only if that list raises collection-change notifications.
                return _operators ?? (_operators = new ListCollectionView(App.Operators.List) { Filter = DoFilter });
            }
        }
    }
}
