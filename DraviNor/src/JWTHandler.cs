/*
 * Issues and checks RS256-signed JWTs for one fixed issuer and audience, and turns their claims
 * into a ReturnToken. MakeJwt signs with the private RSA key held by PrivateSecurityKey.
 * Validation checks the signature against PublicSecurityKey and also checks issuer, audience and
 * lifetime, using the parameters from GetValidationParameters. GetClaims first calls IsValidToken,
 * which logs any failure to a monthly file in the temp folder, and only then validates again to
 * obtain the principal.
 */
using Microsoft.IdentityModel.Tokens;
using System;
using System.Collections.Generic;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using DraviNor.Model;

namespace DraviNor
{
    public class JWTHandler
    {
        private string _issuer, _audience;

        /// <summary>
        /// Both values are written into every token by MakeJwt and required back by
        /// GetValidationParameters, so changing either makes tokens issued earlier fail validation.
        /// </summary>
        public JWTHandler()
        {
            _issuer = "SelnerelAPI";
            _audience = "TWClientPortalUser";
        }

        public string MakeJwt(DateTime creation, DateTime expiration, List<Claim> claims)
        {
            var header = new JwtHeader(
                new SigningCredentials(
                    PrivateSecurityKey.RSAPRIVATEKEY,
                    SecurityAlgorithms.RsaSha256
                )
            );

            // By JwtPayload's argument order, DateTime.Now becomes the not-before time and
            // creation becomes the issued-at time, so the creation argument does not set nbf.
            var payload = new JwtPayload(
                _issuer,
                _audience,
                claims,
                DateTime.Now,
                expiration,
                creation
            );

            var jwtToken = new JwtSecurityToken(header, payload);
            var handler = new JwtSecurityTokenHandler();

            return handler.WriteToken(jwtToken);
        }

        public ClaimsPrincipal GetClaims(string jwtSecurityToken)
        {
            var claimsPrincipal = new ClaimsPrincipal();
            // A token that fails here returns a principal with no identities, and this check is
            // what writes the failure to the log.
            if (!IsValidToken(jwtSecurityToken))
            {
                return claimsPrincipal;
            }
            try
            {
                var handler = new JwtSecurityTokenHandler();
                SecurityToken validatedToken;
                // Validation is repeated to obtain the principal; an exception at this point
                // yields an empty principal without a log entry.
                claimsPrincipal = handler.ValidateToken(jwtSecurityToken, GetValidationParameters(), out validatedToken);
                return claimsPrincipal;
            }
            catch (Exception)
            {
                return new ClaimsPrincipal();
            }
        }

        /// <summary>
        /// Any exception from validation (bad signature, issuer, audience, expiry or malformed
        /// input) yields false after being appended to the log; an entry that cannot be written,
        /// as when another call holds the log, is dropped.
        /// </summary>
        public bool IsValidToken(string authToken)
        {
            try
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                var validations = GetValidationParameters();
                tokenHandler.ValidateToken(authToken, validations, out SecurityToken validatedToken);

                return true;
            }
            catch (Exception ex)
            {
                var errorMessage = new StringBuilder();
                errorMessage.AppendLine(string.Format("**** Error handled ({0})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
                errorMessage.AppendLine("JWTHandler");

                errorMessage.AppendLine("EXCEPTION DETAILS");
                errorMessage.AppendLine("Type: " + ex.GetType().FullName);
                errorMessage.AppendLine("Message: " + ex.Message);
                errorMessage.AppendLine("Source: " + ex.Source);
                errorMessage.AppendLine("Stacktrace: " + ex.StackTrace);

                if (ex.InnerException != null)
                {
                    errorMessage.AppendLine("");
                    errorMessage.AppendLine(ex.InnerException.ToString());
                }

                if (!Directory.Exists(Path.Combine(Path.GetTempPath(), "SELNEREL")))
                    Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "SELNEREL"));

                // Entries go to one file per calendar month, named from the current local year and
                // month, and every failing call in that month appends to it.
                string errPath = Path.Combine(Path.GetTempPath(), "SELNEREL", "Wintax" + DateTime.Now.ToString("_yyyy-MM") + ".err.log");

                try
                {
                    using (StreamWriter sw = new StreamWriter(errPath, append: true))
                    {
                        sw.Write(errorMessage.ToString());
                    }
                }
                catch (IOException)
                {
                }
                return false;
            }
        }

        public TokenValidationParameters GetValidationParameters()
        {
            // The signature is checked against the embedded public key, which must pair with the
            // private key used by MakeJwt, or every token fails here.
            return new TokenValidationParameters()
            {
                ValidateLifetime = true,
                ValidateAudience = true,
                ValidateIssuer = true,

                ValidIssuer = _issuer,
                ValidAudience = _audience,
                IssuerSigningKey = PublicSecurityKey.RSAPUBLICKEY
            };
        }

        /// <summary>
        /// Unrecognised claim types are skipped, and for a repeated type the last value wins.
        /// </summary>
        public ReturnToken MapClaimsToReturnToken(IEnumerable<Claim> claims)
        {
            var token = new ReturnToken();

            foreach (var claim in claims)
            {
                switch (claim.Type)
                {
                    case "iss":
                        token.Issuer = claim.Value;
                        break;
                    case "aud":
                        token.TWUser = claim.Value;
                        break;
                    case "ClientGuid":
                        token.SetClientGuid(claim.Value);
                        break;
                    case "exp":
                        // exp and iat hold Unix seconds, so a value of 3600 maps to one hour past
                        // the Unix epoch, as a DateTime whose Kind is Unspecified though the value
                        // is UTC; a non-numeric value makes long.Parse throw.
                        token.ExpirationUTC = DateTimeOffset.FromUnixTimeSeconds(long.Parse(claim.Value)).DateTime;
                        break;
                    case "iat":
                        token.CreationUTC = DateTimeOffset.FromUnixTimeSeconds(long.Parse(claim.Value)).DateTime;
                        break;
                    default:
                        break;
                }
            }

            return token;
        }
    }
}
