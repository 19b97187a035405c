// A plain stand-in for the remote web API server that APIClient posts to. It is not the real
// server: it lets the project's code run, and answers from what it was sent, what it stored in
// memory for the life of the process, and the files of a data folder. It listens on 127.0.0.1
// only. Billing answers unpaid: no client is a full or pay-go user and balances are zero, unless a
// test's own call to MarkClient or SetPayGoStats says otherwise.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BaseLibrary;
using DraviNor;
using MelteNix;

namespace Stubs
{
    public class WebApiServer : IDisposable
    {
        public const string DefaultPrefix = "http://127.0.0.1:5080/api/webapi/";

        readonly HttpListener listener = new HttpListener();
        readonly string dataFolder;
        readonly object sync = new object();

        readonly Dictionary<string, AddUserObject> users = new Dictionary<string, AddUserObject>();
        readonly HashSet<string> fullUsers = new HashSet<string>();
        readonly HashSet<string> payGoUsers = new HashSet<string>();
        readonly Dictionary<string, GetPayGoStatsResponse> payGoStats = new Dictionary<string, GetPayGoStatsResponse>();
        readonly Dictionary<string, SendTaxReturnRequest> returns = new Dictionary<string, SendTaxReturnRequest>();
        readonly Dictionary<string, DataTable> tables = new Dictionary<string, DataTable>();
        readonly Dictionary<BankProductRequest.Bank, DataTable> bankProducts = new Dictionary<BankProductRequest.Bank, DataTable>();
        readonly Dictionary<string, UploadConfigFilesRequest> configFiles = new Dictionary<string, UploadConfigFilesRequest>();

        public static void Main(string[] args)
        {
            var prefix = args.Length > 0 ? args[0] : DefaultPrefix;
            var folder = args.Length > 1 ? args[1] : Directory.GetCurrentDirectory();
            using (var server = new WebApiServer(prefix, folder))
            {
                server.Start();
                Console.WriteLine("Web API server stand-in listening on " + prefix + " with data folder " + folder);
                Thread.Sleep(Timeout.Infinite);
            }
        }

        public WebApiServer(string prefix, string dataFolder)
        {
            if (new Uri(prefix).Host != "127.0.0.1")
            {
                throw new ArgumentException("The stand-in listens on 127.0.0.1 only: " + prefix);
            }
            listener.Prefixes.Add(prefix);
            this.dataFolder = dataFolder;
        }

