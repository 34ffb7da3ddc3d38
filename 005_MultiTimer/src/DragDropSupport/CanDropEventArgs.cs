/*
 * Describes a proposed drop to CanDrop handlers; any handler can set CanDrop to false to reject
 * it.
 */
using System;
using System.Windows.Controls;

namespace MultiTimer.DragDropSupport
{
    public class CanDropEventArgs: EventArgs
    {

        public ItemsControl Control;

        public int DraggedIndex;

        public int InsertationIndex;

        public DropPosition Position;

        public bool CanDrop;

    }
}
