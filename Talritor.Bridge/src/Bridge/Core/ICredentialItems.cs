namespace Bridge.Core
{
    /// <summary>What an operation on the item holding the bridge's key came to.</summary>
    public enum CredentialResult
    {
        /// <summary>
        /// Done is the first value, so a default CredentialResult reads as success.
        /// </summary>
        Done,
        NotFound,   // nothing stored under the account
        Duplicate,  // an item under the account is already there
        Failed,     // anything else the store says went wrong
    }

    /// <summary>
    /// The small text record in the operating system's own credential store: what the bridge
    /// writes on pairing and reads at every start.
    /// </summary>
    public interface ICredentialItems
    {
        /// <summary>
        /// Read gets the stored value for the account; what comes back when nothing is stored
        /// depends on the store.
        /// </summary>
        string Read(string account);
        /// <summary>
        /// Add doesn't replace: an item already under the account gives Duplicate. Update is the
        /// call that replaces.
        /// </summary>
        CredentialResult Add(string account, string value);

        /// <summary>Replaces what <paramref name="account"/> holds.</summary>
        CredentialResult Update(string account, string value);
        /// <summary>
        /// Delete of an account with nothing stored reports NotFound rather than Done.
        /// </summary>
        CredentialResult Delete(string account);
    }
}
