/*
 * Says whether a dragged item lands before or after its drop target.
 */
namespace MultiTimer.DragDropSupport
{
    public enum DropPosition { Before, After }
}
