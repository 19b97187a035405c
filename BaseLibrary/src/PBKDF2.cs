/*
 * Produces random salts and PBKDF2 key derivations through Rfc2898DeriveBytes, both sized by
 * Constants.KEY_SIZE.
 */
using System.Security.Cryptography;

namespace BaseLibrary
{
    public class PBKDF2
    {

        public static byte[] GenerateSalt()
        {
            using (var rngCsp = new RNGCryptoServiceProvider())
            {
                // Filled with 32 bytes from the cryptographic random generator.
                byte[] salt = new byte[Constants.KEY_SIZE];
                rngCsp.GetBytes(salt);
                return salt;
            }
        }

        public static byte[] HashPassword(byte[] toBeHashed, byte[] salt, int numberOfRounds)
        {
            // This constructor derives with HMAC-SHA1. The same password bytes, salt and round
            // count always give the same key.
            using (var pbkdf2 = new Rfc2898DeriveBytes(toBeHashed, salt, numberOfRounds))
            {
                // Generate a 32-byte (KEY_SIZE) key.
                return pbkdf2.GetBytes(Constants.KEY_SIZE);
            }
        }
    }
}
