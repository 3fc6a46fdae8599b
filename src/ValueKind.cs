/// <summary>
/// How key bytes are written as text.
/// </summary>
internal enum ValueKind
{
    Hex,
    Base32
}
