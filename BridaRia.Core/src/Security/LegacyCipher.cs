/*
 * Shifts every character by the string's length, forward to encrypt and backward to decrypt, so
 * decrypting returns the input because the length does not change.
 */
namespace BridaRia.Core.Security;

/// <summary>
/// Reproduces the shift cipher the legacy systems used. Encryption adds the text length to each
/// character and decryption subtracts it back. It must stay bit-exact because existing databases
/// store passwords encrypted this way.
/// </summary>
public static class LegacyCipher
{
    /// <summary>
    /// Example: ab has length 2 and becomes cd.
    /// </summary>
    public static string Encrypt(string plain) => Shift(plain, plain.Length);

    public static string Decrypt(string cipher) => Shift(cipher, -cipher.Length);

    private static string Shift(string text, int offset)
    {
        // Null and empty input both give an empty string.
        if (string.IsNullOrEmpty(text))
        {
            return string.Empty;
        }

        var chars = new System.Text.StringBuilder(text.Length);
        foreach (var c in text)
        {
            chars.Append((char)(c + offset));
        }

        return chars.ToString();
    }
}
