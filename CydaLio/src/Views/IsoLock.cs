/*
 * Decrypts the password-locked "iso" entry of links.json. A 64-byte PBKDF2-SHA256 key is derived
 * from the password and the stored salt and iteration count. The first half is the AES-CBC key and
 * the second half is an HMAC-SHA256 key over iv followed by data. A MAC mismatch returns null,
 * meaning a wrong password. A malformed entry throws instead, so callers can tell the two cases
 * apart.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace CydaLio.Views
{
    /// <summary>Giải mã mục "iso" trong links.json khi danh sách bị khóa mật khẩu.</summary>
    internal static class IsoLock
    {
        /// <summary>Giữ mật khẩu dùng được trong phiên mở app, để mở cửa sổ lần 2 trở đi khỏi hỏi.</summary>
        public static string SessionPassword;

        /// <summary>
        /// The list counts as locked only when "iso" holds an object. A missing "iso" or any other
        /// value type means it is not locked.
        /// </summary>
        public static bool IsLocked(Dictionary<string, object> root)
        {
            object v;
            return root != null && root.TryGetValue("iso", out v) && v is Dictionary<string, object>;
        }

        /// <summary>Trả về nội dung JSON gốc nếu mật khẩu đúng, null nếu sai.</summary>
        public static string Decrypt(Dictionary<string, object> root, string password)
        {
            // Precondition: IsLocked(root) is true. Otherwise the indexer or the cast throws.
            var lk = (Dictionary<string, object>)root["iso"];
            var salt = B64(lk, "salt");
            var iv = B64(lk, "iv");
            var data = B64(lk, "data");
            var mac = B64(lk, "mac");
            object iterO;
            // When "iter" is missing, 200000 is used. Stored values below 1000 are rejected as
            // malformed.
            int iter = lk.TryGetValue("iter", out iterO) && iterO != null ? Convert.ToInt32(iterO) : 200000;
            if (salt == null || iv == null || data == null || mac == null || iter < 1000)
                throw new Exception("mục \"iso\" trong links.json không đúng định dạng");

            var key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password ?? ""), salt, iter, HashAlgorithmName.SHA256, 64);
            var encKey = key[..32];
            byte[] expected;
            using (var h = new HMACSHA256(key[32..]))
            {
                var blob = new byte[iv.Length + data.Length];
                Buffer.BlockCopy(iv, 0, blob, 0, iv.Length);
                Buffer.BlockCopy(data, 0, blob, iv.Length, data.Length);
                expected = h.ComputeHash(blob);
            }
            // The MAC is checked before any decryption, in constant time. A stored MAC of the
            // wrong length also fails this check and returns null.
            if (!CryptographicOperations.FixedTimeEquals(expected, mac)) return null;

            using (var aes = Aes.Create())
            {
                aes.Key = encKey;
                return Encoding.UTF8.GetString(aes.DecryptCbc(data, iv, PaddingMode.PKCS7));
            }
        }

        /// <summary>
        /// Returns null for a missing key, a null value or text that is not valid Base64, so
        /// Decrypt can report the entry as malformed.
        /// </summary>
        private static byte[] B64(Dictionary<string, object> d, string k)
        {
            object v;
            if (!d.TryGetValue(k, out v) || v == null) return null;
            try { return Convert.FromBase64String(v.ToString()); } catch { return null; }
        }
    }
}
