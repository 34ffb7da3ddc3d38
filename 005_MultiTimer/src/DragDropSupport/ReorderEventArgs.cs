/*
 * Describes a completed drop to DragDropReorder handlers: the list, the dragged index, and the
 * target index and side.
 */
using System;
using System.Windows.Controls;

namespace MultiTimer.DragDropSupport
{
    public class ReorderEventArgs: EventArgs
    {

        public ItemsControl Control;

        public int DraggedIndex;

        public int InsertationIndex;

        public DropPosition Position;

    }
}
