// Stand-in for FolderSelectDialog, the folder picker wrapper the callers use (Title,
// InitialDirectory, FileName, ShowDialog returning true on OK). It shows the Windows Forms
// FolderBrowserDialog, which Mono provides.
using System.Windows.Forms;

namespace PrilaNex.net
{
    public class FolderSelectDialog
    {
        public string Title { get; set; }
        public string InitialDirectory { get; set; }
        /// <summary>The chosen folder.</summary>
        public string FileName { get; set; }

        public bool ShowDialog()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = Title ?? "";
                dialog.SelectedPath = InitialDirectory ?? "";
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;
                FileName = dialog.SelectedPath;
                return true;
            }
        }
    }
}
