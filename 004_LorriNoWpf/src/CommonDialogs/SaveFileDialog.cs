/*
 * Wraps a Microsoft.Win32.SaveFileDialog and passes its Title and FilterIndex through; FilterIndex
 * picks one entry of the Filter string, and the first entry counts as 1.
 */
namespace LorriNo.Wpf.CommonDialogs
{
    public class SaveFileDialog : FileDialog
    {
        public SaveFileDialog() : base(new Microsoft.Win32.SaveFileDialog())
        {
        }

        public string Title { get { return _dialog.Title; } set { _dialog.Title = value; } }

        /// <summary>
        /// 1-based, like the Win32 dialog's.
        /// </summary>
        public int FilterIndex { get { return _dialog.FilterIndex; } set { _dialog.FilterIndex = value; } }
    }
}
