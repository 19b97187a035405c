/*
 * Update states; UpToDate is value 0, so an unset UpdateState reads as UpToDate.
 */
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	public enum UpdateState
	{
		UpToDate,
		OK,
        Failed,
        Disabled,
        None,
    }
}
