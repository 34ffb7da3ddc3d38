namespace LorriNo.Wpf.CommonDialogs
{
    public class SaveFileDialog : FileDialog
    {
        public SaveFileDialog() : base(new Microsoft.Win32.SaveFileDialog())
        {
        }

        public string Title { get { return Dialog.Title; } set { Dialog.Title = value; } }

        /// <summary>
        /// 1-based, like the Win32 dialog's.
        /// </summary>
        public int FilterIndex { get { return Dialog.FilterIndex; } set { Dialog.FilterIndex = value; } }
    }
}
