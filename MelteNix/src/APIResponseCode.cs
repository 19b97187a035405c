/*
 * Result codes for API calls; Ok is value 0, so an unset APIResponseCode reads as Ok.
 */
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	public enum APIResponseCode
	{
		Ok,
		Failed,
		AccessDenied,
		NeverCalled,
		RESPONSE_ERROR,
	}
}