        public void Start()
        {
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await listener.GetContextAsync();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Handle(context);
                }
            });
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// For tests only: marks a client as a full and/or pay-go user.
        /// </summary>
        public void MarkClient(string clientId, bool fullUser, bool payGoUser)
        {
            lock (sync)
            {
                if (fullUser) fullUsers.Add(clientId);
                if (payGoUser) payGoUsers.Add(clientId);
            }
        }

        /// <summary>
        /// For tests only: the amounts and rates GetPayGoStats answers for a client.
        /// </summary>
        public void SetPayGoStats(string clientId, GetPayGoStatsResponse stats)
        {
            lock (sync)
            {
                payGoStats[clientId] = stats;
            }
        }

        void Handle(HttpListenerContext context)
        {
            byte[] answer;
            try
            {
                var body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                var requestMessage = new APIRequestMessage();
                requestMessage.LoadFromByteArray(body.ToArray());
                requestMessage.DecryptData(SharedConstants.DefaultPublicKey);

                var requestStream = new MemoryStream(requestMessage.RequestData);
                var requestType = (APIRequestType)requestStream.ReadInt32Stream();
                var responseMessage = new APIResponseMessage();
                lock (sync)
                {
                    responseMessage.ResponseObject = Answer(requestType, requestStream, context.Request.RemoteEndPoint);
                }
                // A new response object starts as NeverCalled; every answer not marked Failed is Ok.
                if (responseMessage.ResponseObject.ResponseCode == APIResponseCode.NeverCalled)
                {
                    responseMessage.ResponseObject.ResponseCode = APIResponseCode.Ok;
                }
                responseMessage.PackageResponse();
                answer = responseMessage.ResponseData;
                context.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                answer = Encoding.UTF8.GetBytes(ex.Message);
                context.Response.StatusCode = 400;
            }
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(answer, 0, answer.Length);
            context.Response.Close();
        }

        APIResponseObject Answer(APIRequestType requestType, Stream body, IPEndPoint remoteEndPoint)
        {
            switch (requestType)
            {
                case APIRequestType.EchoRequest:
                    return new EchoResponse { textEchoed = Load<EchoRequest>(body).textToEcho };

                case APIRequestType.CheckLiveRequest:
                {
                    var request = Load<CheckLiveRequest>(body);
                    var response = new CheckLiveResponse();
                    response.isEnabled = Directory.Exists(Path.Combine(dataFolder, "live", request.sTaxYear, request.sSubCatType));
                    if (!response.isEnabled)
                    {
                        response.reasonDisabled = "Filing for tax year " + request.sTaxYear + ", category " + request.sSubCatType + " is not live.";
                    }
                    return response;
                }

                case APIRequestType.AddUserRequest:
                {
                    var newUser = Load<AddUserRequest>(body).newUser;
                    if (users.Values.Any(user => user.TW_CLIENT_ID == newUser.TW_CLIENT_ID))
                    {
                        return Failed(new AddUserResponse(), "A user with TW_CLIENT_ID " + newUser.TW_CLIENT_ID + " already exists.");
                    }
                    var pk = Guid.NewGuid().ToString();
                    users[pk] = newUser;
                    return new AddUserResponse { PK = pk };
                }

                case APIRequestType.CheckUserRequest:
                {
                    var request = Load<CheckUserRequest>(body);
                    var found = users.FirstOrDefault(user => user.Value.TW_CLIENT_ID == request.clientId && user.Value.EFIN == request.efin);
                    if (found.Value == null)
                    {
                        return new CheckUserResponse { status = "NOTFOUND" };
                    }
                    return new CheckUserResponse { status = "OK", A2APK = found.Key, User = found.Value };
                }

                case APIRequestType.CheckIfPayGoUserRequest:
                {
                    var request = Load<CheckIfPayGoUserRequest>(body);
                    return new CheckIfPayGoUserResponse { isfulluser = fullUsers.Contains(request.clientId), ispaygouser = payGoUsers.Contains(request.clientId) };
                }

                case APIRequestType.GetPayGoStatsRequest:
                {
                    var request = Load<GetPayGoStatsRequest>(body);
                    return payGoStats.TryGetValue(request.CLIENT_ID, out var stats) ? stats : new GetPayGoStatsResponse();
                }

                case APIRequestType.CheckUserUpdateRequest:
                    return new CheckUserUpdateResponse { bAllowed = fullUsers.Contains(Load<CheckUserUpdateRequest>(body).sClientID) };

                case APIRequestType.SendTaxReturn:
                {
                    var request = Load<SendTaxReturnRequest>(body);
                    if (string.IsNullOrEmpty(request.SUB_ID))
                    {
                        return new SendTaxReturnResponse { success = false, message = "The return has no SUB_ID." };
                    }
                    returns[request.SUB_ID] = request;
                    return new SendTaxReturnResponse { success = true, message = "Return " + request.SUB_ID + " stored." };
                }

                case APIRequestType.GetAcksRequest:
                {
                    var request = Load<GetAcksRequest>(body);
                    var found = returns.Values.Where(r => r.EFIN == request.efin && r.sLongTaxYear == request.taxYear
                        && (string.IsNullOrEmpty(request.subId) || r.SUB_ID == request.subId)
                        && (string.IsNullOrEmpty(request.ssn) || r.TP_SSN == request.ssn)).ToList();
                    var response = new GetAcksResponse();
                    response.acks = found.Select(r => new AckObject
                    {
                        subid = r.SUB_ID,
                        path = request.path,
                        data = Encoding.UTF8.GetBytes("SUB_ID=" + r.SUB_ID + " STATUS=" + r.STATUS)
                    }).ToList();
                    response.SerializeTable(ReturnsTable(found), ref response.HistoryTable);
                    if (request.GetBankAcks)
                    {
                        response.SerializeTable(ReturnsTable(found.Where(r => r.BANK_PROD == "RA")), ref response.RA_Table);
                        response.SerializeTable(ReturnsTable(found.Where(r => r.BANK_PROD == "SB")), ref response.SB_Table);
                        response.SerializeTable(ReturnsTable(found.Where(r => r.BANK_PROD == "RB")), ref response.RB_Table);
                    }
                    return response;
                }

                case APIRequestType.VerifyAcksRequest:
                {
                    var request = Load<VerifyAcksRequest>(body);
                    var unknown = request.DeserializeTable().Rows.Cast<DataRow>()
                        .Select(row => row["SUB_ID"].ToString())
                        .Where(subId => !returns.ContainsKey(subId)).ToList();
                    if (unknown.Count == 0)
                    {
                        return new VerifyAcksResponse();
                    }
                    var why = "Unknown SUB_ID: " + string.Join(", ", unknown);
                    return Failed(new VerifyAcksResponse { ResponseCode = APIResponseCode.Failed, ResponseString = why }, why);
                }

                case APIRequestType.GetAckCountRequest:
                {
                    var request = Load<GetAckCountRequest>(body);
                    var table = new DataTable("AckCount");
                    table.Columns.Add("STATUS");
                    table.Columns.Add("COUNT", typeof(int));
                    var counted = returns.Values.Where(r => r.sLongTaxYear == request.TaxYear && r.EFIN == request.EFIN && r.ERO_STATION_ID == request.Station);
                    foreach (var group in counted.GroupBy(r => r.STATUS))
                    {
                        table.Rows.Add(group.Key, group.Count());
                    }
                    var response = new GetAckCountResponse();
                    response.Serialize(table);
                    return response;
                }

                case APIRequestType.CheckPreAckRequest:
                {
                    var request = Load<CheckPreAckRequest>(body);
                    var exists = returns.Values.Any(r => r.TP_SSN == request.TPSSN && r.sLongTaxYear == request.TaxYear && r.GOV_CODE == request.GovCode);
                    return new CheckPreAckResponse { Status = exists ? PreAckStatus.AlreadyExists : PreAckStatus.Success };
                }

                case APIRequestType.GetMessages:
                {
                    Load<MessagesRequest>(body);
                    var table = new DataTable("Messages");
                    table.Columns.Add("MESSAGE");
                    var messagesFile = Path.Combine(dataFolder, "messages.txt");
                    if (File.Exists(messagesFile))
                    {
                        foreach (var line in File.ReadAllLines(messagesFile))
                        {
                            table.Rows.Add(line);
                        }
                    }
                    var response = new MessagesResponse();
                    response.SerializeTable(table);
                    return response;
                }

                case APIRequestType.UpdateBankEnrollRequest:
                {
                    var request = Load<UpdateBankEnrollRequest>(body);
                    var incoming = request.DeserializeTable();
                    if (tables.TryGetValue(request.sTableName, out var stored))
                    {
                        stored.Merge(incoming);
                    }
                    else
                    {
                        tables[request.sTableName] = incoming;
                    }
                    return new UpdateBankEnrollResponse { Success = true };
                }

                case APIRequestType.GetBankInfoRequest:
                {
                    var request = Load<GetBankInfoRequest>(body);
                    var response = new GetBankInfoResponse();
                    if (!tables.TryGetValue(request.TableName, out var stored))
                    {
                        response.Status = BankStatus.Disabled;
                    }
                    else if (request.Version != "2")
                    {
                        response.Status = BankStatus.VersionMismatch;
                    }
                    else
                    {
                        var result = stored.Clone();
                        foreach (var row in RowsOfEfin(stored, request.EFIN))
                        {
                            result.ImportRow(row);
                        }
                        response.SerializeTable(result);
                        response.Status = BankStatus.OK;
                    }
                    return response;
                }

                case APIRequestType.ResetBankPasswordRequest:
                {
                    var request = Load<ResetBankPasswordRequest>(body);
                    var found = new[] { request.PriorTableName, request.CurrentTableName }
                        .Any(name => name != null && tables.TryGetValue(name, out var table) && RowsOfEfin(table, request.EFIN).Any());
                    return new ResetBankPasswordResponse
                    {
                        Status = found ? ResetBankPasswordResponse.ResetBankPasswordStatus.Success : ResetBankPasswordResponse.ResetBankPasswordStatus.NotFound
                    };
                }

                case APIRequestType.BankProductRequest:
                {
                    var request = Load<BankProductRequest>(body);
                    var table = request.DeserializeTable();
                    bankProducts[request.FromBank] = table;
                    return new BankProductResponse { success = true, message = "Stored " + table.Rows.Count + " rows from " + request.FromBank + "." };
                }

                case APIRequestType.UploadConfigFilesRequest:
                {
                    var request = Load<UploadConfigFilesRequest>(body);
                    configFiles[request.client_id + "/" + request.sProgramName] = request;
                    return new UploadConfigFilesResponse();
                }

                case APIRequestType.DownloadConfigFilesRequest:
                {
                    var request = Load<DownloadConfigFilesRequest>(body);
                    var response = new DownloadConfigFilesResponse();
                    if (configFiles.TryGetValue(request.client_id + "/" + request.sProgramName, out var stored))
                    {
                        if (request.bCloudDataPaths) response.DataPaths = stored.DataPaths;
                        if (request.bCloudBilling) response.BillProfile_blob = stored.BillProfile_blob;
                        if (request.bCloudPreparer) response.TaxPrep_blob = stored.TaxPrep_blob;
                        if (request.bCloudERO) response.ERO_blob = stored.ERO_blob;
                        if (request.bCloudLookupDB) response.LookUpDB_blob = stored.LookUpDB_blob;
                        if (request.bCloudELFTracker) response.ELFTRACKDB_blob = stored.ELFTRACKDB_blob;
                    }
                    return response;
                }

                case APIRequestType.GetSchemaRequest:
                {
                    var request = Load<GetSchemaRequest>(body);
                    var path = Path.Combine(dataFolder, "schemas", request.GovCode, request.Year, request.Program, request.SchemaVersion);
                    if (File.Exists(path) || Directory.Exists(path))
                    {
                        return new GetSchemaResponse { FilePath = path };
                    }
                    return new GetSchemaResponse { Message = "Schema " + request.SchemaVersion + " of " + request.GovCode + " " + request.Program + " " + request.Year + " was not found." };
                }

                case APIRequestType.CheckSchemaRequest:
                {
                    var request = Load<CheckSchemaRequest>(body);
                    var newest = Newest(Entries(Path.Combine(dataFolder, "schemas"))
                        .SelectMany(govFolder => Entries(Path.Combine(govFolder, request.taxYear)))
                        .SelectMany(Entries));
                    if (newest == null)
                    {
                        return new CheckSchemaResponse { success = false, message = "No schema for tax year " + request.taxYear + "." };
                    }
                    return new CheckSchemaResponse
                    {
                        success = VersionOf(newest) >= Version.Parse(request.minVersion),
                        message = "The newest schema version is " + Path.GetFileName(newest) + "."
                    };
                }

                case APIRequestType.GetUpdateRequest:
                {
                    var request = Load<GetUpdateRequest>(body);
                    var folder = Path.Combine(dataFolder, "updates", request.sYear, request.sProgram);
                    if (!Directory.Exists(folder))
                    {
                        return new GetUpdateResponse { Status = UpdateState.Disabled };
                    }
                    var newest = Newest(Directory.GetFiles(folder));
                    if (newest != null && (request.bOverride || VersionOf(newest) > Version.Parse(request.sVersion)))
                    {
                        return new GetUpdateResponse { Status = UpdateState.OK, sPatchLocation = newest };
                    }
                    return new GetUpdateResponse { Status = UpdateState.UpToDate };
                }

                case APIRequestType.GetLegacyUpdateRequest:
                {
                    var request = Load<GetLegacyUpdateRequest>(body);
                    var newest = Newest(Entries(Path.Combine(dataFolder, "legacy", request.sLongTaxYear)).Where(File.Exists));
                    if (newest != null && VersionOf(newest) > Version.Parse(request.sTempVersion))
                    {
                        return new GetLegacyUpdateResponse { sFilePath = Path.GetDirectoryName(newest), sFileName = Path.GetFileName(newest) };
                    }
                    return new GetLegacyUpdateResponse();
                }

                case APIRequestType.GetProgramListRequest:
                {
                    var request = Load<GetProgramListRequest>(body);
                    var response = new GetProgramListResponse { status = "OK" };
                    foreach (var file in Entries(Path.Combine(dataFolder, "installers", request.sYear)))
                    {
                        var field = typeof(GetProgramListResponse).GetField("s" + Path.GetFileNameWithoutExtension(file) + "InstallerPath");
                        field?.SetValue(response, file);
                    }
                    return response;
                }

                case APIRequestType.GetPublicIPRequest:
                    Load<GetPublicIPRequest>(body);
                    return new GetPublicIPResponse
                    {
                        PublicIP = remoteEndPoint.Address.ToString(),
                        Port = remoteEndPoint.Port.ToString(),
                        TimeStamp = DateTime.UtcNow
                    };

                case APIRequestType.GetReturnTokenRequest:
                {
                    var details = Load<GetReturnTokenRequest>(body).TOKEN_DETAILS ?? new ReturnTokenDetails();
                    var claims = new List<Claim>
                    {
                        new Claim("ClientGuid", details.CLIENT_ID ?? ""),
                        new Claim("BUSINESS_RATE", details.BUSINESS_RATE.ToString()),
                        new Claim("INDIVIDUAL_RATE", details.INDIVIDUAL_RATE.ToString()),
                        new Claim("E_FILE", details.E_FILE.ToString()),
                        new Claim("FULL_USER", details.FULL_USER.ToString()),
                    };
                    try
                    {
                        var now = DateTime.UtcNow;
                        return new GetReturnTokenResponse { JWT = new JWTHandler().MakeJwt(now, now.AddHours(1), claims) };
                    }
                    catch (Exception ex)
                    {
                        return Failed(new GetReturnTokenResponse(), "No token could be issued (is JWT_PRIVATE_KEY set?): " + (ex.InnerException ?? ex).Message);
                    }
                }

                default:
                    throw new InvalidDataException("Unknown request type " + requestType);
            }
        }

        static T Load<T>(Stream body) where T : IStreamable, new()
        {
            var request = new T();
            request.LoadFromStream(body);
            return request;
        }

        static APIResponseObject Failed(APIResponseObject response, string why)
        {
            response.ResponseCode = APIResponseCode.Failed;
            response.ResponseString = why;
            return response;
        }

        static DataTable ReturnsTable(IEnumerable<SendTaxReturnRequest> found)
        {
            var table = new DataTable("Returns");
            table.Columns.Add("SUB_ID");
            table.Columns.Add("TP_SSN");
            table.Columns.Add("STATUS");
            table.Columns.Add("UPLOAD_DATE", typeof(DateTime));
            foreach (var r in found)
            {
                table.Rows.Add(r.SUB_ID, r.TP_SSN, r.STATUS, r.UPLOAD_DATE);
            }
            return table;
        }

        static IEnumerable<DataRow> RowsOfEfin(DataTable table, string efin)
        {
            return table.Rows.Cast<DataRow>().Where(row => row["EFIN"].ToString() == efin);
        }

        static string[] Entries(string folder)
        {
            return Directory.Exists(folder) ? Directory.GetFileSystemEntries(folder) : new string[0];
        }

        /// <summary>
        /// The entry whose name is the highest version; names that are not versions are passed over.
        /// </summary>
        static string Newest(IEnumerable<string> paths)
        {
            return paths.Where(path => Version.TryParse(Path.GetFileName(path), out _)).OrderByDescending(VersionOf).FirstOrDefault();
        }

        static Version VersionOf(string path)
        {
            return Version.Parse(Path.GetFileName(path));
        }
    }
}
