using System;
using System.Security.Cryptography;

namespace Backend.Tests
{
    /// <summary>
    /// Puts a throwaway RSA private key, made for this test run, into JWT_PRIVATE_KEY, where the
    /// secret store stand-in reads it. PublicSecurityKey is never touched.
    /// </summary>
    static class JwtTestKey
    {
        static readonly object sync = new object();

        public static string Ensure()
        {
            lock (sync)
            {
                if (Environment.GetEnvironmentVariable("JWT_PRIVATE_KEY") == null)
                {
                    using (var rsa = RSA.Create(2048))
                    {
                        Environment.SetEnvironmentVariable("JWT_PRIVATE_KEY", rsa.ToXmlString(true));
                    }
                }
                return Environment.GetEnvironmentVariable("JWT_PRIVATE_KEY");
            }
        }
    }
}
