/*
 * Converts a hex string into a byte array, two characters per byte, using a character-to-value
 * table built once in the static constructor and consulted for every character.
 */
using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;

internal static class HexDecoder
{
    private static readonly Dictionary<char, byte> HexCharToValueMap;

    static HexDecoder() {
        HexCharToValueMap = 0
            .UpTo(16)
            .Select(value => new { Char = value.ToHexChar(), Value = (byte)value })
            .ToDictionary(valueInfo => valueInfo.Char, valueInfo => valueInfo.Value);
    }

    public static byte[] ParseHex(string source) {
        if (source == null) {
            return null;
        }
        // Integer division drops an odd trailing character, so "A1F" yields one byte, 0xA1, and an
        // empty string yields an empty array.
        var bytes = new byte[source.Length / 2];
        for (var i = 0; i < bytes.Length; i++) {
            // The first character of each pair fills the high four bits: 'A','1' gives 10 << 4 | 1
            // = 161.
            bytes[i] = (byte)(HexCharToValue(source[2 * i]) << 4 | HexCharToValue(source[2 * i + 1]));
        }
        return bytes;
    }

    private static byte HexCharToValue(char hexChar) {
        byte value;
        // Input is upper-cased before lookup, so 'a' and 'A' resolve alike; characters absent from
        // the table throw rather than becoming zero.
        if (!HexCharToValueMap.TryGetValue(char.ToUpper(hexChar), out value)) {
            var message = new StringBuilder("Unrecognised character '");
            message.Append(hexChar);
            message.Append("'.  Expected a hex character (0-F).");
            throw new ArgumentException(message.ToString(), "hexChar");
        }
        return value;
    }
}
