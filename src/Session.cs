namespace IxreTra
{
    /// <summary>
    /// Immutable snapshot of a device session: its id, its token, and its key.
    /// </summary>
    internal record Session(string Id, string Token, string Key);
}
