using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using Coversant.SoapBox.Base;
using DesktopClient.Logic;
using DesktopClient.Network;
using DesktopClient.Views.Controls.ChatTab;

namespace DesktopClient.Model
{
    /// <summary>
    /// The visitors this client knows: those of the live list, those with an open chat and those
    /// made up for a known id. Also the visitor list columns and sort column, the visitor tags,
    /// the selected visitor and the cache of offline visitors.
    /// </summary>
    public class VisitorHelper
    {
        /// <summary>
        /// Columns drawn by the visitor list rows; the details ones can be hidden in settings.
        /// </summary>
        private static readonly string[] DetailsColumns = { "Visits", "viewedPages", "LastUpdate", "TimeOnSite", "Ip", "CurrentOperatorDisplayText", "Organization", "City", "OsWithIcon", "Browser" };
        private static readonly string[] SingleColumns = { "CurrentUrl", "Keywords" };

        /// <summary>
        /// Folder of the files kept for this user: the visitor list columns and the offline cache.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TalneDor");

        private readonly Dictionary<string, Visitor> _visitors = new Dictionary<string, Visitor>();
        private Visitor _current;
        private Dictionary<string, VisitorColumn> _columns;
        private VisitorSortColumns? _sortColumn;

        public VisitorHelper()
        {
            VisitorTags = new ObservableCollection<VisitorTag>();
            VisitorTagsCache = new Dictionary<string, VisitorTag>();
            LocalCache = new LocalVisitorCache();
        }

        public event EventHandler CurrentVisitorChanged;

        /// <summary>
        /// The visitor of the selected chat tab, or null.
        /// </summary>
        public Visitor Current
        {
            get { return _current; }
            set
            {
                if (value == _current)
                    return;
                _current = value;
                var handler = CurrentVisitorChanged;
                if (handler != null)
                    handler(this, EventArgs.Empty);
            }
        }

        public ChatViewControl CurrentControl { get; set; }

        /// <summary>
        /// False from login until the first visitor list has been applied.
        /// </summary>
        public bool ReceivedVisitorList { get; set; }

        public ObservableCollection<VisitorTag> VisitorTags { get; private set; }

        public Dictionary<string, VisitorTag> VisitorTagsCache { get; private set; }

        public LocalVisitorCache LocalCache { get; private set; }

        public IEnumerable<Visitor> List
        {
            get
            {
                lock (_visitors)
                    return _visitors.Values.ToList();
            }
        }

        public Dictionary<string, VisitorColumn> Columns
        {
            get { return _columns ?? (_columns = LoadColumns()); }
        }

        public VisitorSortColumns SortColumn
        {
            get
            {
                if (_sortColumn == null)
                {
                    VisitorSortColumns column;
                    _sortColumn = Enum.TryParse(App.Settings.SortColumn, out column) ? column : VisitorSortColumns.TimeOnSite;
                }
                return _sortColumn.Value;
            }
            set { _sortColumn = value; }
        }

        /// <summary>
        /// Null when no visitor with this id is known. Ids are full JIDs, compared without case.
        /// </summary>
        public Visitor GetById(string id)
        {
            if (string.IsNullOrEmpty(id))
                return null;

            Visitor visitor;
            lock (_visitors)
                return _visitors.TryGetValue(id.ToLowerInvariant(), out visitor) ? visitor : null;
        }

        /// <summary>
        /// Finds the visitor or makes one that knows only its id. True when it was made.
        /// </summary>
        public bool GetByIdOrCreate(string id, out Visitor visitor)
        {
            id = id.ToLowerInvariant();
            lock (_visitors)
            {
                if (_visitors.TryGetValue(id, out visitor))
                    return false;

                visitor = new Visitor { Id = id, Jid = new JabberID(id), CreatedBy = "GetByIdOrCreate" };
                _visitors[id] = visitor;
                return true;
            }
        }

        /// <summary>
        /// Makes a visitor object known, e.g. an offline one whose chat is opened. A known visitor
        /// with the same id wins.
        /// </summary>
        public Visitor Register(Visitor visitor)
        {
            lock (_visitors)
            {
                Visitor known;
                if (_visitors.TryGetValue(visitor.Id, out known))
                    return known;
                _visitors[visitor.Id] = visitor;
                return visitor;
            }
        }

