/*
 * Contract for a password store keyed by host and username. Passwords travel as char arrays, and
 * hosts and their usernames can be enumerated.
 */
using System.Collections.Generic;

namespace VMware.Security.CredentialStore
{
    public interface ICredentialStore
    {
        char[] GetPassword(string host, string username);
        bool AddPassword(string host, string username, char[] password);
        bool RemovePassword(string host, string username);
        void ClearPasswords();
        IEnumerable<string> GetHosts();
        IEnumerable<string> GetUsernames(string host);
        void Close();
    }
}
