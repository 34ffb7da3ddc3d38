/*
 * Error states a sync exchange can report; only SessionExpired is defined.
 */
namespace MultiTimer.Sync.Messages
{
    public enum ErrorStatus { SessionExpired }
}
