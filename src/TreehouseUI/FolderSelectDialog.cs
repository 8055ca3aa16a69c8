using System;
using System.IO;

namespace TreehouseUI
{
    /// <summary>
    /// Folder picker owned by a Win32 window handle. It wraps the Windows Forms folder browser.
    /// </summary>
    public class FolderSelectDialog
    {
        /// <summary>
        /// Lets a raw window handle act as the owner of a Windows Forms dialog.
        /// </summary>
        private class WindowHandleOwner : System.Windows.Forms.IWin32Window
        {
            private IntPtr handle;

            public WindowHandleOwner(IntPtr handle)
            {
                this.handle = handle;
            }

            public IntPtr Handle
            {
                get { return handle; }
            }
        }

        public string InitialDirectory { get; set; }
        public string Description { get; set; }

        /// <summary>
        /// The folder chosen by the last ShowDialog that returned true.
        /// </summary>
        public string SelectedPath { get; private set; }

        public FolderSelectDialog()
        {
            InitialDirectory = "";
            Description = "";
            SelectedPath = "";
        }

        /// <summary>
        /// Shows the picker modally over ownerHwnd. It starts in InitialDirectory when that folder
        /// exists. Returns true on OK.
        /// </summary>
        public bool ShowDialog(IntPtr ownerHwnd)
        {
            using (System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog())
            {
                dialog.Description = Description;
                dialog.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(InitialDirectory) && Directory.Exists(InitialDirectory))
                {
                    dialog.SelectedPath = InitialDirectory;
                }

                if (dialog.ShowDialog(new WindowHandleOwner(ownerHwnd)) != System.Windows.Forms.DialogResult.OK)
                {
                    return false;
                }
                SelectedPath = dialog.SelectedPath;
                return true;
            }
        }
    }
}
