/*
 * Keeps the client's operator roster and the collections derived from it, shared through Instance.
 * Refresh fetches operators from App.Provider and merges them into List by login. It sets
 * CurrentOperator from the entry matching the connection's user login. It then rebuilds the
 * per-company department lists and per-department operator lists the UI binds to; each of these
 * collections is created once per key and refilled in place. Messages and operator commands travel
 * as text messages addressed to login@domain, with commands encoded into the message text and
 * decoded again by Execute.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using DesktopClient.Classes;
using DesktopClient.Model;
using System.Collections.ObjectModel;
using DesktopClient.Model.Companies;
using DesktopClient.Network;

using TextMessage = DesktopClient.Network.TextMessage;

namespace DesktopClient.Model
{
    public class OperatorHelper : INotifyPropertyChanged
    {
        /// <summary>
        /// Singleton; the constructor is protected, so other code goes through this instance.
        /// </summary>
        public static readonly OperatorHelper Instance = new OperatorHelper();

        private bool _isRedirectionActive;
        private Operator _currentOperator;

        private readonly ObservableCollection<Operator> _operators = new ObservableCollection<Operator>();
        /// <summary>
        /// Starts true, and Clear sets it back to true. Refresh sets it to false only once the
        /// provider has a current session.
        /// </summary>
        private bool _operatorsNotLoadedYet = true;
        /// <summary>
        /// Keyed by company id; key -1 holds the departments of every company together. Entries are
        /// never removed, so a collection handed out stays the same object across refreshes and
        /// Clear.
        /// </summary>
        private readonly Dictionary<int, ObservableCollectionExtended<Department>> _departmentsByCompany = new Dictionary<int, ObservableCollectionExtended<Department>>();
        /// <summary>
        /// Keyed by (companyId, departmentId). The key (-1, -1) holds every operator in List with
        /// no department attached.
        /// </summary>
        private readonly Dictionary<Tuple<int, int>, ObservableCollection<OperatorDepartment>> _operatorsByCompanyAndDepartment = new Dictionary<Tuple<int, int>, ObservableCollection<OperatorDepartment>>();

        protected OperatorHelper() { }

        public ObservableCollection<Operator> List { get { return _operators; } }
        public bool IsRedirectionActive
        {
            get { return _isRedirectionActive; }
            set
            {
                if (_isRedirectionActive == value)
                    return;
                _isRedirectionActive = value;
                OnPropertyChanged("IsRedirectionActive");
            }
        }

        public Operator CurrentOperator
        {
            get { return _currentOperator; }
            set
            {
                if (_currentOperator == value)
                    return;
                _currentOperator = value;
                OnPropertyChanged("CurrentOperator");
            }
        }

        public bool OperatorsNotLoadedYet
        {
            get { return _operatorsNotLoadedYet; }
            set
            {
                if (value == _operatorsNotLoadedYet)
                    return;
                _operatorsNotLoadedYet = value;
                OnPropertyChanged("OperatorsNotLoadedYet");
            }
        }

        /// <summary>
        /// GetByLogin never returns null: an unknown login yields DefaultOperator, whose OnDesktop
        /// starts false. With excludeJabberClients true, messages to unknown or non-desktop
        /// operators are therefore dropped silently. Only with excludeJabberClients false are they
        /// sent anyway.
        /// </summary>
        public void SendMessageToOperator(string operatorName, string text, string contentType = null, bool excludeJabberClients = true)
        {
            var chatOperator = App.Operators.GetByLogin(operatorName);
            if (chatOperator != null && !chatOperator.OnDesktop)
            {
                if (excludeJabberClients)
                    return;
            }

            // The recipient is built as login@domain from the connection's XMPP domain. The login
            // is used exactly as passed, without lower-casing.
            Network.TextMessage xmppTextMessage = new TextMessage
            {
                To = string.Format("{0}@{1}", operatorName, App.Connection.XMPPDomain),
                Message = text,
                TimeStamp = DateTime.Now
            };

            // A null or empty contentType leaves the message's ContentType at its default.
            if (!string.IsNullOrEmpty(contentType))
            {
                xmppTextMessage.ContentType = contentType;
            }

            App.Provider.Notify(xmppTextMessage);
        }

        #region Event raising
        /// <summary>
        /// Notifies about property changing
        /// </summary>
        /// <param name="propertyName">Name of changed property</param>
        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Occurs when some property is being changed
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        public void Refresh()
        {
            // The merge, regrouping and height update all run inside the callback, so List stays
            // unchanged until the provider answers.
            App.Provider.GetOperatorsAsync(delegate(List<Operator> operators)
                                               {
                                                   try
                                                   {
                                                       // Sorting by Name sets the order in which new
                                                       // operators are appended; operators already in List
                                                       // keep their positions.
                                                       foreach (var @operator in operators.OrderBy(c => c.Name))
                                                       {
                                                           // This match is exact and case-sensitive on Login,
                                                           // unlike the lookup in GetByLogin.
                                                           var op = List.FirstOrDefault(c => c.Login == @operator.Login);

                                                           // The incoming Login is compared with the
                                                           // lower-cased user login, and the connected user is
                                                           // never added to List. Instead, CurrentOperator is
                                                           // replaced by the freshly received object. Example:
                                                           // user login "Sup1" matches an operator whose Login
                                                           // is "sup1".
                                                           if (op == null && @operator.Login != App.Connection.UserLogin.ToLowerInvariant())
                                                           {
                                                               List.Add(@operator);
                                                           
                                                           }
                                                           else if (@operator.Login == App.Connection.UserLogin.ToLowerInvariant())
                                                           {
                                                               CurrentOperator = @operator;
                                                           }

                                                           if (op != null)
                                                           {
                                                               // An operator already in List keeps its object
                                                               // identity, so its bindings and dialog window stay
                                                               // attached while its public properties take the new
                                                               // values. Operators missing from the new result stay
                                                               // in List.
                                                               op.CopyFrom(@operator);
                                                           }
                                                       }
                                                   }
                                                   catch (Exception error)
                                                   {
                                                       // An exception stops the loop at the failing
                                                       // operator, but the regrouping and flag updates
                                                       // below still run.
                                                       Log.Error(error, "OperatorHelper", "Error while updating list of operators", "");
                                                   }
                                                   
                                                   // Update _operatorsByCompanyAndDepartment
                                                   UpdateOperatorGroupedList();

                                                   // Update values in backing fields which is used in bindings (magic)
                                                   IsRedirectionActive = List.Any();
                                                   // IsRedirectionActive, set just above, becomes true
                                                   // as soon as List holds any operator. The loaded
                                                   // flag stays true while the provider has no session.
                                                   OperatorsNotLoadedYet = App.Provider.CurrentSession == null;
                                                   UpdateOperatorsListHeight();
                                               });
        }

        private void UpdateOperatorsListHeight()
        {
            // Without a session or company list, the previous height is kept.
            if (App.Provider.CurrentSession == null || App.Provider.CurrentSession.Companies == null)
                return;

            // Both counts are capped at 8. The first is the largest number of departments with
            // operators in any one company, raised to at least 4 by the union with 4. The second
            // is the largest operator count of any department, with the union with 0 giving Max a
            // value even when there are no departments. Example: at most 2 such departments and a
            // largest department of 6 operators give max(4*50, 6*50+20) = 320. The result always
            // lies between 200 and 420.
            var countCompaniesWithOperators = Math.Min(8.0, (App.Provider.CurrentSession.Companies.Select(c => c.Departments.Count(d => d.Operators.Count > 0)).Union(new[] {4}).Max()));
            var countNotEmptyDepartmentsMaxInOneCompany = Math.Min(8, App.Provider.CurrentSession.Companies.SelectMany(c => c.Departments).Select(c => c.Operators.Count).Union(new[] { 0 }).Max());

            App.UI.OperatorListHeight = Math.Max(countCompaniesWithOperators * 50, countNotEmptyDepartmentsMaxInOneCompany * 50 + 20);
        }

        /// <summary>
        /// Returns list of operators that works in departmnet with id companyId and departmentId.
        /// May return null if there's no company and department in provided data
        /// </summary>
        public ObservableCollection<OperatorDepartment> this[int companyId, int departmentId]
        {
            get
            {
                ObservableCollection<OperatorDepartment> result; 
                // A missing key gets an empty collection, which is stored, so this never returns
                // null. UpdateOperatorGroupedList later refills that same instance.
                if (!_operatorsByCompanyAndDepartment.TryGetValue(new Tuple<int, int>(companyId, departmentId), out result))
                {
                    result = new ObservableCollection<OperatorDepartment>();
                    _operatorsByCompanyAndDepartment[new Tuple<int, int>(companyId, departmentId)] = result;
                }
                
                return result;
            }
        }
        
        public ObservableCollectionExtended<Department> GetLiveDepartments(int companyId)
        {
            // Follows the same create-on-miss rule as the indexer: a collection handed out for a
            // company id is later refilled in place, not replaced.
            if (!_departmentsByCompany.ContainsKey(companyId))
                _departmentsByCompany[companyId] = new ObservableCollectionExtended<Department>();

            var result = _departmentsByCompany[companyId];

            return result;
        }

        public void UpdateOperatorGroupedList()
        {
            if (App.Provider.CurrentSession != null && App.Provider.CurrentSession.Companies != null)
            {
                // Every call rebuilds each company's department list from scratch, so it mirrors
                // the session's current departments in name order.
                foreach (var company in App.Provider.CurrentSession.Companies.OrderBy(c => c.Name))
                {
                    var liveDepartmentsList = GetLiveDepartments(company.Id);
                    liveDepartmentsList.Freeze();
                    liveDepartmentsList.Clear();

                    foreach (var department in company.Departments.OrderBy(c => c.Name))
                    {
                        liveDepartmentsList.Add(department);

                        var key = new Tuple<int, int>(company.Id, department.Id);
                        ObservableCollection<OperatorDepartment> itemsSource;
                        // An existing collection is reused so that views bound through the indexer
                        // see the new contents. The assignment after the loop only adds a newly
                        // created collection to the dictionary.
                        if (!_operatorsByCompanyAndDepartment.TryGetValue(key, out itemsSource))
                        {
                            itemsSource = new ObservableCollection<OperatorDepartment>();
                        }

                        itemsSource.Clear();
                        // Membership depends only on department.Id appearing in the operator's
                        // DepartmentIds; the company id is not checked. The current operator is
                        // not in List and so never appears here.
                        foreach (var id in List.Where(@operator => @operator.DepartmentIds.Contains(department.Id)))
                        {
                            itemsSource.Add(new OperatorDepartment {Operator = id, Department = department});
                        }
                        _operatorsByCompanyAndDepartment[key] = itemsSource;
                    }
                    liveDepartmentsList.Unfreeze(System.Collections.Specialized.NotifyCollectionChangedAction.Reset);
                }

                // Update department without company
                {
                    // Id -1 collects the departments of every company. It is updated through
                    // ListExtensions.Sync rather than by clearing and refilling.
                    var departmentsWithoutCompany = GetLiveDepartments(-1);
                    var departmentFromEveryCompany = App.Provider.CurrentSession.Companies.SelectMany(x => x.Departments);
                    ListExtensions.Sync(departmentsWithoutCompany, departmentFromEveryCompany);
                }
            }

            // Update operators without company and department
            {
                // This runs even without a session, so the ungrouped list of all operators is
                // always rebuilt. Its entries have no Department.
                var operatorsWithoutCompany = this[-1, -1];
                operatorsWithoutCompany.Clear();
                foreach (var @operator in List)
                {
                    operatorsWithoutCompany.Add(new OperatorDepartment { Operator = @operator });
                }       
            }
        }

        /// <summary>
        /// The lookup is case-insensitive and checks CurrentOperator first, because the connected
        /// user is kept outside List. A null or unmatched login returns DefaultOperator, never
        /// null.
        /// </summary>
        public Operator GetByLogin(string operatorLogin)
        {
            if (operatorLogin == null)
                return Operator.DefaultOperator;

            if (CurrentOperator != null && CurrentOperator.Login.ToLowerInvariant() == operatorLogin.ToLowerInvariant())
                return CurrentOperator;

            return List.FirstOrDefault(c => c.Login.ToLowerInvariant() == operatorLogin.ToLowerInvariant()) ?? Operator.DefaultOperator;
        }

        public string GetNameByLogin(string operatorLogin)
        {
            var chatOperator = GetByLogin(operatorLogin);
            // The result is compared by reference with DefaultOperator, and an unknown login comes
            // back as the login itself. Example: "sup9" with no match returns "sup9".
            return chatOperator != Operator.DefaultOperator ? chatOperator.Name : operatorLogin;
        }

        public void Clear()
        {
            // Only the roster and the operator groups are cleared; CurrentOperator and the
            // per-company department lists are kept. Collections returned earlier by the indexer
            // are dropped from the dictionary, so later indexer calls create new ones.
            App.Miscalenious.DoOnUIThread(
                () =>
                   {
                       _operators.Clear(); 
                       _operatorsByCompanyAndDepartment.Clear();
                       OperatorsNotLoadedYet = true;
                   });
        }

        public bool IsCommand(BaseNotification notification)
        {
            // Only notifications carrying a user message can be commands.
            // OperatorCommand.IsCommand decides on the text itself.
            var message = notification as IUserMessage;
            if (message == null)
                return false;
            
            return OperatorCommand.IsCommand(message.Message);
        }

        public void Execute(BaseNotification notification)
        {
            if (notification == null)
                return;
            
            try
            {
                var message = notification as IUserMessage;
                if (message == null)
                    return;

                // Errors from decoding and from execution are both caught below and reported
                // through ExceptionManager, so they never reach the caller.
                OperatorCommand command = OperatorCommand.Decode(message.Message);
                command.Execute();
            }
            catch (Exception e)
            {
                ExceptionManager.Error(e.ToString(), "Error while executing operator command {0}", notification.ToString());
            }
        }

        public void SendCommandToOperator(Operator @operator, OperatorCommand command, bool excludeJabberClients = true)
        {
            // A command is sent as an ordinary text message whose body is the encoded command,
            // with no content type.
            SendMessageToOperator(@operator.Login, command.Encode(), null, excludeJabberClients);
        }

        public void SendCommandToOnlineOperators(OperatorCommand command, bool excludeJabberClients = true)
        {
            // Offline operators are skipped. With excludeJabberClients true, only operators marked
            // OnDesktop are sent to; SendMessageToOperator then applies the same filter again.
            foreach (var @operator in List.Where(@operator => @operator.Status != OnlineState.Offline))
            {
                if (@operator.OnDesktop || !excludeJabberClients)
                    SendCommandToOperator(@operator, command, excludeJabberClients);
            }
        }
    }
}
