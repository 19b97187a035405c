/*
 * Names each kind of API call; each request class reports its own kind by overriding RequestType
 * to return one of these values.
 */
namespace MelteNix
{
	public enum APIRequestType
	{
		/// <summary>
		/// Members are numbered from zero in order, so EchoRequest is 0 and inserting a member
		/// shifts every later value.
		/// </summary>
		EchoRequest,
		CheckLiveRequest,
		CheckUserRequest,
		AddUserRequest,
		CheckSchemaRequest,
		SendTaxReturn,
		GetAcksRequest,
		GetMessages,
		GetBankInfoRequest,
		BankProductRequest,
		CheckUserUpdateRequest,
		GetUpdateRequest,
		UpdateBankEnrollRequest,
		GetLegacyUpdateRequest,
		UploadConfigFilesRequest,
		DownloadConfigFilesRequest,
		VerifyAcksRequest,
		ResetBankPasswordRequest,
		GetPublicIPRequest,
		GetSchemaRequest,
		CheckPreAckRequest,
		GetAckCountRequest,
		GetProgramListRequest,
		GetReturnTokenRequest,
		CheckIfPayGoUserRequest,
		GetPayGoStatsRequest,
	}
}
