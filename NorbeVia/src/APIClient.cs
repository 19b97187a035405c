/*
 * Wraps a binary, POST-based web API behind one blocking call per operation. Each public operation
 * fills a typed request object, has GetRequestMessage attach the current key and token and package
 * it, sends the packed bytes through APIRequestAsync or APIRequestAsyncV2, then unpacks the reply
 * into a typed response object it created up front and returns that object. The two transport
 * methods share instance state with their callers: ConnectionState, the retry counters and, for
 * the V2 path, the last HttpResponseMessage. That state must be read right after each call,
 * because the next request overwrites it. Failures never surface as exceptions from the transport;
 * instead each operation writes its own failure marker into the response it returns.
 */
using System;
using System.Data;
using System.Text;
using System.Threading.Tasks;
using ModernHttpClient;
using MelteNix;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http;
using System.IO;

namespace NorbeVia
{
    /// <summary>
    /// One client holds connection state, credentials and a single reused HttpClient. Because
    /// request results are passed through instance fields, calls that overlap on the same instance
    /// read each other's state.
    /// </summary>
    public class APIClient
    {
        /// <summary>
        /// Last HTTP response seen by APIRequestAsyncV2, or null when that call threw before a
        /// response arrived. The V2 callers test it for null and for status 200 to decide between
        /// unpacking and reporting an error.
        /// </summary>
        private HttpResponseMessage _HttpResponseMessage;
        /// <summary>
        /// Outcome of the most recent transport call. Success sets Ok, a caught exception sets Bad,
        /// or BadButRetry when the caller allowed retry.
        /// </summary>
        public enum WebConnectionState
        {
            Unknown = 0,
            Ok = 1,
            BadButRetry = 2,
            ForcedOff = 3,
            Bad = 4,
        };
        /// <summary>
        /// Checked by every operation right after its blocking transport call; a stale value from
        /// an earlier call would be misread, so it must be read before another request starts.
        /// </summary>
        public WebConnectionState ConnectionState;
        /// <summary>
        /// Time set after a retry-allowed failure, spaced by connectionFailCount: one minute per
        /// failure up to five, then a flat ten minutes.
        /// </summary>
        public DateTime ConnectionRetryTime;
        /// <summary>
        /// Consecutive retry-allowed failures. It is reset to 0 on any successful send and only
        /// rises in the retry branch, so a plain Bad failure leaves it unchanged.
        /// </summary>
        private int connectionFailCount;
        /// <summary>
        /// Copied into every outgoing message by GetRequestMessage and again by the transport
        /// methods, so changing it affects all later requests.
        /// </summary>
        public byte[] UserKey { get; set; }
        public Guid SessionToken { get; set; }

        /// <summary>
        /// Selects the target server for every request through ServerURL; it is read per request,
        /// so flipping it redirects the next call without rebuilding the client.
        /// </summary>
        public bool bDevMode;
        public string ServerURL { get { return bDevMode ? serverURLDEV : serverURL; } }

        /// <summary>
        /// The environment variable is read once, when the instance's fields are initialized, so
        /// changing it later has no effect on an existing client. When it is unset, the built-in
        /// default address is used.
        /// </summary>
        private string serverURL = Environment.GetEnvironmentVariable("API_SERVER_URL") ?? "https://api.service.example/api/webapi";
        private string serverURLDEV = "https://api-dev.service.example/api/webapi";

        /// <summary>
        /// Backing field for the lazily created shared client returned by Instance.
        /// </summary>
        private static APIClient _instance;

        public APIClient()
        {
        }

        /// <summary>
        /// Lazily creates the shared client on first access. The public constructor can still
        /// create other instances; those are not seeded with the default key and token.
        /// </summary>
        public static APIClient Instance
        {
            get
            {
                // The check and the creation are not locked, so the first access is expected from
                // one thread at a time.
                if (_instance == null)
                {
                    _instance = new APIClient();
                    // Seeds credentials only on creation; later assignments to UserKey or
                    // SessionToken on the shared instance persist for every caller.
                    _instance.UserKey = SharedConstants.DefaultPublicKey;
                    _instance.SessionToken = SharedConstants.DefaultPublicToken;
                }
                return _instance;
            }

        }

