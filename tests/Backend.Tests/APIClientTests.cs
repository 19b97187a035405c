using System;
using System.Data;
using System.IdentityModel.Tokens.Jwt;
using System.IO;
using System.Linq;
using System.Text;
using DraviNor;
using MelteNix;
using NorbeVia;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection are not run in parallel with one another. This keeps
    /// MarkClient, SetPayGoStats and the environment change in the last test from overlapping
    /// another test's calls.
    /// </summary>
    [Collection("api")]
    public class APIClientTests
    {
        readonly ApiServerFixture fixture;
        readonly APIClient client;

        public APIClientTests(ApiServerFixture fixture)
        {
            this.fixture = fixture;
            client = fixture.Client;
        }

        /// <summary>
        /// Year 2026, GOV_CODE FED and station S1 are fixed because GetAckCount and CheckPreAck
        /// below ask for exactly these values. Only the SUB_ID, EFIN, SSN, status and bank product
        /// vary.
        /// </summary>
        static SendTaxReturnRequest Return(string subId, string efin, string ssn, string status = "A", string bank = null)
        {
            return new SendTaxReturnRequest
            {
                SUB_ID = subId, EFIN = efin, TP_SSN = ssn, STATUS = status, BANK_PROD = bank,
                sLongTaxYear = "2026", GOV_CODE = "FED", ERO_STATION_ID = "S1", UPLOAD_DATE = new DateTime(2026, 2, 1)
            };
        }

        static DataTable BankTable(params string[] efins)
        {
            var table = new DataTable("Bank");
            table.Columns.Add("EFIN");
            table.Columns.Add("NAME");
            foreach (var efin in efins)
            {
                table.Rows.Add(efin, "Office " + efin);
            }
            return table;
        }

        [Fact]
        public void RequestEchoText()
        {
            Assert.Equal("SelnerelServerEchoTest", client.RequestEchoText());
            Assert.Equal(APIClient.WebConnectionState.Ok, client.ConnectionState);
        }

        [Fact]
        public void CheckLiveInAllThreeForms()
        {
            Assert.True(client.CheckLive("2026").isEnabled);
            Assert.True(client.CheckLive("2026", "IND", "1040").isEnabled);
            var closed = client.CheckLive("2026", "BUS");
            Assert.False(closed.isEnabled);
            Assert.Contains("2026", closed.reasonDisabled);
            Assert.Contains("BUS", closed.reasonDisabled);
        }

        [Fact]
        public void AddUserGivesEachNewUserAKeyAndRefusesARepeat()
        {
            var first = client.AddUser(new AddUserObject { TW_CLIENT_ID = "ADD-1", EFIN = "100001" });
            var second = client.AddUser(new AddUserObject { TW_CLIENT_ID = "ADD-2", EFIN = "100001" });
            Assert.Equal(APIResponseCode.Ok, first.ResponseCode);
            Assert.False(string.IsNullOrEmpty(first.PK));
            Assert.NotEqual(first.PK, second.PK);
            Assert.Equal(APIResponseCode.Failed, client.AddUser(new AddUserObject { TW_CLIENT_ID = "ADD-1" }).ResponseCode);
        }

        [Fact]
        public void CheckUserFindsAnAddedUserByClientIdAndEfin()
        {
            var added = client.AddUser(new AddUserObject { TW_CLIENT_ID = "CHECK-1", EFIN = "200002", FIRST_NAME = "Ada" });
            // The client id and the EFIN must both match. A2APK is the key that AddUser handed
            // out, and the same id with EFIN 999999 gives NOTFOUND.
            var found = client.CheckUser("CHECK-1", "200002");
            Assert.Equal("OK", found.status);
            Assert.Equal(added.PK, found.A2APK);
            Assert.Equal("Ada", found.User.FIRST_NAME);
            Assert.Equal("NOTFOUND", client.CheckUser("CHECK-1", "999999").status);
        }

        [Fact]
        public void CheckIfPayGoUserIsUnpaidUntilMarked()
        {
            var unpaid = client.CheckIfPayGoUser("PAYGO-1", CheckIfPayGoUserRequest.ProgramType.CORP);
            Assert.False(unpaid.isfulluser);
            Assert.False(unpaid.ispaygouser);
            fixture.Server.MarkClient("PAYGO-1", false, true);
            var marked = client.CheckIfPayGoUser("PAYGO-1", CheckIfPayGoUserRequest.ProgramType.CORP);
            Assert.False(marked.isfulluser);
            Assert.True(marked.ispaygouser);
        }

        [Fact]
        public void GetPayGoStatsIsZeroUntilSet()
        {
            Assert.Equal(0m, client.GetPayGoStats("STATS-1").AVAILABLE_AMOUNT);
            fixture.Server.SetPayGoStats("STATS-1", new GetPayGoStatsResponse { AVAILABLE_AMOUNT = 125.50m, EFILE_RATE = 4.25m });
            var stats = client.GetPayGoStats("STATS-1");
            Assert.Equal(APIResponseCode.Ok, stats.ResponseCode);
            Assert.Equal(125.50m, stats.AVAILABLE_AMOUNT);
            Assert.Equal(4.25m, stats.EFILE_RATE);
        }

        [Fact]
        public void CheckSchemaComparesTheNewestVersionOfTheYear()
        {
            var current = client.CheckSchema("2026", "2.0");
            Assert.True(current.success);
            Assert.Contains("2.1", current.message);
            Assert.False(client.CheckSchema("2026", "3.0").success);
        }

        [Fact]
        public void GetSchemaGivesThePathOfAnExistingSchema()
        {
            var found = client.GetSchema("2026", "FED", "1040", "2.1", "1");
            Assert.Equal(Path.Combine(fixture.DataFolder, "schemas", "FED", "2026", "1040", "2.1"), found.FilePath);
            var missing = client.GetSchema("2026", "FED", "1040", "7.0", "1");
            Assert.Null(missing.FilePath);
            Assert.Contains("not found", missing.Message);
        }

        [Fact]
        public void SendTaxReturnStoresReturnsWithASubmissionId()
        {
            // Returns are stored under their SUB_ID, so a repeated SUB_ID would replace the
            // earlier return. A request with no SUB_ID is refused with success false.
            Assert.True(client.SendTaxReturn(Return("SEND-1", "300003", "111000001")).success);
            var second = client.SendTaxReturn(Return("SEND-2", "300003", "111000002"));
            Assert.True(second.success);
            Assert.Contains("SEND-2", second.message);
            Assert.False(client.SendTaxReturn(new SendTaxReturnRequest { EFIN = "300003" }).success);
        }

        [Fact]
        public void GetAcksListsTheReturnsOfAnEfinWithTheirBankTables()
        {
            // ACK-3 has another EFIN and must not be listed.
            client.SendTaxReturn(Return("ACK-1", "400004", "222000001", "A", "RA"));
            client.SendTaxReturn(Return("ACK-2", "400004", "222000002", "R", "RB"));
            client.SendTaxReturn(Return("ACK-3", "400005", "222000003"));

            var acks = client.GetAcks(new GetAcksRequest { efin = "400004", taxYear = "2026", path = "inbox", GetBankAcks = true });
            // The acks come out in the server dictionary's order, hence the OrderBy before the
            // compare.
            Assert.Equal(new[] { "ACK-1", "ACK-2" }, acks.acks.Select(a => a.subid).OrderBy(s => s));
            Assert.All(acks.acks, a => Assert.Equal("inbox", a.path));
            // Each ack's data is the text "SUB_ID=<id> STATUS=<status>", here "SUB_ID=ACK-2
            // STATUS=R".
            Assert.Contains("STATUS=R", Encoding.UTF8.GetString(acks.acks.Single(a => a.subid == "ACK-2").data));
            var history = acks.DeserializeTable(acks.HistoryTable);
            Assert.Equal(2, history.Rows.Count);
            Assert.Equal("222000001", history.Select("SUB_ID = 'ACK-1'")[0]["TP_SSN"]);
            Assert.Equal("ACK-1", acks.DeserializeTable(acks.RA_Table).Rows[0]["SUB_ID"]);
            Assert.Equal("ACK-2", acks.DeserializeTable(acks.RB_Table).Rows[0]["SUB_ID"]);
            Assert.Equal(0, acks.DeserializeTable(acks.SB_Table).Rows.Count);

            // The ssn filter narrows the result to ACK-2. Without GetBankAcks no bank table is
            // serialized, so RA_Table stays null.
            var one = client.GetAcks(new GetAcksRequest { efin = "400004", taxYear = "2026", ssn = "222000002" });
            Assert.Equal("ACK-2", one.acks.Single().subid);
            Assert.Null(one.RA_Table);
        }

        [Fact]
        public void VerifyAcksNamesSubmissionsItDoesNotKnow()
        {
            client.SendTaxReturn(Return("VERIFY-1", "500005", "333000001"));
            var request = new VerifyAcksRequest { efin = "500005", taxYear = "2026" };
            var table = new DataTable("Acks");
            table.Columns.Add("SUB_ID");
            table.Rows.Add("VERIFY-1");
            request.SerializeTable(table);
            Assert.Equal(APIResponseCode.Ok, client.VerifyAcks(request).ResponseCode);

            table.Rows.Add("VERIFY-404");
            // The table is serialized again after the second row is added, so this request is
            // built from both rows.
            request.SerializeTable(table);
            var failed = client.VerifyAcks(request);
            Assert.Equal(APIResponseCode.Failed, failed.ResponseCode);
            // Only the unknown ids are joined, giving "Unknown SUB_ID: VERIFY-404". DoesNotContain
            // checks that VERIFY-1 is not listed ahead of it.
            Assert.Contains("VERIFY-404", failed.ResponseString);
            Assert.DoesNotContain("VERIFY-1,", failed.ResponseString);
        }

        [Fact]
        public void GetAckCountCountsReturnsByStatus()
        {
            client.SendTaxReturn(Return("COUNT-1", "600006", "444000001", "A"));
            client.SendTaxReturn(Return("COUNT-2", "600006", "444000002", "A"));
            client.SendTaxReturn(Return("COUNT-3", "600006", "444000003", "R"));
            var counts = client.GetAckCount(new GetAckCountRequest { TaxYear = "2026", EFIN = "600006", Station = "S1" }).Deserialize();
            Assert.Equal(2, counts.Rows.Count);
            Assert.Equal(2, counts.Select("STATUS = 'A'")[0]["COUNT"]);
            Assert.Equal(1, counts.Select("STATUS = 'R'")[0]["COUNT"]);
        }

        [Fact]
        public void CheckPreAckFindsAnEarlierReturn()
        {
            client.SendTaxReturn(Return("PREACK-1", "700007", "555000001"));
            // A match needs the SSN, year and GOV_CODE together. The stored FED return gives
            // AlreadyExists for FED, while CA or an unknown SSN gives Success.
            Assert.Equal(PreAckStatus.AlreadyExists, client.CheckPreAck("555000001", "2026", "FED").Status);
            Assert.Equal(PreAckStatus.Success, client.CheckPreAck("555000001", "2026", "CA").Status);
            Assert.Equal(PreAckStatus.Success, client.CheckPreAck("555000009", "2026", "FED").Status);
        }

        [Fact]
        public void SelnerelMessagesTableHasALineARow()
        {
            // Each line of messages.txt in the data folder becomes one MESSAGE row, in file order.
            // Without that file the table would be empty.
            var messages = client.SelnerelMessagesTable();
            Assert.Equal(new[] { "Welcome back.", "Servers are up." }, messages.Rows.Cast<DataRow>().Select(r => (string)r["MESSAGE"]));
        }

        [Fact]
        public void UpdateBankEnrollMergesRowsIntoTheTable()
        {
            // The second call is merged into the stored ENROLL_A table. The tables have no primary
            // key, so DataTable.Merge appends rows instead of matching them, which leaves 800008
            // twice and 800009 once. That makes 2 rows for EFIN 800008.
            Assert.True(client.UpdateBankEnroll(BankTable("800008"), "ENROLL_A"));
            Assert.True(client.UpdateBankEnroll(BankTable("800008", "800009"), "ENROLL_A"));
            var info = client.GetBankInfo("800008", "ENROLL_A");
            Assert.Equal(2, info.DeserializeTable().Rows.Count);
        }

        [Fact]
        public void GetBankInfoGivesTheRowsOfAnEfin()
        {
            // 810001 appears twice, but only the single 810002 row is asked for and returned. A
            // table name that was never stored gives Disabled.
            client.UpdateBankEnroll(BankTable("810001", "810002", "810001"), "ENROLL_B");
            var info = client.GetBankInfo("810002", "ENROLL_B");
            Assert.Equal(BankStatus.OK, info.Status);
            var rows = info.DeserializeTable();
            Assert.Equal("Office 810002", rows.Rows.Cast<DataRow>().Single()["NAME"]);
            Assert.Equal(BankStatus.Disabled, client.GetBankInfo("810002", "NO_SUCH_TABLE").Status);
        }

        [Fact]
        public void ResetBankPasswordLooksInPriorAndCurrentTables()
        {
            client.UpdateBankEnroll(BankTable("820001"), "PRIOR_C");
            client.UpdateBankEnroll(BankTable("820002"), "CURRENT_C");
            Assert.Equal(ResetBankPasswordResponse.ResetBankPasswordStatus.Success, client.ResetBankPassword("820001", "C1", "PRIOR_C", "CURRENT_C").Status);
            Assert.Equal(ResetBankPasswordResponse.ResetBankPasswordStatus.Success, client.ResetBankPassword("820002", "C1", "PRIOR_C", "CURRENT_C").Status);
            Assert.Equal(ResetBankPasswordResponse.ResetBankPasswordStatus.NotFound, client.ResetBankPassword("820003", "C1", "PRIOR_C", "CURRENT_C").Status);
        }

        [Fact]
        public void BankProductApplicationStoresTheTable()
        {
            var request = new BankProductRequest { FromBank = BankProductRequest.Bank.RB, sLongTaxYear = "2026" };
            request.SerializeTable(BankTable("830001", "830002"));
            var response = client.BankProductApplication(request);
            Assert.True(response.success);
            Assert.Contains("2 rows", response.message);
        }

        [Fact]
        public void UploadedConfigFilesComeBackAsAskedFor()
        {
            // Uploads are stored under client_id and sProgramName together, and a later upload for
            // the same pair replaces the earlier one.
            var upload = client.UploadConfigFiles(new UploadConfigFilesRequest
            {
                client_id = "CONFIG-1", sProgramName = "WINTAX",
                DataPaths = new DataPathsObject { currentyear_datafolder = "/data/2026" },
                BillProfile_blob = new byte[] { 1, 2 }, ERO_blob = new byte[] { 3 }, TaxPrep_blob = new byte[] { 4 }
            });
            Assert.Equal(APIResponseCode.Ok, upload.ResponseCode);

            // Only the parts whose flag is set come back, so TaxPrep_blob was uploaded but is null
            // because it was not asked for. Nothing was ever uploaded under CONFIG-1 with CORP, so
            // that download carries no blob.
            var download = client.DownloadConfigFiles(new DownloadConfigFilesRequest { client_id = "CONFIG-1", sProgramName = "WINTAX", bCloudDataPaths = true, bCloudBilling = true, bCloudERO = true });
            Assert.Equal("/data/2026", download.DataPaths.currentyear_datafolder);
            Assert.Equal(new byte[] { 1, 2 }, download.BillProfile_blob);
            Assert.Equal(new byte[] { 3 }, download.ERO_blob);
            Assert.Null(download.TaxPrep_blob);
            Assert.Null(client.DownloadConfigFiles(new DownloadConfigFilesRequest { client_id = "CONFIG-1", sProgramName = "CORP", bCloudERO = true }).ERO_blob);
        }

        [Fact]
        public void CheckUserUpdateIsAllowedOnlyForFullUsers()
        {
            Assert.False(client.CheckUserUpdate("FULL-1", "WINTAX"));
            fixture.Server.MarkClient("FULL-1", true, false);
            Assert.True(client.CheckUserUpdate("FULL-1", "WINTAX"));
        }

        [Fact]
        public void GetUpdateOffersTheNewestFileWhenNewer()
        {
            var newer = client.GetUpdate("WINTAX", "1.0.0", "2026");
            Assert.Equal(UpdateState.OK, newer.Status);
            Assert.Equal("1.2.0", Path.GetFileName(newer.sPatchLocation));
            Assert.Equal(UpdateState.UpToDate, client.GetUpdate("WINTAX", "1.2.0", "2026").Status);
            Assert.Equal(UpdateState.OK, client.GetUpdate("WINTAX", "1.2.0", "2026", true).Status);
            Assert.Equal(UpdateState.Disabled, client.GetUpdate("CORP", "1.0.0", "2026").Status);
        }

        [Fact]
        public void GetLegacyUpdateOffersTheNewestFileWhenNewer()
        {
            var newer = client.GetLegacyUpdate("C1", "5.2", "2026");
            Assert.Equal("5.3", newer.sFileName);
            Assert.Equal(Path.Combine(fixture.DataFolder, "legacy", "2026"), newer.sFilePath);
            var upToDate = client.GetLegacyUpdate("C1", "5.3", "2026");
            Assert.Null(upToDate.sFileName);
            Assert.Null(upToDate.sFilePath);
        }

        [Fact]
        public void GetProgramListGivesTheInstallersOfTheYear()
        {
            // Each installer's file name without extension picks the field s<name>InstallerPath by
            // reflection, so Wintax.exe fills sWintaxInstallerPath and Corp.msi fills
            // sCorpInstallerPath. The field lookup is case-sensitive, and with no Gift file
            // sGiftInstallerPath stays null.
            var list = client.GetProgramList("C1", "2026");
            Assert.Equal("OK", list.status);
            Assert.Equal("Wintax.exe", Path.GetFileName(list.sWintaxInstallerPath));
            Assert.Equal("Corp.msi", Path.GetFileName(list.sCorpInstallerPath));
            Assert.Null(list.sGiftInstallerPath);
        }

        [Fact]
        public void GetPublicIPGivesTheCallersAddress()
        {
            var ip = client.GetPublicIP();
            Assert.Equal("127.0.0.1", ip.PublicIP);
            Assert.True(int.Parse(ip.Port) > 0);
            Assert.True(Math.Abs((DateTime.UtcNow - ip.TimeStamp).TotalMinutes) < 1);
        }

        [Fact]
        public void GetReturnTokenIssuesAJwtForTheClient()
        {
            var response = client.GetReturnToken(new ReturnTokenDetails { CLIENT_ID = "TOKEN-1", E_FILE = true });
            Assert.Equal(APIResponseCode.Ok, response.ResponseCode);
            var token = new JwtSecurityTokenHandler().ReadJwtToken(response.JWT);
            Assert.Equal("True", token.Claims.Single(c => c.Type == "E_FILE").Value);
            var mapped = new JWTHandler().MapClaimsToReturnToken(token.Claims);
            Assert.Equal("TOKEN-1", mapped.GetClientGuid());
            Assert.Equal(TimeSpan.FromHours(1), mapped.ExpirationUTC - mapped.CreationUTC);
        }

        [Fact]
        public async System.Threading.Tasks.Task WithNoServerEachCallGivesItsFailureValue()
        {
            // API_SERVER_URL is set only around the constructor and is restored right after. The
            // offline client is thus built for a port from FreePort, while the variable is left as
            // it was for the other tests.
            var url = Environment.GetEnvironmentVariable("API_SERVER_URL");
            Environment.SetEnvironmentVariable("API_SERVER_URL", "http://127.0.0.1:" + ApiServerFixture.FreePort() + "/api/webapi");
            var offline = new APIClient { UserKey = SharedConstants.DefaultPublicKey, SessionToken = SharedConstants.DefaultPublicToken };
            Environment.SetEnvironmentVariable("API_SERVER_URL", url);
            // Error logs are counted before the failing calls, so the later check proves that
            // those calls added at least one APIClient_*.err.log file in the working directory.
            var logs = Directory.GetFiles(Directory.GetCurrentDirectory(), "APIClient_*.err.log").Length;

            Assert.Equal("", offline.RequestEchoText());
            Assert.Equal(APIClient.WebConnectionState.Bad, offline.ConnectionState);
            Assert.Equal(APIResponseCode.RESPONSE_ERROR, offline.CheckUser("C1", "1").ResponseCode);
            foreach (var live in new[] { offline.CheckLive("2026"), offline.CheckLive("2026", "IND"), offline.CheckLive("2026", "IND", "1040") })
            {
                Assert.False(live.isEnabled);
                Assert.False(string.IsNullOrEmpty(live.reasonDisabled));
            }
            Assert.Equal(APIResponseCode.RESPONSE_ERROR, offline.CheckSchema("2026", "1.0").ResponseCode);
            Assert.Equal(APIResponseCode.RESPONSE_ERROR, offline.GetSchema("2026", "FED", "1040", "1.0", "1").ResponseCode);
            Assert.Equal(APIResponseCode.RESPONSE_ERROR, offline.GetLegacyUpdate("C1", "1.0", "2026").ResponseCode);
            Assert.Equal(APIResponseCode.RESPONSE_ERROR, offline.UploadConfigFiles(new UploadConfigFilesRequest()).ResponseCode);
            Assert.Equal(APIResponseCode.RESPONSE_ERROR, offline.DownloadConfigFiles(new DownloadConfigFilesRequest()).ResponseCode);
            Assert.False(offline.CheckUserUpdate("C1", "WINTAX"));
            Assert.False(offline.UpdateBankEnroll(BankTable("1"), "Bank"));
            Assert.Equal("Failed to connect during SendTaxReturn.", offline.SendTaxReturn(Return("X", "1", "1")).message);
            Assert.False(offline.BankProductApplication(new BankProductRequest()).success);
            Assert.Equal("failed", offline.GetProgramList("C1", "2026").status);
            Assert.Null(offline.SelnerelMessagesTable());
            Assert.Equal(UpdateState.None, offline.GetUpdate("WINTAX", "1.0.0", "2026").Status);
            Assert.Equal(PreAckStatus.Error, offline.CheckPreAck("1", "2026", "FED").Status);
            Assert.Equal(ResetBankPasswordResponse.ResetBankPasswordStatus.Error, offline.ResetBankPassword("1", "C1", "A", "B").Status);
            Assert.True(Directory.GetFiles(Directory.GetCurrentDirectory(), "APIClient_*.err.log").Length > logs);

            // A request is packaged by hand so that APIRequestAsync can be called with its second
            // argument true. It gives null and leaves the state at BadButRetry, with a retry time
            // between 50 and 61 seconds after the call.
            var message = new APIRequestMessage { Key = offline.UserKey, RequestObject = new EchoRequest { textToEcho = "retry" } };
            message.PackageRequest();
            Assert.Null(await offline.APIRequestAsync(message, true));
            Assert.Equal(APIClient.WebConnectionState.BadButRetry, offline.ConnectionState);
            Assert.InRange(offline.ConnectionRetryTime, DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(61));
        }
    }
}
