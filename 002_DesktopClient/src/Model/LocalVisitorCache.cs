using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Windows.Data;
using DesktopClient.Network;
using DesktopClient.View;

namespace DesktopClient.Model
{
    /// <summary>
    /// The offline visitors tab: visitors who left the site while this operator was signed in,
    /// kept in a local SQLite file (when Settings.SaveOfflineVisitorsLocally is on) so they are
    /// there after a restart too.
    /// </summary>
    public class LocalVisitorCache
    {
        public LocalVisitorCache()
        {
            List = new LocalVisitorList();
        }

        public LocalVisitorList List { get; private set; }

        public ListCollectionView View
        {
            get { return List.View; }
        }

        /// <summary>
        /// Reads the signed-in operator's cached visitors.
        /// </summary>
        public void Load()
        {
            List.Load();
        }

        /// <summary>
        /// Turning the cache off forgets the operator's cached visitors.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            if (enabled)
                List.Load();
            else
                List.Clear();
        }

        /// <summary>
        /// Shows only visitors whose data contains the text, in any case.
        /// </summary>
        public void SetFilter(string text)
        {
            List.SetFilter(text);
        }

        public void ClearFilter()
        {
            List.SetFilter(null);
        }
    }

    /// <summary>
    /// The cached visitors and the file behind them. View is what the tab shows: the visitors that
    /// pass the filter, in the visitor list's sort order. At most MaxCount visitors are kept.
    /// </summary>
    public class LocalVisitorList : INotifyPropertyChanged
    {
        private readonly ObservableCollection<Visitor> _items = new ObservableCollection<Visitor>();
        private readonly Dictionary<string, string> _searchTexts = new Dictionary<string, string>();
        private ListCollectionView _view;
        private string _connectionString;
        private string _filter;
        private int _maxCount = 100;

        /// <summary>
        /// Made on first use, on the UI thread that reads it.
        /// </summary>
        public ListCollectionView View
        {
            get { return _view ?? (_view = new ListCollectionView(_items) { Filter = o => Matches((Visitor)o), CustomSort = new VisitorSorter() }); }
        }

        public int MaxCount
        {
            get { return _maxCount; }
            set
            {
                _maxCount = value;
                Trim();
            }
        }

        /// <summary>
        /// Opens the cache file, making it on first use.
        /// </summary>
        public void Start()
        {
            try
            {
                Directory.CreateDirectory(VisitorHelper.DataFolder);
                _connectionString = new SQLiteConnectionStringBuilder { DataSource = Path.Combine(VisitorHelper.DataFolder, "OfflineVisitors.sqlite") }.ToString();
                _maxCount = App.Settings.MaxVisitorsInCache;
                Execute("CREATE TABLE IF NOT EXISTS visitors (operator TEXT NOT NULL, id TEXT NOT NULL, search TEXT, updated INTEGER, data BLOB, PRIMARY KEY (operator, id))", null);
            }
            catch (Exception e)
            {
                _connectionString = null;
                ExceptionManager.Error(e, "LocalVisitorCache", "Cannot open the offline visitors cache");
            }
        }

        internal void Load()
        {
            _items.Clear();
            _searchTexts.Clear();
            if (_connectionString == null || !App.Settings.SaveOfflineVisitorsLocally)
                return;

            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                using (var command = new SQLiteCommand("SELECT search, data FROM visitors WHERE operator = @operator ORDER BY updated DESC LIMIT @max", connection))
                {
                    connection.Open();
                    command.Parameters.AddWithValue("@operator", Operator);
                    command.Parameters.AddWithValue("@max", _maxCount);
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            var data = WebVisitor.Deserialize((byte[])reader["data"]);
                            if (data == null || App.Visitors.GetById(data.Id) != null)
                                continue;

                            var visitor = new Visitor { Id = data.Id, Jid = data.Jid, CreatedBy = "LocalVisitorCache" };
                            VisitorHelper.Update(visitor, data);
                            _searchTexts[visitor.Id] = (string)reader["search"];
                            _items.Add(visitor);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ExceptionManager.Error(e, "LocalVisitorCache", "Cannot read the offline visitors cache");
            }

            OnPropertyChanged("Count");
        }

        /// <summary>
        /// Keeps a visitor who went offline, with the last data the server sent about it.
        /// </summary>
        internal void Add(Visitor visitor, WebVisitor data)
        {
            if (_connectionString == null || !App.Settings.SaveOfflineVisitorsLocally)
                return;

            Take(visitor.Id);
            data.ChatState = VisitorState.Offline;
            data.LastUpdate = DateTime.Now;
            var search = data.SerializeToLowercaseString();
            Execute("INSERT OR REPLACE INTO visitors (operator, id, search, updated, data) VALUES (@operator, @id, @search, @updated, @data)", command =>
            {
                command.Parameters.AddWithValue("@id", visitor.Id);
                command.Parameters.AddWithValue("@search", search);
                command.Parameters.AddWithValue("@updated", data.LastUpdate.Ticks);
                command.Parameters.AddWithValue("@data", data.BinarySerialize());
            });

            _searchTexts[visitor.Id] = search;
            _items.Insert(0, visitor);
            Trim();
        }

        /// <summary>
        /// Drops the oldest visitors beyond MaxCount, from the tab and from the file.
        /// </summary>
        private void Trim()
        {
            while (_items.Count > _maxCount)
                _items.RemoveAt(_items.Count - 1);
            Execute("DELETE FROM visitors WHERE operator = @operator AND id NOT IN (SELECT id FROM visitors WHERE operator = @operator ORDER BY updated DESC LIMIT @max)", null);
            OnPropertyChanged("Count");
        }

        /// <summary>
        /// Takes a visitor out of the tab (it came back), or returns null when it is not there.
        /// Its row stays in the file until it leaves again.
        /// </summary>
        internal Visitor Take(string id)
        {
            var visitor = _items.FirstOrDefault(c => c.Id == id);
            if (visitor == null)
                return null;

            _items.Remove(visitor);
            _searchTexts.Remove(id);
            OnPropertyChanged("Count");
            return visitor;
        }

        internal void Clear()
        {
            Execute("DELETE FROM visitors WHERE operator = @operator", null);
            _items.Clear();
            _searchTexts.Clear();
            OnPropertyChanged("Count");
        }

        internal void SetFilter(string text)
        {
            _filter = string.IsNullOrEmpty(text) ? null : text.ToLowerInvariant();
            Refresh();
        }

        /// <summary>
        /// Filters and sorts the tab again.
        /// </summary>
        internal void Refresh()
        {
            View.Refresh();
            OnPropertyChanged("Count");
        }

        private bool Matches(Visitor visitor)
        {
            string search;
            return _filter == null || (_searchTexts.TryGetValue(visitor.Id, out search) && search.Contains(_filter));
        }

        private static string Operator
        {
            get { return (App.Connection.UserLogin ?? "").ToLowerInvariant(); }
        }

        private void Execute(string sql, Action<SQLiteCommand> addParameters)
        {
            if (_connectionString == null)
                return;

            try
            {
                using (var connection = new SQLiteConnection(_connectionString))
                using (var command = new SQLiteCommand(sql, connection))
                {
                    connection.Open();
                    command.Parameters.AddWithValue("@operator", Operator);
                    command.Parameters.AddWithValue("@max", _maxCount);
                    if (addParameters != null)
                        addParameters(command);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ExceptionManager.Error(e, "LocalVisitorCache", "Cannot update the offline visitors cache");
            }
        }

        private void OnPropertyChanged(string propertyName)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
