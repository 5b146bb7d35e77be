using System.Security.Cryptography;
using System.Text;

namespace ClipManager.Core.Services;

public static class ContentHasher
{
    /// <summary>
    /// Hash estável do texto: marcas de fim de linha são normalizadas antes do
    /// hash, para que CRLF, CR e LF gerem o mesmo valor.
    /// </summary>
    public static string HashText(string text)
    {
        // CRLF is replaced before lone CR, so "a\r\nb" becomes "a\nb" and not "a\n\nb".
        string normalized = text.Replace("\r\n", "\n").Replace('\r', '\n');
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // Lowercase hex, 64 chars, so hashes compare as plain strings.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    public static string HashBytes(ReadOnlySpan<byte> bytes)
    {
        byte[] hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public static string BuildPreview(string text, int maxLength = 400) =>
        text.Length > maxLength ? text[..maxLength] : text;
}
