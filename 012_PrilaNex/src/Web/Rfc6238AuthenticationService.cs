/*
 * Generates and checks six-digit time-based one-time codes from a secret byte key. Time is split
 * into one-minute steps counted from the Unix epoch, and each code is an HMAC-SHA1 of the step
 * number, truncated to six digits by ComputeTotp. GenerateCode hashes only the current step.
 * ValidateCode also accepts a few earlier or later steps.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Net;

namespace PrilaNex.Web
{
    internal static class Rfc6238AuthenticationService
    {
        /// <summary>
        /// Codes change every 60 seconds, because GetCurrentTimeStepNumber divides elapsed ticks by
        /// this step.
        /// </summary>
        private static readonly TimeSpan _timestep = TimeSpan.FromMinutes(1);
        private static readonly Encoding _encoding = new UTF8Encoding(false, true);
        private static readonly DateTime _unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static readonly RandomNumberGenerator _rng = RandomNumberGenerator.Create();

        public static byte[] GenerateRandomKey()
        {
            // 160 bit key.
            byte[] key = new byte[20];
            _rng.GetBytes(key);

            return key;
        }

        internal static int ComputeTotp(HashAlgorithm hashAlgorithm, ulong timestepNumber)
        {
            // RFC 4226, Section 5.2. Generating an HOTP Value
            var number = BitConverter.GetBytes(IPAddress.HostToNetworkOrder((long)timestepNumber));
            byte[] hash = hashAlgorithm.ComputeHash(number);

            // The low four bits pick an offset from 0 to 15, so with a 20-byte SHA1 hash the
            // highest byte read, offset + 3, is at most 18.
            int offset = hash[hash.Length - 1] & 0xf;

            // RFC 4226, Section 5.3. Example of HOTP Computation for Digit = 6
            int binaryCode =
                ((hash[offset + 0] & 0x7f) << 24)
                | ((hash[offset + 1] & 0xff) << 16)
                | ((hash[offset + 2] & 0xff) << 8)
                | (hash[offset + 3] & 0xff);

            // Masking the top byte with 0x7f keeps binaryCode non-negative, so the result is 0 to
            // 999999; a code shown as 012345 is compared as 12345.
            return binaryCode % (int)Math.Pow(10, 6); // 6 digits.
        }

        private static ulong GetCurrentTimeStepNumber()
        {
            var delta = DateTime.UtcNow - _unixEpoch;
            // Integer division floors, so 90 seconds after the epoch is step 1.
            return (ulong)(delta.Ticks / _timestep.Ticks);
        }

        public static int GenerateCode(byte[] securityToken)
        {
            if (securityToken == null)
            {
                throw new ArgumentNullException(nameof(securityToken));
            }

            ulong currentTimeStep = GetCurrentTimeStepNumber();

            using (var hashAlgorithm = new HMACSHA1(securityToken))
            {
                return ComputeTotp(hashAlgorithm, currentTimeStep);
            }
        }

        public static bool ValidateCode(byte[] securityToken, int code, int prev, int next)
        {
            if (securityToken == null)
            {
                throw new ArgumentNullException(nameof(securityToken));
            }

            // Adjust valid range.
            prev = Math.Max(-5, Math.Min(0, prev));
            // For example, prev = -10 and next = 2 become -5 and 2, so steps -5 through +2 are
            // tried: eight candidates, starting with the current step.
            next = Math.Max(0, Math.Min(5, next));

            ulong currentTimeStep = GetCurrentTimeStepNumber();

            using (var hashAlgorithm = new HMACSHA1(securityToken))
            {
                // Within prev range
                for (int i = 0; i >= prev; i--)
                {
                    int computedTotp = ComputeTotp(hashAlgorithm, (ulong)((long)currentTimeStep + i));

                    if (computedTotp == code)
                    {
                        return true;
                    }
                }

                // Within next range
                for (int i = 1; i <= next; i++)
                {
                    int computedTotp = ComputeTotp(hashAlgorithm, (ulong)((long)currentTimeStep + i));

                    if (computedTotp == code)
                    {
                        return true;
                    }
                }
            }

            // No match.
            return false;
        }
    }
}
