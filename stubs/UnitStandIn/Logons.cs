// A stand-in for the networked unit, which these machines lack: not the unit's own software.
using System.Collections.Generic;
using Selnenia.Device.Connection;

namespace UnitStandIn {

    /// <summary>
    /// The login:credential pairs the stand-in was given.
    /// </summary>
    public class Logons : ILogonProvider {

        private Dictionary<string, List<string>> credentials_ = new Dictionary<string, List<string>>();

        /// <summary>
        /// Takes "login:credential"; the credential is everything after the first colon.
        /// </summary>
        public void add(string pair) {

            var colon = pair.IndexOf(':');
            var login = pair.Substring(0, colon);
            if (!credentials_.ContainsKey(login)) {
                credentials_.Add(login, new List<string>());
            }
            credentials_[login].Add(pair.Substring(colon + 1));
        }

        public IEnumerable<string> get_credentials(string login_name) {

            List<string> list;
            return credentials_.TryGetValue(login_name, out list) ? list : null;
        }
    }
}
