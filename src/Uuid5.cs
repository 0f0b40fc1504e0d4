/*
 * Derives a version-5 name-based UUID from a SHA-1 hash of a fixed namespace plus the UTF-8 name,
 * so the same name always yields the same lowercase hyphenated string.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace BimPdfAddin;

public static class Uuid5
{
    private static readonly Guid Namespace = new("6f9619ff-8b86-d011-b42d-00c04fc964ff");

    public static string From(string name)
    {
        var nsBytes = Namespace.ToByteArray();
        // Guid stores its first three fields little-endian, and this swap gives the big-endian
        // order the hash is defined over. The swap at the end undoes it for the Guid constructor.
        SwapByteOrder(nsBytes);
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var buf = new byte[nsBytes.Length + nameBytes.Length];
        Buffer.BlockCopy(nsBytes, 0, buf, 0, nsBytes.Length);
        Buffer.BlockCopy(nameBytes, 0, buf, nsBytes.Length, nameBytes.Length);

        byte[] hash;
        using (var sha1 = SHA1.Create()) hash = sha1.ComputeHash(buf);

        var result = new byte[16];
        Buffer.BlockCopy(hash, 0, result, 0, 16);
        // Keeps the low nibble of byte 6 and puts version 5 in the high nibble; byte 8 gets the
        // binary 10 variant bits.
        result[6] = (byte)((result[6] & 0x0F) | 0x50);
        result[8] = (byte)((result[8] & 0x3F) | 0x80);

        SwapByteOrder(result);
        return new Guid(result).ToString("D");
    }

    private static void SwapByteOrder(byte[] guid)
    {
        Swap(guid, 0, 3); Swap(guid, 1, 2);
        Swap(guid, 4, 5); Swap(guid, 6, 7);
    }

    private static void Swap(byte[] a, int i, int j)
    {
        (a[i], a[j]) = (a[j], a[i]);
    }
}
