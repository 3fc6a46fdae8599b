/*
 * Converts a string to bytes by looking characters up, case-insensitively, in a table built once
 * from a fixed character sequence. A character that is not in the table throws ArgumentException.
 */
using System.Collections.Generic;
using System.Linq;

internal static class CharCodeDecoder
{
    private static readonly Dictionary<char, byte> HashMap;

    static CharCodeDecoder()
    {
        var hashMapArr = "AB45CD9E301F27G6H8".ToCharArray();
        // Each character maps to its zero-based position in the sequence, so the third character
        // becomes 2.
        HashMap = hashMapArr.Select((a, c) => new { Char = a, Value = (byte)c })
            .ToDictionary(a => a.Char, a => a.Value);
    }

    public static byte[] Decode(string text)
    {
        if (text == null)
        {
            // Null input returns null instead of throwing.
            return null;
        }

        var buffer = new byte[text.Length];
        for (var i = 0; i < buffer.Length; i += 2)
        {
            buffer[i] = BuildByte(text[i]);
        }
        return buffer;
    }

    private static byte BuildByte(char c)
    {
        if (!HashMap.TryGetValue(char.ToUpper(c), out var b))
        {
            throw new System.ArgumentException($"'{c}' is not hex digit", "text");
        }

        return b;
    }
}
