// Stand-in for the web API server's secret store, which is not part of this code base. A secret
// is read from the environment variable of the same name; no secret ships in the repository.
using System;

namespace SelnerelWebAPIServerSecrets
{
    public static class SelnerelWebAPIServerSecretService
    {
        public static string GetSecretValue(string name)
        {
            var value = Environment.GetEnvironmentVariable(name);
            if (string.IsNullOrEmpty(value))
            {
                throw new InvalidOperationException("The secret " + name + " is not set in the environment.");
            }
            return value;
        }
    }
}
