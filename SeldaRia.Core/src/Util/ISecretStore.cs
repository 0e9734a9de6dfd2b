namespace SeldaRia.Core.Util;

/// <summary>
/// Opaque secret storage. <see cref="Get"/> returns <c>null</c> when nothing is stored under
/// the name; <see cref="Set"/> stores (or updates) the secret.
/// </summary>
public interface ISecretStore
{
    /// <summary>
    /// Callers must check for null; a missing secret does not throw.
    /// </summary>
    string Get(string name);

    void Set(string name, string value);
}
