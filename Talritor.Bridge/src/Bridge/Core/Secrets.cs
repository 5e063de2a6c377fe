namespace Bridge.Core;

/// <summary>
/// A credential the keychain refused: the service that allowed it isn't running or won't give
/// the player's account access, and anything it holds is out of reach until that changes.
/// </summary>
public sealed class SecretsException(string account) : Exception(
    "The password couldn't be kept in the system's password store. The bridge may not be running, "
    + "or allowed to use it.")
{
    /// <summary>Which password it was.</summary>
    public string Account { get; } = account;
}

/// <summary>
/// Keeps the bridge's secrets — the password to show on air and the key proving this is the
/// player's machine — in the system's own password store rather than the settings file.
/// </summary>
public static class Secrets
{
    /// <summary>Writes a secret's new value, or removes it when the value is empty: the password
    /// to show is only asked for when sharing is on, which it usually isn't.</summary>
    public static void Write(string value, string account, ICredentialItems items)
    {
        // Nothing to do when it already matches, which saving the same settings asks for most
        // of the time: the keychain would be consulted regardless, and its answers once asked
        // for standing sign-in prompts after every save.
        var existing = items.Read(account);
        // A missing secret reads as empty, so clearing one that was never stored touches nothing.
        if ((existing ?? "") == value) { return; }
        if (value.Length == 0)
        {
            // NotFound is accepted because the aim is that nothing is stored, and that already
            // holds.
            if (items.Delete(account) is not (CredentialResult.Done or CredentialResult.NotFound))
                { throw new SecretsException(account); }
            return;
        }
        // It may have gone or appeared since it was read, so each falls back on the other.
        CredentialResult done;
        if (existing is not null)
        {
            var updated = items.Update(account, value);
            // NotFound here means it was removed after the read, so it is added afresh.
            done = updated == CredentialResult.NotFound ? items.Add(account, value) : updated;
        }
        else
        {
            var added = items.Add(account, value);
            // Duplicate means another writer stored it after the read, so it is overwritten
            // instead.
            done = added == CredentialResult.Duplicate ? items.Update(account, value) : added;
        }
        // Any other result throws, including a failed fallback, and the exception carries the
        // account that failed.
        if (done != CredentialResult.Done)
            { throw new SecretsException(account); }
    }
}
