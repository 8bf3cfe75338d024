/*
 * Picks the sender name shown for a notification: the white-label title for Information, otherwise
 * an operator name or a client label, depending on whether From contains "@visitor".
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using DesktopClient.Network;

namespace DesktopClient.ViewModel.Converters
{
    public class JidToUserNameConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            // Any non-null value that is not a BaseNotification throws InvalidCastException here.
            var jid = (BaseNotification)value;
            if (jid is Information) return Model.App.WhiteLabel.Title;

            var from = jid.From;
            if (from == null) return "Клиент";
            if (!from.Contains("@visitor"))
            {
                // Определяем имя оператора
                if (!string.IsNullOrEmpty(jid.OperatorName)) return jid.OperatorName;

                // getting operator-name by login from ID
                var login = from.IndexOf('@') >= 0 ? from.Substring(0, from.IndexOf('@')) : from;
                // A login is the part of From before the first '@', for example "op1" from
                // "op1@host". If no operator name is found, the bare login is shown.
                var name = Model.App.Operators.GetNameByLogin(login);
                if (!string.IsNullOrEmpty(name)) return name;

                return login;
            }

            // Если определение клиента пришло в сообщении
            if (jid.Visitor != null)
            {
                return string.Format("{0} {1}", GetString.Get("txt_Client"), jid.Visitor.DisplayName);
            }

            var at = from.IndexOf("@", StringComparison.InvariantCultureIgnoreCase);
            if (at > 0)
            {
                return "Клиент " + from.Substring(0, at);
            }

            return value;
        }

        public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
