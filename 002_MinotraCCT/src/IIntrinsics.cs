namespace Minotra.CCT
{
    /// <summary>
    /// The key/value intrinsics attached to a contact.
    /// </summary>
    public interface IIntrinsics
    {
        void Add(string key, string val);

        void Remove(string key);

        string[] Keys { get; }

        /// <summary>
        /// Read-only and sensitive are flags per key.
        /// </summary>
        bool IsReadonly(string key);

        bool IsSensitive(string key);

        /// <summary>
        /// The indexer sets or reads a key's value.
        /// </summary>
        string this[string key] { get; set; }
    }
}
