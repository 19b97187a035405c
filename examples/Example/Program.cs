/*
 * Makes each kind of client call once and prints the answer, then writes a paged file and reads it
 * back. The client id EXAMPLE-1, EFIN 123456, program WINTAX and year 2026 are reused from call to
 * call, so each lookup finds what an earlier call stored: the checked user, the downloaded config
 * and the listed acks.
 */
using System;
using System.IO;
using System.Text;
using BaseLibrary;
using MelteNix;
using NorbeVia;

namespace Example
{
    /// <summary>
    /// Uses the libraries as a user would: APIClient against the web API server that
    /// API_SERVER_URL names, then a paged file written and read back.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            var client = APIClient.Instance;
            Console.WriteLine("Echo: " + client.RequestEchoText());

            var added = client.AddUser(new AddUserObject { TW_CLIENT_ID = "EXAMPLE-1", EFIN = "123456", FIRST_NAME = "Ada", LAST_NAME = "Lovelace" });
            Console.WriteLine("Add user: " + added.ResponseCode);
            var user = client.CheckUser("EXAMPLE-1", "123456");
            Console.WriteLine("Checked user: " + user.status + " " + user.User?.FIRST_NAME + " " + user.User?.LAST_NAME + " (PK " + user.A2APK + ")");

            client.UploadConfigFiles(new UploadConfigFilesRequest
            {
                client_id = "EXAMPLE-1",
                sProgramName = "WINTAX",
                DataPaths = new DataPathsObject { currentyear_datafolder = "/data/2026" },
                ERO_blob = Encoding.UTF8.GetBytes("ERO settings")
            });
            // Only the parts whose bCloud flag is set are filled in the answer, and ERO_blob can
            // still be null, which the ?? below turns into an empty string.
            var config = client.DownloadConfigFiles(new DownloadConfigFilesRequest { client_id = "EXAMPLE-1", sProgramName = "WINTAX", bCloudDataPaths = true, bCloudERO = true });
            Console.WriteLine("Downloaded config: data folder " + config.DataPaths?.currentyear_datafolder + ", ERO blob \"" + Encoding.UTF8.GetString(config.ERO_blob ?? new byte[0]) + "\"");

            var sent = client.SendTaxReturn(new SendTaxReturnRequest { SUB_ID = "SUB-0001", EFIN = "123456", sLongTaxYear = "2026", TP_SSN = "111223333", STATUS = "A", UPLOAD_DATE = DateTime.Now });
            Console.WriteLine("Sent return: " + sent.message);
            var acks = client.GetAcks(new GetAcksRequest { efin = "123456", taxYear = "2026", path = "acks" });
            // When acks is null, an empty list takes its place so the loop simply prints nothing.
            foreach (var ack in acks.acks ?? new System.Collections.Generic.List<AckObject>())
            {
                Console.WriteLine("Ack " + ack.subid + ": " + Encoding.UTF8.GetString(ack.data));
            }

            var fileName = Path.Combine(Path.GetTempPath(), "example.paged");
            // The reader below must be given this same key.
            var key = Utilities.NewKey();
            using (var writer = new PagedFileStreamWriter(fileName, CompressionMode.ZLib, key))
            {
                var text = Encoding.UTF8.GetBytes("Hello from a paged file.");
                writer.Write(text, 0, text.Length);
            }
            // The writer's using block has already ended here, so the writer is done with the file
            // before the reader opens it.
            using (var reader = new PagedFileStreamReader(fileName, key))
            {
                Console.WriteLine("Paged file: \"" + new StreamReader(reader).ReadToEnd() + "\", hash ok: " + reader.CheckHash());
            }
        }
    }
}
