/*
 * Loads the RSA signing key once, on first use, from the secret store entry JWT_PRIVATE_KEY in XML
 * form; any failure in fetching or parsing is rethrown, so first access fails with a
 * TypeInitializationException.
 */
using System;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Claims;
using System.Security.Cryptography;
using Microsoft.IdentityModel.Tokens;
using SelnerelWebAPIServerSecrets;

namespace DraviNor
{
    public static class PrivateSecurityKey
    {
        static PrivateSecurityKey()
        {
            try
            {
                privateKey = SelnerelWebAPIServerSecretService.GetSecretValue("JWT_PRIVATE_KEY");
                RSA privateKeyRSA = RSA.Create();
                privateKeyRSA.FromXmlString(privateKey);
                RSAPRIVATEKEY = new RsaSecurityKey(privateKeyRSA);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public static RsaSecurityKey RSAPRIVATEKEY { get; set; }
        private static string privateKey { get; set; }        
    }
}
