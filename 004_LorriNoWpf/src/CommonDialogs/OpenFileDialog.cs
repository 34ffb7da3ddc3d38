/*
 * Wraps a Microsoft.Win32.OpenFileDialog and adds its CheckFileExists option to the shared
 * pass-through properties.
 */
namespace LorriNo.Wpf.CommonDialogs
{
    public class OpenFileDialog : FileDialog
    {
        public OpenFileDialog() : base(new Microsoft.Win32.OpenFileDialog())
        {
        }

        public bool CheckFileExists { get { return _dialog.CheckFileExists; } set { _dialog.CheckFileExists = value; } }
    }
}
