/*
 * Stand-in: backfills for the net48 build of the .NET members that src/ calls and .NET Framework
 * lacks. AesGcm hands on to BouncyCastle's GCM.
 */
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace IxreTra
{
    /// <summary>
    /// This SetHighDpiMode always returns false and sets nothing, unlike .NET, where the call
    /// applies the mode and returns whether that worked.
    /// </summary>
    enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    static class Backfills
    {
        extension(Application)
        {
            public static bool SetHighDpiMode(HighDpiMode mode) => false;
        }
        extension(Environment)
        {
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
        }
        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using var rng = RandomNumberGenerator.Create();
                rng.GetBytes(bytes);
                return bytes;
            }
        }
        extension(File)
        {
            public static void Move(string from, string to, bool overwrite)
            {
                if (overwrite && File.Exists(to)) File.Delete(to);
                File.Move(from, to);
            }
        }
        extension(Clipboard)
        {
            public static bool TryGetData<T>(string format, out T? data)
            {
                data = Clipboard.GetData(format) is T t ? t : default;
                return data is not null;
            }
        }
        // EnsureSuccessStatusCode puts the failed response's status code into the message.
        extension(HttpRequestException e)
        {
            // Unlike .NET, where HttpRequestException keeps the status code it was given, this
            // reads the first three-digit number from 100 to 599 in the message and gives null
            // when the message holds none.
            public HttpStatusCode? StatusCode => Regex.Match(e.Message, @"\b[1-5]\d\d\b") is { Success: true } m ? (HttpStatusCode)int.Parse(m.Value) : null;
        }
        /// <summary>
        /// The cancellation token is ignored here, unlike .NET's overload, which stops the read
        /// when the token is cancelled.
        /// </summary>
        public static Task<byte[]> ReadAsByteArrayAsync(this HttpContent content, CancellationToken ct) => content.ReadAsByteArrayAsync();
    }

    sealed class AesGcm(byte[] key, int tagSize) : IDisposable
    {
        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
        {
            var output = Run(true, nonce, plaintext, associatedData);
            Array.Copy(output, ciphertext, plaintext.Length);
            Array.Copy(output, plaintext.Length, tag, 0, tagSize);
        }
        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
        {
            try { Array.Copy(Run(false, nonce, [.. ciphertext, .. tag], associatedData), plaintext, plaintext.Length); }
            catch (InvalidCipherTextException e) { throw new CryptographicException(e.Message); }
        }
        byte[] Run(bool encrypt, byte[] nonce, byte[] input, byte[]? associatedData)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSize * 8, nonce, associatedData));
            var output = new byte[gcm.GetOutputSize(input.Length)];
            gcm.DoFinal(output, gcm.ProcessBytes(input, 0, input.Length, output, 0));
            return output;
        }
        public void Dispose() { }
    }
}

namespace System.Runtime.CompilerServices
{
    static class RuntimeHelpers
    {
        public static T[] GetSubArray<T>(T[] array, Range range)
        {
            var (offset, length) = range.GetOffsetAndLength(array.Length);
            var result = new T[length];
            Array.Copy(array, offset, result, 0, length);
            return result;
        }
    }
}
