// Stand-in for the Windows credential locker (Windows.Security.Credentials), which exists only on
// Windows: the members the app's stores call, kept in memory and shared by every vault of one
// process. The app itself uses the real one.
using System.Runtime.InteropServices;

namespace Windows.Security.Credentials
{
    /// <summary>One stored secret: a password under a resource and user name.</summary>
    public sealed class PasswordCredential
    {
        public PasswordCredential(string resource, string userName, string password)
        {
            Resource = resource;
            UserName = userName;
            Password = password;
        }

        public string Resource { get; }

        public string UserName { get; }

        public string Password { get; }

        /// <summary>The real locker fills <see cref="Password"/> here; this one always holds it.</summary>
        public void RetrievePassword()
        {
        }
    }

    /// <summary>
    /// In-memory credential locker. All instances share one store, so a credential added through one
    /// vault is found through another, as with the real locker.
    /// </summary>
    public sealed class PasswordVault
    {
        /// <summary>Element not found, the HRESULT the real locker throws for a missing entry.</summary>
        private const int ElementNotFound = unchecked((int)0x80070490);

        private static readonly Dictionary<(string Resource, string UserName), string> Store = new();
        private static readonly Lock Gate = new();

        /// <summary>Stores the credential, replacing one with the same resource and user name.</summary>
        public void Add(PasswordCredential credential)
        {
            lock (Gate)
            {
                Store[(credential.Resource, credential.UserName)] = credential.Password;
            }
        }

        /// <summary>Throws <see cref="COMException"/> when no such credential is stored.</summary>
        public PasswordCredential Retrieve(string resource, string userName)
        {
            lock (Gate)
            {
                if (Store.TryGetValue((resource, userName), out var password))
                {
                    return new PasswordCredential(resource, userName, password);
                }
            }

            throw new COMException("Element not found.", ElementNotFound);
        }

        /// <summary>Throws <see cref="COMException"/> when no such credential is stored.</summary>
        public void Remove(PasswordCredential credential)
        {
            lock (Gate)
            {
                if (Store.Remove((credential.Resource, credential.UserName)))
                {
                    return;
                }
            }

            throw new COMException("Element not found.", ElementNotFound);
        }
    }
}
