using System.Runtime.InteropServices;
using Windows.Security.Credentials;

namespace Solmeto.Settings;

/// <summary>
/// Keeps the translation API key in the Windows credential locker, as the app's other stores keep
/// their secrets.
/// </summary>
public sealed class ApiKeyManager : IApiKeyManager
{
    private const string Resource = "Glean_TranslationApiKey";
    private const string UserName = "current";

    public void SaveKey(string key)
    {
        var vault = new PasswordVault();
        DeleteKey();
        vault.Add(new PasswordCredential(Resource, UserName, key));
    }

    public string? LoadKey()
    {
        try
        {
            var credential = new PasswordVault().Retrieve(Resource, UserName);
            credential.RetrievePassword();
            return credential.Password;
        }
        catch (COMException)
        {
            return null;
        }
    }

    public void DeleteKey()
    {
        try
        {
            var vault = new PasswordVault();
            vault.Remove(vault.Retrieve(Resource, UserName));
        }
        catch (COMException)
        {
            // No key stored — nothing to remove.
        }
    }

    public bool HasKey() => !string.IsNullOrEmpty(LoadKey());
}
