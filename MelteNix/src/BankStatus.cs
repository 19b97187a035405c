/*
 * Bank states; Disabled is value 0, so an unset BankStatus reads as Disabled.
 */
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
	public enum BankStatus
	{
		Disabled,
		VersionMismatch,
		OK,
	}
}
