/*
 * Describes one choice of text that names a client: a display Name and a Field key, both
 * serialized as data members. The five built-in choices take their names from localized strings.
 */
using System.Runtime.Serialization;

namespace DesktopClient.Views.Controls.VisitorsTab
{
	[DataContract]
	public class ClientNameField
	{
		public static readonly ClientNameField Default = Create(GetString.Get("txt_wnd_defaultClientName"), "__default__");
		public static readonly ClientNameField Number = Create(GetString.Get("txt_cf_number"), "__number__");
		public static readonly ClientNameField Ip = Create(GetString.Get("txt_cf_ip"), "__ip__");
		public static readonly ClientNameField Country = Create(GetString.Get("txt_cf_country"), "__country__");
		public static readonly ClientNameField City = Create(GetString.Get("txt_cf_city"), "__city__");

		/// <summary>
		/// Matches by Name, not Field. When a built-in choice has the same display text, the shared
		/// static instance is returned, so a deserialized copy becomes that object; otherwise the
		/// argument comes back unchanged.
		/// </summary>
		public static ClientNameField CheckForDefault(ClientNameField field) 
		{
			ClientNameField[] defaultFields = new ClientNameField[] { Default, Number, Ip, Country, City };
			foreach (var defaultField in defaultFields)
			{
				if (defaultField.Name == field.Name)
				{
					return defaultField;
				}
			}

			return field;
		}

		private ClientNameField(string name, string field)
		{
			Name = name;
			Field = field;
		}

		public static ClientNameField Create(string name, string field)
		{
			return new ClientNameField(name, field);
		}

		[DataMember]
		public string Name { get; set; }
		[DataMember]
		public string Field { get; set; }

		public override string ToString()
		{
			return Name;
		}
	}

}
