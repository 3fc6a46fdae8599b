/// <summary>
/// Holds the key material that TripleDesKeyLoader loads at start.
/// </summary>
internal static class KeyStore
{
    internal static byte[] PrimaryKey { get; private set; }

    internal static byte[] SecondaryKey { get; private set; }

    internal static void StorePrimaryKey(byte[] key) => PrimaryKey = key;

    internal static void StoreSecondaryKey(byte[] key) => SecondaryKey = key;
}
