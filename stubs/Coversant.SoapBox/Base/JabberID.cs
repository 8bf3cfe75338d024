// Stands in for Coversant.SoapBox.Base.JabberID of the Coversant SoapBox XMPP library:
// an XMPP address user@server/resource.
using System;

namespace Coversant.SoapBox.Base
{
    public class JabberID
    {
        private readonly string _resource;

        /// <summary>
        /// Parses "user@server/resource"; user and resource are optional, the server is not.
        /// </summary>
        public JabberID(string jid)
        {
            if (string.IsNullOrEmpty(jid))
                throw new ArgumentException("A Jabber ID cannot be empty", nameof(jid));

            var slash = jid.IndexOf('/');
            var bare = slash < 0 ? jid : jid.Substring(0, slash);
            _resource = slash < 0 ? "" : jid.Substring(slash + 1);
            var at = bare.IndexOf('@');
            UserName = at < 0 ? "" : bare.Substring(0, at);
            Server = bare.Substring(at + 1);
            if (Server.Length == 0)
                throw new ArgumentException("A Jabber ID needs a server: " + jid, nameof(jid));
        }

        public JabberID(string user, string server, string resource)
        {
            UserName = user ?? "";
            Server = server ?? "";
            _resource = resource ?? "";
        }

        public static JabberID Parse(string jid)
        {
            return new JabberID(jid);
        }

        public string UserName { get; private set; }

        public string Server { get; private set; }

        /// <summary>
        /// user@server/resource, without the parts that are empty.
        /// </summary>
        public string FullJabberID
        {
            get
            {
                var bare = UserName.Length == 0 ? Server : UserName + "@" + Server;
                return _resource.Length == 0 ? bare : bare + "/" + _resource;
            }
        }

        public override string ToString()
        {
            return FullJabberID;
        }

        // User and server compare without case, the resource with it.
        public override bool Equals(object obj)
        {
            var other = obj as JabberID;
            return other != null
                   && string.Equals(UserName, other.UserName, StringComparison.OrdinalIgnoreCase)
                   && string.Equals(Server, other.Server, StringComparison.OrdinalIgnoreCase)
                   && _resource == other._resource;
        }

        public override int GetHashCode()
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(UserName + "@" + Server) ^ _resource.GetHashCode();
        }

        public static bool operator ==(JabberID a, JabberID b)
        {
            return ReferenceEquals(a, b) || (!ReferenceEquals(a, null) && a.Equals(b));
        }

        public static bool operator !=(JabberID a, JabberID b)
        {
            return !(a == b);
        }
    }
}
