using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace LanmeLio
{
    // Decrypts the launch payload handed to the bootstrapper.  The plaintext is
    // JSON with at least a "rcu" field, the self-contained-update download URL:
    //
    //     { "v":=1, "rcu":"<download-URL>" }
    internal static class LaunchPayload
    {
        private const int MaxPayloadChars = 8192;

        // Masked form of the DES key.
        private static readonly byte[] MaskedKey =
            { 0xF0, 0x40, 0x96, 0xFE, 0x11, 0x24, 0x5C, 0x22 };

        // Mask XORed with MaskedKey to obtain the DES key.
        private static readonly byte[] Mask =
            { 0x86, 0xE0, 0x88, 0x85, 0x29, 0x63, 0x96, 0x5F };

        // DES IV (placeholder values).
        private static readonly byte[] IV =
            { 0, 0, 0, 0, 0, 0, 0, 0 };

        // Returns the "rcu" download URL, or null when the payload is absent,
        // malformed, or carries no "rcu" value.  On a failure that was reported,
        // "reason" contains a short diagnostic.
        public static string GetDownloadUrl(string payload, out string reason)
        {
            reason = null;

            if (string.IsNullOrWhiteSpace(payload))
            {
                reason = "empty payload";
                return null;
            }

            if (payload.Length > MaxPayloadChars)
            {
                reason = "payload too long (" + payload.Length + " chars)";
                return null;
            }

            string json = Decrypt(payload.Trim(), out reason);
            if (json == null) return null;

            Dictionary<string, object> obj;
            try
            {
                obj = new JavaScriptSerializer()
                    .Deserialize<Dictionary<string, object>>(json);
            }
            catch
            {
                reason = "decrypted payload is not JSON";
                return null;
            }

            if (obj == null)
            {
                reason = "decrypted payload is empty";
                return null;
            }

            object rcu;
            if (!obj.TryGetValue("rcu", out rcu) ||
                !(rcu is string) ||
                string.IsNullOrWhiteSpace((string)rcu))
            {
                reason = "decrypted payload has no 'rcu' download URL";
                return null;
            }

            return ((string)rcu).Trim();
        }

        // Decodes and decrypts the base64 payload, returning the UTF-8 plaintext
        // or null (with "reason" filled) on a corrupt payload / wrong key.
        private static string Decrypt(string payload, out string reason)
        {
            reason = null;
            byte[] data;
            try
            {
                data = Convert.FromBase64String(payload);
            }
            catch (FormatException)
            {
                reason = "payload is not base64";
                return null;
            }

            byte[] key = new byte[MaskedKey.Length];
            try
            {
                for (int i = 0; i < key.Length; i++)
                    key[i] = (byte)(MaskedKey[i] ^ Mask[i]);

                using (DESCryptoServiceProvider des = new DESCryptoServiceProvider())
                using (ICryptoTransform decryptor = des.CreateDecryptor(key, IV))
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Write))
                    {
                        cs.Write(data, 0, data.Length);
                        cs.FlushFinalBlock();
                    }
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (CryptographicException)
            {
                reason = "payload could not be decrypted (wrong key or corrupted)";
                return null;
            }
            finally
            {
                Array.Clear(key, 0, key.Length);
            }
        }
    }
}
