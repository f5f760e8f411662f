/*
 * Declares a lookup that returns a sequence of credential strings for a login name.
 */
using System.Collections.Generic;

namespace Selnenia.Device.Connection {
    public interface ILogonProvider {

        IEnumerable<string> get_credentials(string login_name);
    }
}
