/*
 * Tests JWTHandler with the RSA key that JwtTestKey.Ensure provides. A signed token is made with
 * two claims and a one-hour lifetime, then checked for its header, issuer, audience and claims.
 * The signature is verified against the key's public half, and the handler's own IsValidToken is
 * shown to refuse the token and log the refusal. The claims are then mapped onto a return token.
 */
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Cryptography;
using DraviNor;
using Microsoft.IdentityModel.Tokens;
using Xunit;

namespace Backend.Tests
{
    public class DraviNorTests
    {
        /// <summary>
        /// Truncated to whole seconds because JWT times are stored in seconds. For example,
        /// 12:00:00.734 becomes 12:00:00, so the times read back compare equal.
        /// </summary>
        static readonly DateTime Creation = new DateTime(DateTime.UtcNow.Ticks / TimeSpan.TicksPerSecond * TimeSpan.TicksPerSecond, DateTimeKind.Utc);

        static string MakeToken()
        {
            JwtTestKey.Ensure();
            var claims = new List<Claim> { new Claim("ClientGuid", "client-42"), new Claim("FULL_USER", "True") };
            return new JWTHandler().MakeJwt(Creation, Creation.AddHours(1), claims);
        }

        [Fact]
        public void MakeJwtSignsWithThePrivateKeyFromTheSecretStore()
        {
            var jwt = MakeToken();
            var token = new JwtSecurityTokenHandler().ReadJwtToken(jwt);
            Assert.Equal("RS256", token.Header.Alg);
            Assert.Equal("SelnerelAPI", token.Issuer);
            Assert.Equal(new[] { "TWClientPortalUser" }, token.Audiences);
            Assert.Equal("client-42", token.Claims.Single(c => c.Type == "ClientGuid").Value);
            Assert.Equal("True", token.Claims.Single(c => c.Type == "FULL_USER").Value);

            // The signature checks out against the public half of the key in JWT_PRIVATE_KEY.
            var rsa = RSA.Create();
            rsa.FromXmlString(JwtTestKey.Ensure());
            var parameters = new JWTHandler().GetValidationParameters();
            // The signing key is swapped for the public half of the test key, so only the
            // signature check against that key decides the result.
            parameters.IssuerSigningKey = new RsaSecurityKey(rsa.ExportParameters(false));
            var principal = new JwtSecurityTokenHandler().ValidateToken(jwt, parameters, out _);
            Assert.Equal("client-42", principal.FindFirst("ClientGuid").Value);
        }

        [Fact]
        public void TokenNotSignedWithThePublicSecurityKeyIsRefusedAndLogged()
        {
            var handler = new JWTHandler();
            var jwt = MakeToken();
            // The log path carries the current month; comparing its length before and after works
            // whether or not the file already exists.
            var log = Path.Combine(Path.GetTempPath(), "SELNEREL", "Wintax" + DateTime.Now.ToString("_yyyy-MM") + ".err.log");
            var before = File.Exists(log) ? new FileInfo(log).Length : 0;

            // The handler's own validation refuses the token, adds to the log, and GetClaims then
            // returns no claims.
            Assert.False(handler.IsValidToken(jwt));
            Assert.True(new FileInfo(log).Length > before);
            Assert.Empty(handler.GetClaims(jwt).Claims);
            // A malformed string gives false rather than an exception.
            Assert.False(handler.IsValidToken("not.a.token"));
        }

        [Fact]
        public void ClaimsMapOntoAReturnToken()
        {
            var token = new JwtSecurityTokenHandler().ReadJwtToken(MakeToken());
            var mapped = new JWTHandler().MapClaimsToReturnToken(token.Claims);
            Assert.Equal("SelnerelAPI", mapped.Issuer);
            Assert.Equal("TWClientPortalUser", mapped.TWUser);
            Assert.Equal("client-42", mapped.GetClientGuid());
            // Equality holds because Creation has no sub-second part.
            Assert.Equal(Creation, mapped.CreationUTC);
            Assert.Equal(Creation.AddHours(1), mapped.ExpirationUTC);
        }
    }
}
