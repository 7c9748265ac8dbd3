#if NETFRAMEWORK
using System.Diagnostics;
using System.Security.Cryptography;

namespace IxdeRix;

/// <summary>The signature encodings of .NET's System.Security.Cryptography.DSASignatureFormat.</summary>
internal enum DSASignatureFormat { IeeeP1363FixedFieldConcatenation, Rfc3279DerSequence }

/// <summary>
/// The few newer .NET members the sources call that net48 lacks and Polyfill does not give.
/// net10.0 builds use the real ones.
/// </summary>
internal static class FrameworkCompat
{
    extension(Environment)
    {
        /// <summary>Milliseconds from a monotonic clock, like .NET's Environment.TickCount64.</summary>
        public static long TickCount64 => Stopwatch.GetTimestamp() * 1000 / Stopwatch.Frequency;
    }

    extension(HMACSHA256)
    {
        public static byte[] HashData(byte[] key, byte[] source)
        {
            using var h = new HMACSHA256(key);
            return h.ComputeHash(source);
        }
    }

    extension(ECDsa ecdsa)
    {
        /// <summary>Imports a P-256 public key from a PEM SubjectPublicKeyInfo block.</summary>
        public void ImportFromPem(string pem)
        {
            var b64 = string.Concat(pem.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("-----")));
            var der = Convert.FromBase64String(b64);
            // The key is the uncompressed point 04||X||Y that closes the structure.
            if (der.Length < 65 || der[der.Length - 65] != 0x04)
                throw new CryptographicException("Ikke en P-256 offentlig noegle.");
            ecdsa.ImportParameters(new ECParameters
            {
                Curve = ECCurve.NamedCurves.nistP256,
                Q = new ECPoint { X = der.Skip(der.Length - 64).Take(32).ToArray(), Y = der.Skip(der.Length - 32).ToArray() },
            });
        }

        public bool VerifyData(byte[] data, byte[] signature, HashAlgorithmName hashAlgorithm, DSASignatureFormat format)
            => ecdsa.VerifyData(data,
                format == DSASignatureFormat.Rfc3279DerSequence ? DerToP1363(signature, (ecdsa.KeySize + 7) / 8) : signature,
                hashAlgorithm);
    }

    /// <summary>SEQUENCE { INTEGER r, INTEGER s } to r||s, each left-padded to the field size.</summary>
    private static byte[] DerToP1363(byte[] der, int size)
    {
        int i = 0;
        if (der[i++] != 0x30) throw new CryptographicException("Ugyldig signatur.");
        ReadLength(der, ref i);
        var result = new byte[2 * size];
        for (int n = 0; n < 2; n++)
        {
            if (der[i++] != 0x02) throw new CryptographicException("Ugyldig signatur.");
            int len = ReadLength(der, ref i);
            var value = der.Skip(i).Take(len).SkipWhile(b => b == 0).ToArray();
            if (value.Length > size) throw new CryptographicException("Ugyldig signatur.");
            Array.Copy(value, 0, result, n * size + size - value.Length, value.Length);
            i += len;
        }
        return result;
    }

    private static int ReadLength(byte[] der, ref int i)
    {
        int len = der[i++];
        if (len < 0x80) return len;
        int count = len & 0x7F;
        len = 0;
        while (count-- > 0) len = (len << 8) | der[i++];
        return len;
    }
}
#endif
