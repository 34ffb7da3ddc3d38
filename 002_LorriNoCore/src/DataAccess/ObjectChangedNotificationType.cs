/*
 * Lists the four kinds of change a notification can report, Create first.
 */
namespace LorriNo.Core.DataAccess
{
    public enum ObjectChangedNotificationType
    {
        Create, Change, Delete, Rollback
    }
}