        public void Remove(Visitor visitor)
        {
            lock (_visitors)
            {
                Visitor known;
                if (_visitors.TryGetValue(visitor.Id, out known) && known == visitor)
                    _visitors.Remove(visitor.Id);
            }
        }

        public void Clear()
        {
            lock (_visitors)
                _visitors.Clear();
            Current = null;
            CurrentControl = null;
            ReceivedVisitorList = false;
        }

        public void SaveColumns()
        {
            try
            {
                Directory.CreateDirectory(DataFolder);
                App.Serialization.SerializeToFile(ColumnsFile, Columns, true);
            }
            catch (Exception e)
            {
                ExceptionManager.Error(e, "VisitorHelper", "Cannot save visitor list columns");
            }
        }

        /// <summary>
        /// Lays the visitor list rows out again after columns were shown, hidden or resized.
        /// </summary>
        public void RecalculateWidth()
        {
            App.UI.InvokeUpdateLayout();
        }

        /// <summary>
        /// Copies what the server says about a visitor onto it. Values this client changed a
        /// moment ago (blocked with BlockProperty) are kept until the block runs out.
        /// </summary>
        public static void Update(Visitor visitor, WebVisitor data)
        {
            if (visitor.Jid == null)
                visitor.Jid = data.Jid ?? new JabberID(data.Id);

            visitor.LastUpdate = data.LastUpdate;
            visitor.Name = data.Name;
            if (!visitor.IsBlocked("CurrentOperator"))
                visitor.CurrentOperator = data.CurrentOperator;
            visitor.OperatorDisplayName = data.OperatorDisplayName;
            if (!visitor.IsBlocked("ChatState"))
                visitor.ChatState = data.ChatState;
            if (!visitor.IsBlocked("InviteState"))
                visitor.InviteState = data.InviteState;
            if (!visitor.IsBlocked("CustomName"))
                visitor.CustomName = data.CustomName;
            visitor.Ip = data.Ip;
            visitor.Os = data.Os;
            visitor.BrowserName = data.BrowserName;
            visitor.BrowserType = data.BrowserType;
            visitor.BrowserVersion = data.BrowserVersion;
            visitor.CurrentUrl = data.CurrentUrl;
            visitor.CurrentPageTitle = data.CurrentPageTitle;
            visitor.Referrer = data.Referrer;
            visitor.CountryCode = data.CountryCode;
            visitor.City_en = data.City_en;
            visitor.City_ru = data.City_ru;
            visitor.Country_en = data.Country_en;
            visitor.Country_ru = data.Country_ru;
            visitor.Organization = data.Organization;
            visitor.viewedPages = data.viewedPages;
            visitor.Visits = data.Visits;
            visitor.TimeOnSiteDefault = data.TimeOnSite;
            visitor.Trigger = data.Trigger;
            visitor.CompanyId = data.CompanyId;

            if (data.CustomFields != null)
                foreach (var column in data.CustomFields)
                    visitor.SetCustomField(column);
        }

        private static string ColumnsFile
        {
            get { return Path.Combine(DataFolder, "VisitorColumns.json"); }
        }

        private static Dictionary<string, VisitorColumn> LoadColumns()
        {
            var columns = App.Serialization.DeserializeFromFile<Dictionary<string, VisitorColumn>>(ColumnsFile, true) ?? new Dictionary<string, VisitorColumn>();
            foreach (var key in DetailsColumns.Concat(SingleColumns).Where(key => !columns.ContainsKey(key)))
            {
                var column = new VisitorColumn { GroupName = SingleColumns.Contains(key) ? VisitorColumnGroups.Single : VisitorColumnGroups.VisitorDetails };
                PropertyDescriptionAttribute description;
                Visitor.Properties.TryGetValue(key, out description);
                column.Visibility = description != null && description.Hidden ? Visibility.Collapsed : Visibility.Visible;
                if (description != null && description.ColumnWidth > 0)
                    column.Width = description.ColumnWidth;
                columns[key] = column;
            }
            return columns;
        }
    }
}
