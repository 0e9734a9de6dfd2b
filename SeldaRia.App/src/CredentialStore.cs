/*
 * Stores named secrets in the Windows credential vault under one fixed resource, using each
 * secret's name as the credential user name. A failed read returns null. Writing deletes every
 * entry with that name first, so a null value simply removes the secret.
 */
using SeldaRia.Core.Util;
using Windows.Security.Credentials;

namespace SeldaRia.App;

/// <summary>Secrets in the platform credential manager (Windows Credential Locker).</summary>
public sealed class CredentialStore : ISecretStore {
    private const string Resource = "SeldaRia";

    public string? Get(string name) {
        try {
            var vault = new PasswordVault();
            var cred = vault.Retrieve(Resource, name);
            cred.RetrievePassword();
            return cred.Password;
        } catch {
            return null;
        }
    }

    public void Set(string name, string? value) {
        var vault = new PasswordVault();
        try {
            foreach (var existing in vault.FindAllByResource(Resource).Where(c => c.UserName == name)) {
                vault.Remove(existing);
            }
        } catch { }
        if (value != null) vault.Add(new PasswordCredential(Resource, name, value));
    }
}
