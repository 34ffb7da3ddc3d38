using System.Windows;

namespace LorriNo.Wpf.CommonDialogs
{
    /// <summary>
    /// What the open and save wrappers share: they pass through to the sealed Microsoft.Win32
    /// dialogs.
    /// </summary>
    public abstract class FileDialog
    {
        protected readonly Microsoft.Win32.FileDialog Dialog;

        protected FileDialog(Microsoft.Win32.FileDialog dialog)
        {
            Dialog = dialog;
        }

        public string Filter { get { return Dialog.Filter; } set { Dialog.Filter = value; } }
        public string DefaultExt { get { return Dialog.DefaultExt; } set { Dialog.DefaultExt = value; } }
        public string FileName { get { return Dialog.FileName; } set { Dialog.FileName = value; } }

        public bool? ShowDialog(Window owner)
        {
            return Dialog.ShowDialog(owner);
        }
    }
}
