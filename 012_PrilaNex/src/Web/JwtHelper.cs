using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;

namespace PrilaNex.Web
{
    /// <summary>
    /// Simple wrapper around the <c>IdentityModel</c> implementation of Json Web Tokens, simplifying use of
    /// simple symmetric JWTs.
    /// </summary>
    public class JwtHelper
    {
        /// <summary>
        /// The issuer JWT property.
        /// </summary>
        public readonly string Issuer;

        /// <summary>
        /// The audience JWT property.
        /// </summary>
        public readonly string Audience;

        /// <summary>
        /// The JWT signing key.
        /// </summary>
        public readonly SymmetricSecurityKey SigningKey;

        /// <summary>
        /// The JWT signing credentials.
        /// </summary>
        public readonly SigningCredentials SigningCredentials;

        /// <summary>
        /// Initializes <see cref="JwtHelper"/>.
        /// </summary>
        /// <param name="issuer">
        /// The issuer JWT property.
        /// </param>
        /// <param name="audience">
        /// The audience JWT property.
        /// </param>
        /// <param name="signingKey">
        /// The JWT signing key. Must be a <c>ASCII</c> string.
        /// </param>
        public JwtHelper(string issuer, string audience, string signingKey)
        {
            Issuer = issuer;
            Audience = audience;

            // The key is the UTF-8 bytes of the string. For an ASCII string that is one byte per
            // character, so a 32-character key gives a 256-bit HMAC-SHA256 key.
            SigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(signingKey));

            SigningCredentials = new SigningCredentials(SigningKey, SecurityAlgorithms.HmacSha256);
        }

        /// <summary>
        /// Creates a new JWT object.
        /// </summary>
        /// <param name="username">
        /// The subject name.
        /// </param>
        /// <param name="expiration">
        /// The <c>UTC</c> expiration time.
        /// </param>
        /// <param name="additionalClaims">
        /// Additional claims to be included in the JWT. This method always sets the <c>sub</c>,
        /// <c>jti</c>, and <c>iat</c> claims. The <c>sub</c> claim always contains the <paramref name="username"/>,
        /// the <c>jti</c> claim contains a random UUID, and the <c>iat</c> and contains the current timestamp.
        /// </param>
        /// <param name="audience">
        /// The intended target of the token. If <c>null</c>, the value of the <see cref="Audience"/> property will be
        /// used.
        /// </param>
        /// <returns>
        /// A new <see cref="JwtSecurityToken"/> representing the JWT.
        /// </returns>
        public JwtSecurityToken GetJwtToken(string username, TimeSpan expiration, Claim[] additionalClaims = null, string audience = null)
        {
            // One timestamp feeds both the iat claim and the expiry, so exp minus iat always
            // equals expiration. With iat 1,700,000,000 and a one-hour expiration, exp is
            // 1,700,003,600.
            var timestamp = DateTimeOffset.UtcNow;

            var claims = new[]
            {
                new Claim(JwtRegisteredClaimNames.Sub, username),
                new Claim(JwtRegisteredClaimNames.Jti, Guid.NewGuid().ToString()),
                new Claim(JwtRegisteredClaimNames.Iat, timestamp.ToUnixTimeSeconds().ToString(),
                    ClaimValueTypes.Integer64)
            };

            // Create and populate list of claims
            if (additionalClaims != null)
            {
                // Additional claims are appended after sub, jti and iat. A claim of one of those
                // types is kept as a second claim, not as a replacement.
                var claimsList = new List<Claim>(claims);
                claimsList.AddRange(additionalClaims);
                claims = claimsList.ToArray();
            }

            // Generate the expiration date
            var expDateTime = DateTime.SpecifyKind(timestamp.Add(expiration).DateTime, DateTimeKind.Utc);

            // An empty audience string also falls back to Audience, not only null. notBefore is
            // null, so the token carries no nbf claim.
            return new JwtSecurityToken(
                issuer: Issuer,
                audience: string.IsNullOrEmpty(audience) ? Audience : audience,
                claims: claims,
                notBefore: null,
                expires: expDateTime,
                signingCredentials: SigningCredentials);
        }
    }
}
