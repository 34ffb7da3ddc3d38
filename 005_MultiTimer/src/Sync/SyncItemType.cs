/*
 * Tells apart normal sync items from recent ones.
 */
namespace MultiTimer.Sync
{
    public enum SyncItemType { Normal, Recent }
}
