using System.Windows;

namespace LorriNo.Wpf.CommonDialogs
{
    /// <summary>
    /// What the open and save wrappers share: they pass through to the sealed Microsoft.Win32
    /// dialogs.
    /// </summary>
    public abstract class FileDialog
    {
        protected readonly Microsoft.Win32.FileDialog _dialog;

        protected FileDialog(Microsoft.Win32.FileDialog dialog)
        {
            _dialog = dialog;
        }

        public string Filter { get { return _dialog.Filter; } set { _dialog.Filter = value; } }
        public string DefaultExt { get { return _dialog.DefaultExt; } set { _dialog.DefaultExt = value; } }
        public string FileName { get { return _dialog.FileName; } set { _dialog.FileName = value; } }

        public bool? ShowDialog(Window owner)
        {
            return _dialog.ShowDialog(owner);
        }
    }
}