        /// <summary>
        /// Round-trips a fixed text through the server and returns what came back. A transport
        /// failure or a non-200 status returns an empty string. Any exception in packing or
        /// unpacking is logged to a file and answered with the default text of a fresh
        /// EchoResponse.
        /// </summary>
        public string RequestEchoText()
        {
            try
            {
                var echoRequestObj = new EchoRequest();
                echoRequestObj.textToEcho = "SelnerelServerEchoTest";
                var requestMessage = GetRequestMessage(echoRequestObj);
                var echoResponseObj = new EchoResponse();
                APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = echoResponseObj };
                // Blocks on the task; the transport catches its own exceptions, so the failure is
                // reported through ConnectionState and _HttpResponseMessage rather than thrown
                // here.
                var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
                // Three cases count as failure: an exception (state Bad), no response object at
                // all, or any status other than 200, including redirects and 204.
                if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    return "";
                }
                responseMessage.UnpackResponse(returnResult);
                return echoResponseObj.textEchoed;
            }
            catch (Exception Ex)
            {
                WriteException(Ex);
                // Recovery path is reached only for exceptions outside the transport, such as
                // packing or unpacking errors, since the transport itself never throws.
                return new EchoResponse().textEchoed;
            }
        }

        /// <summary>
        /// Asks the server about a client for a given program. Unlike RequestEchoText there is no
        /// try/catch here, so packing or unpacking exceptions propagate to the caller. The returned
        /// object is the same one attached to responseMessage, so results arrive only through what
        /// unpacking writes into it.
        /// </summary>
        public CheckIfPayGoUserResponse CheckIfPayGoUser(string sClientID, CheckIfPayGoUserRequest.ProgramType program)
        {
            // Send the command
            var checkIfPayGoUserRequestObj = new CheckIfPayGoUserRequest();
            checkIfPayGoUserRequestObj.clientId = sClientID;
            checkIfPayGoUserRequestObj.program = program;
            var requestMessage = GetRequestMessage(checkIfPayGoUserRequestObj);
            var checkIfPayGoUserResponseObj = new CheckIfPayGoUserResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = checkIfPayGoUserResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            // On failure the server is never asked again; the caller sees RESPONSE_ERROR in
            // ResponseCode and must check it before trusting other fields.
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                checkIfPayGoUserResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return checkIfPayGoUserResponseObj;
        }

        /// <summary>
        /// Same send, check and unpack sequence as CheckIfPayGoUser, keyed only by client ID.
        /// </summary>
        public GetPayGoStatsResponse GetPayGoStats(string sClientID)
        {
            // Send the command
            var getPayGoStatsRequestObj = new GetPayGoStatsRequest();
            getPayGoStatsRequestObj.CLIENT_ID = sClientID;
            var requestMessage = GetRequestMessage(getPayGoStatsRequestObj);
            var getPayGoStatsResponseObj = new GetPayGoStatsResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = getPayGoStatsResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                getPayGoStatsResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return getPayGoStatsResponseObj;

        }
        /// <summary>
        /// Three overloads build the same request with one, two or three fields set; fields a
        /// shorter overload does not set keep their defaults.
        /// </summary>
        public CheckLiveResponse CheckLive(string sTaxYear)
        {
            // Send the command
            var checkLiveRequestObj = new CheckLiveRequest();
            checkLiveRequestObj.sTaxYear = sTaxYear;
            var requestMessage = GetRequestMessage(checkLiveRequestObj);
            var checkLiveResponseObj = new CheckLiveResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = checkLiveResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // This operation reports failure by marking the feature disabled with a fixed
                // reason, rather than through a response code, so callers that only read isEnabled
                // treat an unreachable server as disabled.
                checkLiveResponseObj.isEnabled = false;
                checkLiveResponseObj.reasonDisabled = "Failed to get a response checking the status of the server.";
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return checkLiveResponseObj;
        }

        /// <summary>
        /// Adds the sub-category to the request; the failure handling matches the single-argument
        /// overload.
        /// </summary>
        public CheckLiveResponse CheckLive(string sTaxYear, string sSubCatType)
        {
            // Send the command
            var checkLiveRequestObj = new CheckLiveRequest();
            checkLiveRequestObj.sTaxYear = sTaxYear;
            checkLiveRequestObj.sSubCatType = sSubCatType;
            var requestMessage = GetRequestMessage(checkLiveRequestObj);
            var checkLiveResponseObj = new CheckLiveResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = checkLiveResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                checkLiveResponseObj.isEnabled = false;
                checkLiveResponseObj.reasonDisabled = "Failed to get a response checking the status of the server.";
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return checkLiveResponseObj;
        }

        /// <summary>
        /// Most specific overload, which also sets the return type.
        /// </summary>
        public CheckLiveResponse CheckLive(string sTaxYear, string sSubCatType, string sReturnType)
        {
            // Send the command
            CheckLiveRequest checkLiveRequestObj = new CheckLiveRequest();
            checkLiveRequestObj.sTaxYear = sTaxYear;
            checkLiveRequestObj.sSubCatType = sSubCatType;
            checkLiveRequestObj.sReturnType = sReturnType;
            var requestMessage = GetRequestMessage(checkLiveRequestObj);
            var checkLiveResponseObj = new CheckLiveResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = checkLiveResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                checkLiveResponseObj.isEnabled = false;
                checkLiveResponseObj.reasonDisabled = "Failed to get a response checking the status of the server.";
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return checkLiveResponseObj;
        }
        /// <summary>
        /// Checks a client ID paired with the EFIN value; a failure is reported as RESPONSE_ERROR.
        /// </summary>
        public CheckUserResponse CheckUser(string sClientID, string sEFIN)
        {
            // Send the command
            var checkUserRequestObj = new CheckUserRequest();
            checkUserRequestObj.clientId = sClientID;
            checkUserRequestObj.efin = sEFIN;
            var requestMessage = GetRequestMessage(checkUserRequestObj);
            var checkUserResponseObj = new CheckUserResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = checkUserResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                checkUserResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return checkUserResponseObj;
        }

        /// <summary>
        /// Sends the supplied user object wrapped in an AddUserRequest; the object itself is passed
        /// through as given.
        /// </summary>
        public AddUserResponse AddUser(AddUserObject newUser)
        {
            var addUserRequestObj = new AddUserRequest();
            addUserRequestObj.newUser = newUser;
            var requestMessage = GetRequestMessage(addUserRequestObj);
            var addUserResponseObj = new AddUserResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = addUserResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                addUserResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return addUserResponseObj;

        }
        /// <summary>
        /// Uses the older transport, which keeps no HTTP response, so only the exception state is
        /// checked.
        /// </summary>
        public CheckSchemaResponse CheckSchema(string sTaxYear, string sMinVersion)
        {
            // Send the command
            var checkSchemaRequestObj = new CheckSchemaRequest();
            checkSchemaRequestObj.taxYear = sTaxYear;
            checkSchemaRequestObj.minVersion = sMinVersion;
            var requestMessage = GetRequestMessage(checkSchemaRequestObj);
            var checkSchemaResponseObj = new CheckSchemaResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = checkSchemaResponseObj };
            // APIRequestAsync returns the body whatever the HTTP status, so a non-200 reply with a
            // body goes on to be unpacked.
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            // Only a thrown exception is treated as failure here; a server error status is not
            // distinguished on this path.
            if (ConnectionState == WebConnectionState.Bad)
            {
                checkSchemaResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return checkSchemaResponseObj;
        }

        /// <summary>
        /// Sends a caller-built request; failure is reported through success and message rather
        /// than a response code.
        /// </summary>
        public SendTaxReturnResponse SendTaxReturn(SendTaxReturnRequest sendTaxReturnRequest)
        {
            var requestMessage = GetRequestMessage(sendTaxReturnRequest);
            var sendTaxReturnResponseObj = new SendTaxReturnResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = sendTaxReturnResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                sendTaxReturnResponseObj.success = false;
                // Example: a 500 status gives the Internal Server Error message; a 404, or no
                // response because the send threw, gives the connect-failure message.
                sendTaxReturnResponseObj.message = _HttpResponseMessage != null && _HttpResponseMessage.StatusCode == System.Net.HttpStatusCode.InternalServerError ? "Failed during SendTaxReturn (Internal Server Error)" : "Failed to connect during SendTaxReturn.";
                return sendTaxReturnResponseObj;
            }
            responseMessage.UnpackResponse(returnResult);
            return sendTaxReturnResponseObj;
        }
        /// <summary>
        /// Same pattern as GetAcks, returning RESPONSE_ERROR early when the V2 checks fail.
        /// </summary>
        public GetAckCountResponse GetAckCount(GetAckCountRequest request)
        {
            var requestMessage = GetRequestMessage(request);
            var responseObj = new GetAckCountResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = responseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call

            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                responseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
                return responseObj;
            }
            responseMessage.UnpackResponse(returnResult);
            return responseObj;
        }

        /// <summary>
        /// Early return on failure keeps the unpack step from running on a null or error body.
        /// </summary>
        public GetAcksResponse GetAcks(GetAcksRequest getAcksRequest)
        {
            var requestMessage = GetRequestMessage(getAcksRequest);
            var getAcksResponseObj = new GetAcksResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = getAcksResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                getAcksResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
                return getAcksResponseObj;
            }
            responseMessage.UnpackResponse(returnResult);
            return getAcksResponseObj;
        }

        /// <summary>
        /// The parameter is a VerifyAcksRequest despite its name; it is packaged as given.
        /// </summary>
        public VerifyAcksResponse VerifyAcks(VerifyAcksRequest getAcksRequest)
        {
            var requestMessage = GetRequestMessage(getAcksRequest);
            var verifyAcksResponseObj = new VerifyAcksResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = verifyAcksResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if(ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                verifyAcksResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
                return verifyAcksResponseObj;
            }
            responseMessage.UnpackResponse(returnResult);
            return verifyAcksResponseObj;
        }

        /// <summary>
        /// Builds the request with a fixed Version value alongside the EFIN and table name supplied
        /// by the caller.
        /// </summary>
        public GetBankInfoResponse GetBankInfo(string sEFIN, string sTableName)
        {
            GetBankInfoRequest getBankInfoRequest = new GetBankInfoRequest() { EFIN=sEFIN, Version="2", TableName=sTableName };
            var requestMessage = GetRequestMessage(getBankInfoRequest);
            var getBankInfoResponseObj = new GetBankInfoResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = getBankInfoResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                getBankInfoResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
                return getBankInfoResponseObj;
            }
            responseMessage.UnpackResponse(returnResult);
            return getBankInfoResponseObj;
        }

        /// <summary>
        /// Wraps the caller's token details in a request; a failure returns RESPONSE_ERROR without
        /// unpacking.
        /// </summary>
        public GetReturnTokenResponse GetReturnToken(ReturnTokenDetails tokenDetails)
        {
            GetReturnTokenRequest getReturnTokenRequest = new GetReturnTokenRequest() { TOKEN_DETAILS = tokenDetails };
            var requestMessage = GetRequestMessage(getReturnTokenRequest);
            var getReturnTokenResponseObj = new GetReturnTokenResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = getReturnTokenResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                getReturnTokenResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
                return getReturnTokenResponseObj;
            }
            responseMessage.UnpackResponse(returnResult);
            return getReturnTokenResponseObj;
        }



        /// <summary>
        /// Sends the prior and current table names together in one request; a failure is reported
        /// through the response's own status enum.
        /// </summary>
        public ResetBankPasswordResponse ResetBankPassword(string sEFIN, string sClientID, string sPriorName, string sCurrentName)
        {
            ResetBankPasswordRequest rbpRequest = new ResetBankPasswordRequest() { EFIN = sEFIN,ClientID = sClientID,
                                                   PriorTableName = sPriorName, CurrentTableName = sCurrentName };
            var requestMessage = GetRequestMessage(rbpRequest);
            var rbpResponse = new ResetBankPasswordResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = rbpResponse };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // Error is set only when the transport fails; otherwise the status comes from the
                // unpacked reply.
                rbpResponse.Status = ResetBankPasswordResponse.ResetBankPasswordStatus.Error;
                return rbpResponse;
            }
            responseMessage.UnpackResponse(returnResult);
            return rbpResponse;
        }

        /// <summary>
        /// On failure the status string is set to the literal failed; callers compare that text
        /// rather than a response code.
        /// </summary>
        public GetProgramListResponse GetProgramList(string sClientId, string sYear)
        {
            GetProgramListRequest getProgramRequest = new GetProgramListRequest() { sClientId = sClientId, sYear = sYear };
            var requestMessage = GetRequestMessage(getProgramRequest);
            var getProgramResponse = new GetProgramListResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = getProgramResponse };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                getProgramResponse.status = "failed";
                return getProgramResponse;
            }
            responseMessage.UnpackResponse(returnResult);
            
            return getProgramResponse;
        }
        /// <summary>
        /// Sends an empty request; the answer comes from the server, not from local network
        /// inspection.
        /// </summary>
        public GetPublicIPResponse GetPublicIP()
        {
            var getPublicIPRequestObj = new GetPublicIPRequest();
            var requestMessage = GetRequestMessage(getPublicIPRequestObj);
            var getPublicIPResponseObj = new GetPublicIPResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = getPublicIPResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                getPublicIPResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return getPublicIPResponseObj;
        }

        /// <summary>
        /// Bank is optional and defaults to null, which is placed into the request unchanged.
        /// </summary>
        public CheckPreAckResponse CheckPreAck(string TPSSN, string TaxYear, string GovCode, string Bank = null)
        {
            var checkPreAckRequest = new CheckPreAckRequest();
            checkPreAckRequest.TPSSN = TPSSN;
            checkPreAckRequest.TaxYear = TaxYear;
            checkPreAckRequest.GovCode = GovCode;
            checkPreAckRequest.Bank = Bank;

            var requestMessage = GetRequestMessage(checkPreAckRequest);
            var checkPreAckResponse = new CheckPreAckResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = checkPreAckResponse };
            // Older transport: the HTTP status is not kept, so only an exception marks failure.
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            if(ConnectionState == WebConnectionState.Bad)
            {
                // Failure uses the PreAckStatus enum rather than ResponseCode.
                checkPreAckResponse.Status = PreAckStatus.Error;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            
            return checkPreAckResponse;
        }

        /// <summary>
        /// Maps the Version and Internal parameters onto SchemaVersion and InternalVersion in the
        /// request.
        /// </summary>
        public GetSchemaResponse GetSchema(string Year, string GovCode, string Program, string Version, string Internal)
        {
            var getSchemaRequest = new GetSchemaRequest();
            getSchemaRequest.Year = Year;
            getSchemaRequest.GovCode = GovCode;
            getSchemaRequest.Program = Program;
            getSchemaRequest.SchemaVersion = Version;
            getSchemaRequest.InternalVersion = Internal;

            var requestMessage = GetRequestMessage(getSchemaRequest);
            var getSchemaResponse = new GetSchemaResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = getSchemaResponse };
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad)
            {
                getSchemaResponse.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            
            return getSchemaResponse;
        }
        /// <summary>
        /// Failure sets success to false with a generic message, as SendTaxReturn does, but without
        /// telling a server error apart from no connection.
        /// </summary>
        public BankProductResponse BankProductApplication(BankProductRequest bankProductRequest)
        {
            var requestMessage = GetRequestMessage(bankProductRequest);
            var bankProductResponseObj = new BankProductResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = bankProductResponseObj };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                bankProductResponseObj.success = false;
                bankProductResponseObj.message = "Failed to get a response.";
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return bankProductResponseObj;
        }

        /// <summary>
        /// Collapses the reply to a bool: false means either a transport exception or a server
        /// answer of not allowed, so the two cannot be told apart here.
        /// </summary>
        public bool CheckUserUpdate(string sClientID, string sProgram)
        {
            CheckUserUpdateRequest cuURequest = new CheckUserUpdateRequest()
            {
                sClientID = sClientID,
                sProgram = sProgram
            };

            var requestMessage = GetRequestMessage(cuURequest);
            CheckUserUpdateResponse cuUResponse = new CheckUserUpdateResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = cuUResponse };
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            // Only an exception returns false early; any HTTP reply, whatever its status, is
            // unpacked and decides the result.
            if (ConnectionState == WebConnectionState.Bad)
            {
                return false;
            }
            responseMessage.UnpackResponse(returnResult);

            return cuUResponse.bAllowed;
        }

        /// <summary>
        /// bOverride defaults to false and is sent as is; on failure Status is set to None, so
        /// callers see no update instead of an error.
        /// </summary>
        public GetUpdateResponse GetUpdate(string sProgram, string sVersion, string sYear, bool bOverride = false)
        {
            GetUpdateRequest guRequest = new GetUpdateRequest()
            {
                sProgram = sProgram,
                sVersion = sVersion,
                sYear = sYear,
                bOverride = bOverride
            };

            var requestMessage = GetRequestMessage(guRequest);
            GetUpdateResponse guResponse = new GetUpdateResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = guResponse };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                guResponse.Status = UpdateState.None;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return guResponse;
        }

        /// <summary>
        /// Uses the older transport; on failure it sets RESPONSE_ERROR and skips unpacking.
        /// </summary>
        public GetLegacyUpdateResponse GetLegacyUpdate(string sClientID, string sTempVersion, string sLongTaxYear)
        {
            GetLegacyUpdateRequest lURequest = new GetLegacyUpdateRequest()
            {
                sClientID = sClientID,
                sTempVersion = sTempVersion,
                sLongTaxYear = sLongTaxYear
            };

            var requestMessage = GetRequestMessage(lURequest);
            GetLegacyUpdateResponse luResponse = new GetLegacyUpdateResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = luResponse };
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad)
            {
                luResponse.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }

            return luResponse;
        }

        /// <summary>
        /// Returns true only when the reply unpacks with Success set; an exception gives false.
        /// </summary>
        public bool UpdateBankEnroll(DataTable Record, string TableName)
        {
            var request = new UpdateBankEnrollRequest()
            {
                sTableName = TableName
            };
            // The table is serialized into the request before GetRequestMessage packages it, so
            // this step must stay ahead of that call.
            request.SerializeTable(Record);

            var requestMessage = GetRequestMessage(request);
            UpdateBankEnrollResponse beResponse = new UpdateBankEnrollResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = beResponse };
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad)
            {
                return false;
            }
            responseMessage.UnpackResponse(returnResult);

            return beResponse.Success;
        }

        /// <summary>
        /// Older transport; failure is judged only by ConnectionState.
        /// </summary>
        public UploadConfigFilesResponse UploadConfigFiles(UploadConfigFilesRequest request)
        {
            var requestMessage = GetRequestMessage(request);
            var configFilesResponseObj = new UploadConfigFilesResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = configFilesResponseObj };
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad)
            {
                configFilesResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return configFilesResponseObj;
        }

        /// <summary>
        /// Same shape as UploadConfigFiles with the download request and response types.
        /// </summary>
        public DownloadConfigFilesResponse DownloadConfigFiles(DownloadConfigFilesRequest request)
        {
            var requestMessage = GetRequestMessage(request);
            var configFilesResponseObj = new DownloadConfigFilesResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = configFilesResponseObj };
            var returnResult = APIRequestAsync(requestMessage).Result;   // Synchronous I/O call
            if (ConnectionState == WebConnectionState.Bad)
            {
                configFilesResponseObj.ResponseCode = APIResponseCode.RESPONSE_ERROR;
            }
            else
            {
                responseMessage.UnpackResponse(returnResult);
            }
            return configFilesResponseObj;
        }

        /// <summary>
        /// Stamps the current UserKey and SessionToken onto a new message and packages it right
        /// away, so the request object must be fully filled before this call.
        /// </summary>
        private APIRequestMessage GetRequestMessage(APIRequestObject requestObject)
        {
            var requestMessage = new APIRequestMessage
            {
                Key = UserKey,
                Token = SessionToken,
                RequestObject = requestObject
            };
            // Packaging happens here, once; the transport methods send the resulting RequestData.
            requestMessage.PackageRequest();
            return requestMessage;
        }

        /// <summary>
        /// Lazily creates one HttpClient with the platform message handler from ModernHttpClient
        /// and reuses it for every request this instance sends.
        /// </summary>
        HttpClient httpClient
        {
            get
            {
                if (_httpClient == null)
                {
                    _httpClient = new HttpClient(new NativeMessageHandler());
                }

                return _httpClient;
            }
        }

        HttpClient _httpClient;

        public DataTable SelnerelMessagesTable(string Type = "")
        {
            // The Type argument is sent in the request field as given; with the default it is an
            // empty string.
            MessagesRequest messageRequest = new MessagesRequest()
            {
                NotUsedAtThisTime = Type,
            };

            var requestMessage = GetRequestMessage(messageRequest);
            var messageResponse = new MessagesResponse();
            APIResponseMessage responseMessage = new APIResponseMessage { ResponseObject = messageResponse };
            var returnResult = APIRequestAsyncV2(requestMessage).Result;   // Synchronous I/O call

            if (ConnectionState == WebConnectionState.Bad || _HttpResponseMessage == null || _HttpResponseMessage.StatusCode != System.Net.HttpStatusCode.OK)
            {
                // Returns null on any V2 failure, so callers must null-check before using the
                // table.
                return null;
            }
            

            responseMessage.UnpackResponse(returnResult);
            // Converts the unpacked response into a DataTable.
            return messageResponse.DeserializeTable();
        }

        // Make an HTTP POST call, sending the APIRequestMessage serialized requestObject
        // The response data represents an APIResponseMessage object, which contains a serialized APIResponseObject
        // in the APIResponseMessage.responseObject field. APIResponseObject is a base class for the actual response class, for example
        // CheckIfPayGoUserResponse. Because of this, the caller must handle unwrapping responseObject into the correct object type on its own.
        //
        public async Task<byte[]> APIRequestAsync(APIRequestMessage apiRequestMessage, bool bOkToRetry = false)
        {
            // Stays null if anything below throws, which is what callers receive on failure.
            byte[] responseData = null;
            try
            {
                // Set the Token and key to the current value, since these can be changed.
                apiRequestMessage.Token = SessionToken;
                apiRequestMessage.Key = UserKey;

                // Every request is a POST to ServerURL, evaluated now, so the bDevMode setting at
                // send time picks the target.
                var request = new HttpRequestMessage(HttpMethod.Post, ServerURL);
                var content = new ByteArrayContent(apiRequestMessage.RequestData);
                request.Content = content;
                // Body is sent as raw bytes with an explicit length equal to the packed data's
                // size.
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Headers.ContentLength = apiRequestMessage.RequestData.Length;
                // ConfigureAwait(false) lets the continuation run on a pool thread instead of the
                // captured context, which matters because every caller blocks on .Result.
                var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                responseData = await response.Content.ReadAsByteArrayAsync();
                // Reached only after a body has been read, whatever its HTTP status; the status
                // code is not inspected on this path.
                ConnectionState = WebConnectionState.Ok;
                connectionFailCount = 0;
            }
            catch (Exception)
            {
                // Every wrapper shown calls with the default false, so any exception there sets
                // Bad.
                if (bOkToRetry)
                {
                    ConnectionState = WebConnectionState.BadButRetry;
                    ++connectionFailCount;
                    // Backoff grows one minute per failure. Example: a third consecutive failure
                    // sets the retry time three minutes ahead, and a sixth or later sets it ten
                    // minutes ahead.
                    if (connectionFailCount <= 5)
                    {
                        ConnectionRetryTime = DateTime.Now + new TimeSpan(0, connectionFailCount, 0);
                    }
                    else
                    {
                        ConnectionRetryTime = DateTime.Now + new TimeSpan(0, 10, 0);
                    }
                }
                else
                {
                    // The fail count is left as it was, so a later retry-allowed failure continues
                    // from the earlier count.
                    ConnectionState = WebConnectionState.Bad;
                }
            }
            // Null means failure; a non-null array may still hold an error body.
            return responseData;
        }

        /// <summary>
        /// Same send as APIRequestAsync, but it also keeps the HTTP response in
        /// _HttpResponseMessage so callers can check the status code, and it logs exceptions to a
        /// file.
        /// </summary>
        public async Task<byte[]> APIRequestAsyncV2(APIRequestMessage apiRequestMessage, bool bOkToRetry = false)
        {
            byte[] responseData = null;
            // Cleared first so that a failure before a response arrives leaves it null; otherwise
            // callers would check a stale status from the previous request.
            _HttpResponseMessage = null;
            try
            {
                // Set the Token and key to the current value, since these can be changed.
                apiRequestMessage.Token = SessionToken;
                apiRequestMessage.Key = UserKey;

                var request = new HttpRequestMessage(HttpMethod.Post, ServerURL);

                var content = new ByteArrayContent(apiRequestMessage.RequestData);
                request.Content = content;
                content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                content.Headers.ContentLength = apiRequestMessage.RequestData.Length;
                var response = await httpClient.SendAsync(request).ConfigureAwait(false);
                // Stored before the body is read, so a failure during the read still leaves the
                // status visible, with state set to Bad.
                _HttpResponseMessage = response;
                // Reads the full body into memory whatever the status code; callers decide
                // afterwards whether to unpack it.
                responseData = await _HttpResponseMessage.Content.ReadAsByteArrayAsync();
                ConnectionState = WebConnectionState.Ok;
                connectionFailCount = 0;
            }
            catch (Exception ex)
            {
                // Logging runs before the state changes; if writing the log file throws, that
                // exception leaves this method and the state fields are not updated.
                WriteException(ex, "APIRequestAsyncV2 exception details");
                // Backoff matches APIRequestAsync: one minute per consecutive failure up to five,
                // then ten minutes.
                if (bOkToRetry)
                {
                    ConnectionState = WebConnectionState.BadButRetry;
                    ++connectionFailCount;
                    if (connectionFailCount <= 5)
                    {
                        ConnectionRetryTime = DateTime.Now + new TimeSpan(0, connectionFailCount, 0);
                    }
                    else
                    {
                        ConnectionRetryTime = DateTime.Now + new TimeSpan(0, 10, 0);
                    }
                }
                else
                {
                    ConnectionState = WebConnectionState.Bad;
                }
            }
            // Null on exception; with a non-200 status the array is returned but callers discard
            // it.
            return responseData;
        }

        /// <summary>
        /// Save an exception to a log file.
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="msg"></param>
        private static void WriteException(Exception ex, string msg = "")
        {
            // The text holds a timestamped header, the caller's message, the exception's type,
            // message, source and stack trace, and the inner exception when there is one.
            var sb = new StringBuilder();
            sb.AppendLine(string.Format("**** Error handled ({0})", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")));
            sb.AppendLine(msg);
            sb.AppendLine("EXCEPTION DETAILS");
            sb.AppendLine("Type: " + ex.GetType().FullName);
            sb.AppendLine("Message: " + ex.Message);
            sb.AppendLine("Source: " + ex.Source);
            sb.AppendLine("Stacktrace: " + ex.StackTrace);
            // Only the first inner exception is written directly, though its ToString output
            // includes any nested inner exceptions.
            if (ex.InnerException != null)
            {
                sb.AppendLine("");
                sb.AppendLine(ex.InnerException.ToString());

            }
            // Specify the write location.
            var basePath = Directory.GetCurrentDirectory();
            // One file per call in the current working directory, named with a timestamp down to
            // the fractional second; FFF drops trailing zeros, so name lengths vary.
            string logFilepath = System.IO.Path.Combine(basePath, "APIClient" + DateTime.Now.ToString("_yyyy-MM-dd_HH-mm-ss-FFF") + ".err.log");
            // Append mode means two calls that land in the same fractional-second stamp share one
            // file instead of overwriting it. I/O errors here are not caught and propagate to the
            // caller.
            using (StreamWriter stream = new StreamWriter(logFilepath, true))
            {
                stream.Write(sb.ToString());
            }
        }
    }

}
