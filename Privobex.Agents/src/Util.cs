using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

#nullable enable

namespace Privobex.Agents;

internal static class Util
{
    /// <summary>
    /// Writes the byte count of the encoded characters, then the bytes; a null string is written
    /// as the count -1.
    /// </summary>
    public static unsafe void WriteSecureString(SecureString? value, Encoding encoding, BinaryWriter writer)
    {
        if (value is null)
        {
            writer.Write(-1);
            return;
        }

        // The copy lands in unmanaged memory, which the finally block zeroes before freeing.
        var chars = Marshal.SecureStringToGlobalAllocUnicode(value);
        try
        {
            var text = new ReadOnlySpan<char>((char*)chars, value.Length);
            // The prefix counts encoded bytes, not characters, so reader and writer must use the
            // same encoding.
            var bytes = new byte[encoding.GetByteCount(text)];
            encoding.GetBytes(text, bytes);
            writer.Write(bytes.Length);
            writer.Write(bytes);
            // Wipes the managed plaintext copy once it has been written.
            Array.Clear(bytes);
        }
        finally
        {
            Marshal.ZeroFreeGlobalAllocUnicode(chars);
        }
    }
    public static unsafe SecureString? ReadSecureString(Encoding encoding, BinaryReader reader)
    {
        var length = reader.ReadInt32();
        // Any negative count reads back as null. A count of zero gives an empty read-only
        // SecureString.
        if (length < 0)
            return null;

        var bytes = reader.ReadBytes(length);
        var chars = encoding.GetChars(bytes);
        try
        {
            fixed (char* text = chars)
            {
                // The constructor copies the pinned chars, so both plaintext arrays can be wiped
                // in finally.
                var result = new SecureString(text, chars.Length);
                result.MakeReadOnly();
                return result;
            }
        }
        finally
        {
            Array.Clear(bytes);
            Array.Clear(chars);
        }
    }
}
