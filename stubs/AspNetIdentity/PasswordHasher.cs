// Stand-in for Microsoft.AspNet.Identity.PasswordHasher: the version-2 hash format, base64 of
// one 0x00 marker byte, a 16-byte random salt and the 32-byte PBKDF2 (HMAC-SHA1, 1000
// iterations) subkey of the password.
using System;
using System.Security.Cryptography;

namespace Microsoft.AspNet.Identity
{
    public enum PasswordVerificationResult
    {
        Failed = 0,
        Success = 1,
        SuccessRehashNeeded = 2
    }

    public interface IPasswordHasher
    {
        string HashPassword(string password);
        PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword);
    }

    public class PasswordHasher : IPasswordHasher
    {
        const int SaltSize = 16, SubkeySize = 32, Iterations = 1000;

        public virtual string HashPassword(string password)
        {
            if (password == null)
                throw new ArgumentNullException(nameof(password));
            using (var kdf = new Rfc2898DeriveBytes(password, SaltSize, Iterations))
            {
                var result = new byte[1 + SaltSize + SubkeySize];
                Buffer.BlockCopy(kdf.Salt, 0, result, 1, SaltSize);
                Buffer.BlockCopy(kdf.GetBytes(SubkeySize), 0, result, 1 + SaltSize, SubkeySize);
                return Convert.ToBase64String(result);
            }
        }

        public virtual PasswordVerificationResult VerifyHashedPassword(string hashedPassword, string providedPassword)
        {
            if (hashedPassword == null || providedPassword == null)
                return PasswordVerificationResult.Failed;
            byte[] stored;
            try
            {
                stored = Convert.FromBase64String(hashedPassword);
            }
            catch (FormatException)
            {
                return PasswordVerificationResult.Failed;
            }
            if (stored.Length != 1 + SaltSize + SubkeySize || stored[0] != 0)
                return PasswordVerificationResult.Failed;
            var salt = new byte[SaltSize];
            Buffer.BlockCopy(stored, 1, salt, 0, SaltSize);
            byte[] subkey;
            using (var kdf = new Rfc2898DeriveBytes(providedPassword, salt, Iterations))
                subkey = kdf.GetBytes(SubkeySize);
            int diff = 0;
            for (int i = 0; i < SubkeySize; i++)
                diff |= subkey[i] ^ stored[1 + SaltSize + i];
            return diff == 0 ? PasswordVerificationResult.Success : PasswordVerificationResult.Failed;
        }
    }
}
