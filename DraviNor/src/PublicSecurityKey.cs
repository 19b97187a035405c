/*
 * Builds the RSA verification key once, on first use, from the public key embedded below as an XML
 * RSAKeyValue. JWTHandler uses it for every signature check, so it must be the public half of the
 * key pair loaded by PrivateSecurityKey, or every token MakeJwt signs fails validation.
 */
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Security.Cryptography;
using SelnerelWebAPIServerSecrets;

namespace DraviNor
{
    public static class PublicSecurityKey
    {
        static PublicSecurityKey()
        {
            publicKey = "<RSAKeyValue><Modulus>6F+t+hWEqiuTOsQCqyFYTTtxBFv4BsNJjKNbyYfsh4LwKyNMQtHb8TvHg8fmyu0InFvABZ78VBeY2h5WDuWhIJhiTh5MDjkSpY0URv6MhDlI6NLnTKXo0GsrufQMJdV4tjDjz+OgWoSVD5AIJSvYjsKbc0mzin+osrhv3pmpedSEbgeHC/df1ue1LQN0cht9fw8n1gvFJ7D76j+xyHj+Zq+QBGJYH2x52gMqv0sAeCpg/g7ukqo601si8jFJ/8/QGeYlFttw0t9zegiy2EUiuMkLbmKjZyoto1NIdYdtM2b4EW3k1xxb+xZz0GGB5M4nHOeolt+RPBqLJYK1R8JU2Q==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
            RSA publicKeyRSA = RSA.Create();
            publicKeyRSA.FromXmlString(publicKey);
            RSAPUBLICKEY = new RsaSecurityKey(publicKeyRSA);
        }
        
        public static RsaSecurityKey RSAPUBLICKEY { get; set; }
        private static string publicKey { get; set; }
    }
}
