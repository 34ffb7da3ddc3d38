/*
 * Outcomes of a request to start a sync session: Success or a rejection reason.
 */
namespace MultiTimer.Sync.Messages
{
    public enum BeginSyncStatus { Success, WrongCompany, WrongUserIdOrPassword, WrongVersion, AccountExpired, AccountInUse }
}
