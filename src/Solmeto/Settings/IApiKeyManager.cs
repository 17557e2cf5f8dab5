namespace Solmeto.Settings;

/// <summary>Secure storage abstraction for the DeepL API authentication key.</summary>
public interface IApiKeyManager
{
    /// <summary>Saves the specified API key to the local secure credential store.</summary>
    /// <param name="key">The plaintext API key to persist securely.</param>
    void SaveKey(string key);

    /// <summary>Loads the current API key from the secure store, if present.</summary>
    /// <returns>The saved API key string, or null if no key exists.</returns>
    string? LoadKey();

    /// <summary>Deletes the stored API key from the credential store.</summary>
    void DeleteKey();

    /// <summary>Checks whether an API key has been saved and is not empty.</summary>
    bool HasKey();
}
