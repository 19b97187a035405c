/*
 * Derives a 32-byte key from a password's UTF-8 bytes and a salt, using 50000 PBKDF2 rounds.
 */
using System.Text;

namespace BaseLibrary
{
    public class PasswordHasher
    {

        public static byte[] HashPassword(string passwordString, byte[] salt) {
            return PBKDF2.HashPassword(Encoding.UTF8.GetBytes(passwordString), salt, 50000);
        }
    }
}
