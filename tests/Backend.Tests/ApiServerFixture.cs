/*
 * Builds a temporary data folder of empty directories and small files, starts a WebApiServer on a
 * loopback port found by probing, and takes the APIClient singleton, all in the constructor. The
 * whole tree is written before the server starts, and the environment variable is set before the
 * client instance is taken. xUnit creates one fixture for every test class in the "api" collection
 * and disposes it at the end, which stops the server and deletes the folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using NorbeVia;
using Stubs;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Starts the web API server stand-in in-process on a free 127.0.0.1 port with a data folder
    /// of its own, and points APIClient at it through API_SERVER_URL.
    /// </summary>
    public class ApiServerFixture : IDisposable
    {
        /// <summary>
        /// A new Guid per fixture keeps runs from sharing a folder; Dispose deletes it with
        /// everything under it.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "webapi-" + Guid.NewGuid());
        public readonly WebApiServer Server;
        public readonly APIClient Client;

        public ApiServerFixture()
        {
            JwtTestKey.Ensure();
            // These create empty directories only, one level per path segment; the schema tree
            // mixes two jurisdictions, two years and several version folders.
            Directory.CreateDirectory(Path.Combine(DataFolder, "live", "2026", "IND"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "schemas", "FED", "2026", "1040", "2.1"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "schemas", "CA", "2026", "540", "1.5"));
            Directory.CreateDirectory(Path.Combine(DataFolder, "schemas", "FED", "2025", "1040", "9.0"));
            // Each file holds its own relative path as its text, so a test can tell which file
            // came back.
            WriteFile("updates/2026/WINTAX/1.0.0");
            WriteFile("updates/2026/WINTAX/1.2.0");
            WriteFile("legacy/2026/5.1");
            WriteFile("legacy/2026/5.3");
            WriteFile("installers/2026/Wintax.exe");
            WriteFile("installers/2026/Corp.msi");
            File.WriteAllLines(Path.Combine(DataFolder, "messages.txt"), new[] { "Welcome back.", "Servers are up." });

            var url = "http://127.0.0.1:" + FreePort() + "/api/webapi";
            // The server gets the URL with a trailing slash, while the environment variable gets
            // it without one.
            Server = new WebApiServer(url + "/", DataFolder);
            Server.Start();
            Environment.SetEnvironmentVariable("API_SERVER_URL", url);
            Client = APIClient.Instance;
        }

        /// <summary>
        /// Missing parent directories are created first, so nested paths need no earlier setup.
        /// </summary>
        void WriteFile(string relativePath)
        {
            var path = Path.Combine(DataFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, relativePath);
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick an unused port, which is read back from
        /// LocalEndpoint; the probe is then stopped so the server can bind that port.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public void Dispose()
        {
            // The server is disposed before the recursive delete, so it is no longer running while
            // its folder is removed.
            Server.Dispose();
            Directory.Delete(DataFolder, true);
        }
    }

    /// <summary>
    /// Test classes marked with [Collection("api")] share this one ApiServerFixture instance and do
    /// not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("api")]
    public class ApiCollection : ICollectionFixture<ApiServerFixture>
    {
    }
}
