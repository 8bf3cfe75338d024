/*
 * Serializable data contracts for quick-login entries, where each account holds a client name and
 * a collection of users, each with a login and a password.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Runtime.Serialization;
using Coversant.SoapBox;
using static DesktopClient.Model.App;
using DesktopClient.Properties;

namespace DesktopClient.Views.Dialogs
{
    [DataContract]
    public class QuickLoginAccountData
    {
        [DataMember]
        public string Client { get; set; }
        [DataMember]
        public ObservableCollection<QuickLoginUserData> Users { 
            // Created lazily, so the getter never returns null, even after deserialization or
            // after null is assigned through the setter.
            get { return _users ?? (_users = new ObservableCollection<QuickLoginUserData>()); } 
            set { _users = value; } 
        }
        private ObservableCollection<QuickLoginUserData> _users;
    }

    [DataContract]
    public class QuickLoginUserData
    {
        [DataMember]
        public string Login { get; set; }
        [DataMember]
        public string Password { get; set; }
    }
}
