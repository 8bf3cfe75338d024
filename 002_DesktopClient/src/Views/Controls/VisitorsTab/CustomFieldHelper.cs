/*
 * Keeps one shared set of custom visitor columns, read from App.Settings at construction and
 * written back by SaveCustomColumns. Items is the working list, and DynamicItems is an observable
 * copy for bound views. A name cache keeps duplicate names out of both. The class also builds the
 * client-name choices from the built-in fields plus the custom columns, and stores the selected
 * choice in settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using System.Windows.Threading;
using System.Security.Cryptography;
using System.IO;
using DesktopClient.Model;

namespace DesktopClient.Views.Controls.VisitorsTab
{
	public class CustomFieldHelper
	{
		public static readonly CustomFieldHelper Instance = new CustomFieldHelper();

		readonly HashSet<string> _columnCache = new HashSet<string>();
		readonly MD5 _md5 = MD5.Create();
		List<ClientNameField> _clientNameFields = new List<ClientNameField>
		{
			ClientNameField.Default,
			ClientNameField.Number,
			ClientNameField.Country,
			ClientNameField.City,
			ClientNameField.Ip
		};

		protected CustomFieldHelper()
		{
			Items = GetCustomColumns();
			_columnCache.UnionWith(Items.Select(c => c.Name));
			DynamicItems = new ObservableCollection<CustomColumn>(Items);
		}

		public List<CustomColumn> Items { get; private set; }

		public ObservableCollection<CustomColumn> DynamicItems { get; private set; }

		public string GetNameHash(string value)
		{
			// Null or empty input yields the literal "null". Anything else yields "hash" followed
			// by the 32 uppercase hex digits of the MD5 digest of its UTF-8 bytes, 36 characters
			// in all.
			if (string.IsNullOrEmpty(value)) return "null";

			// Convert the input string to a byte array and compute the hash.
			Byte[] data = Encoding.UTF8.GetBytes(value);
			var hash = _md5.ComputeHash(data);

			// Create a new Stringbuilder to collect the bytes
			// and create a string.
			StringBuilder sBuilder = new StringBuilder();
			sBuilder.Append("hash");

			// Loop through each byte of the hashed data 
			// and format each one as a hexadecimal string.
			for (int i = 0; i < hash.Length; i++)
			{
				sBuilder.Append(hash[i].ToString("X2"));
			}

			// Return the hexadecimal string.
			return sBuilder.ToString();
		}

		public static List<CustomColumn> GetCustomColumns()
		{
			var value = App.Serialization.Deserialize<List<CustomColumn>>(App.Settings.CustomColumns) ?? new List<CustomColumn>();
			foreach (var column in value)
			{
				// A stored width of zero, or within 0.001 of it, is replaced by 100.
				if (Math.Abs(column.Width - 0) < 0.001)
				{
					column.Width = 100;
				}
			}

			return value;
		}

		public void AddNewCustomColumn(CustomColumn column)
		{
			// A column whose name is already known is ignored without any error.
			if (_columnCache.Contains(column.Name))
			{
				return;
			}

			try
			{
				_columnCache.Add(column.Name);
				Items.Add(column);
				// DynamicItems is updated later on the UI thread, so right after this call it can
				// still lack a column that Items already has.
				App.Miscalenious.DoOnUIThreadAsync(() => DynamicItems.Add(column));
			}
			catch (Exception e)
			{
				ExceptionManager.Error(e, "UIHelper", "Cannot add new custom column", "");
			}
		}

		public void SaveCustomColumns()
		{
			foreach (var column in Items)
			{
				// Clearing Value changes the live columns, not only the saved copy.
				column.Value = null;
			}

			// Only visible columns and the column used as the selected name field are kept; hidden
			// columns are dropped from settings.
			App.Settings.CustomColumns = App.Serialization.Serialize(Items.Where(c => c.Visible || c.Name == SelectedNameField.Field).ToList());
		}


		public ClientNameField CurrentClientName { get; set; }

		public List<ClientNameField> GetClientNameFields()
		{
			InitializeClientNameFields();
			return _clientNameFields;
		}

		public ClientNameField SelectedNameField
		{
			get 
			{ 
				// Read from settings on every access, falling back to Default, then mapped to the
				// built-in instance with the same name.
				var deserialized = App.Serialization.Deserialize<ClientNameField>(App.Settings.SelectedNameField, ClientNameField.Default);
				return ClientNameField.CheckForDefault(deserialized);
			}
			set { App.Settings.SelectedNameField = App.Serialization.Serialize(value); }
		}

		public void InitializeClientNameFields()
		{
			// Rebuilt on each call: the five built-in fields, then one entry per custom column
			// with its name as both Name and Field, then the selected field if its Field key is
			// not yet present.
			_clientNameFields = new List<ClientNameField>
			{
				ClientNameField.Default,
				ClientNameField.Number,
				ClientNameField.Country,
				ClientNameField.City,
				ClientNameField.Ip
			};

			foreach (var column in Items)
			{
				_clientNameFields.Add(ClientNameField.Create(column.Name, column.Name));
			}

			if (!_clientNameFields.Any(c => c.Field == SelectedNameField.Field))
			{
				_clientNameFields.Add(SelectedNameField);
			}
		}

		public void LoadClientName()
		{
			InitializeClientNameFields();
		}

	}
}
