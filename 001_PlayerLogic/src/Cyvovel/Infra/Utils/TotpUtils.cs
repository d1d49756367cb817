using System.Security.Cryptography;

namespace Cyvovel.Infra.Utils;

/// <summary>
/// Time-based one-time passwords (RFC 6238), as authenticator apps show them.
/// </summary>
public static class TotpUtils
{
    private const string Base32Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    /// <summary>
    /// The code for the current time step.
    /// </summary>
    /// <param name="secret">The shared secret in Base32, as in the QR code; spaces, dashes and padding are ignored.</param>
    /// <param name="algorithm">SHA1, SHA256 or SHA512.</param>
    /// <param name="digits">Length of the code.</param>
    /// <param name="period">Seconds each code is valid.</param>
    /// <returns>The code, or an empty string when the secret or the algorithm is not valid.</returns>
    public static string GenerateCode(string secret, string algorithm, int digits, int period)
    {
        var key = DecodeBase32(secret);
        if (key == null || key.Length == 0)
        {
            return string.Empty;
        }

        long timeStep = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / period;
        var counter = BitConverter.GetBytes(timeStep);
        if (BitConverter.IsLittleEndian)
        {
            Array.Reverse(counter);
        }

        byte[] hash;
        switch ((algorithm ?? string.Empty).Trim().ToUpperInvariant())
        {
            case "SHA1":
                hash = HMACSHA1.HashData(key, counter);
                break;
            case "SHA256":
                hash = HMACSHA256.HashData(key, counter);
                break;
            case "SHA512":
                hash = HMACSHA512.HashData(key, counter);
                break;
            default:
                return string.Empty;
        }

        // Dynamic truncation: the low nibble of the last byte picks four bytes of the hash.
        int offset = hash[^1] & 0x0F;
        int binary = ((hash[offset] & 0x7F) << 24) | (hash[offset + 1] << 16) | (hash[offset + 2] << 8) | hash[offset + 3];
        long code = binary % (long)Math.Pow(10, digits);
        return code.ToString().PadLeft(digits, '0');
    }

    private static byte[] DecodeBase32(string text)
    {
        var bytes = new List<byte>();
        int buffer = 0;
        int bitCount = 0;
        foreach (char character in (text ?? string.Empty).ToUpperInvariant())
        {
            if (character is ' ' or '-' or '=')
            {
                continue;
            }

            int value = Base32Alphabet.IndexOf(character);
            if (value < 0)
            {
                return null;
            }

            buffer = (buffer << 5) | value;
            bitCount += 5;
            if (bitCount >= 8)
            {
                bitCount -= 8;
                bytes.Add((byte)(buffer >> bitCount));
                buffer &= (1 << bitCount) - 1;
            }
        }

        return bytes.ToArray();
    }
}
