/*
 * Possible outcomes; Success is value 0, so an unset PreAckStatus reads as Success.
 */
using BaseLibrary;
using ProtoBuf;

namespace MelteNix
{
    public enum PreAckStatus
    {
        Success,
        AlreadyExists,
        PreviouslyAccepted,
        PastDeadline,
        Failed,
        Error,
    }
}
