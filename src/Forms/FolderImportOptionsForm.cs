/*
 * Modal dialog that asks for a folder path, typed or picked with BROWSE, plus a scan checkbox.
 * Both properties are written only when OK accepts the folder. After CANCEL, or after closing the
 * window, SelectedFolder is still null and ScanStartEndAfterImport still holds the value passed
 * in.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenvaBex.Forms
{
    /// <summary>
    /// Modal dialog for ADD FOLDER: the folder to import and whether to scan start/end after the
    /// import. OK takes only a folder that exists; otherwise it says so and the dialog stays open.
    /// </summary>
    public sealed class FolderImportOptionsForm : Form
    {
        private readonly TextBox folderBox;
        private readonly CheckBox scanBox;

        public string SelectedFolder { get; private set; }
        public bool ScanStartEndAfterImport { get; private set; }

        public FolderImportOptionsForm(bool scanStartEndAfterImport)
        {
            // The property is seeded with the caller's value, so a cancelled dialog reports back
            // the same setting it was given.
            ScanStartEndAfterImport = scanStartEndAfterImport;
            Text = "NORTAREX Import Folder";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 180);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label
            {
                Text = "FOLDER",
                Left = 18,
                Top = 20,
                Width = 70,
                Height = 26,
                ForeColor = Theme.Muted,
                Font = Theme.SectionFont,
                TextAlign = ContentAlignment.MiddleLeft
            });

            folderBox = new TextBox();
            folderBox.Left = 90;
            folderBox.Top = 22;
            folderBox.Width = 310;
            folderBox.BackColor = Theme.PanelAlt;
            folderBox.ForeColor = Theme.Text;
            folderBox.BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(folderBox);

            Button browse = CreateButton("BROWSE", 412, 16, Theme.Accent);
            browse.Click += delegate
            {
                using (FolderBrowserDialog dialog = new FolderBrowserDialog { Description = "Select the music folder to import" })
                {
                    // Only a confirmed pick replaces the text; cancelling the browser leaves any
                    // typed path as it is.
                    if (dialog.ShowDialog(this) == DialogResult.OK) folderBox.Text = dialog.SelectedPath;
                }
            };
            Controls.Add(browse);

            scanBox = new CheckBox();
            scanBox.Text = "scan start/end after import";
            scanBox.Left = 90;
            scanBox.Top = 66;
            scanBox.Width = 310;
            scanBox.ForeColor = Theme.Text;
            scanBox.Checked = scanStartEndAfterImport;
            Controls.Add(scanBox);

            Button ok = CreateButton("OK", 306, 122, Theme.AccentGreen);
            ok.Click += delegate
            {
                // Surrounding spaces are trimmed before the check. An empty box fails
                // Directory.Exists and shows the message with a blank path.
                string folder = folderBox.Text.Trim();
                if (!Directory.Exists(folder))
                {
                    MessageBox.Show(this, "Folder not found:\n" + folder, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Returning without setting DialogResult keeps the modal dialog open so the
                    // path can be corrected.
                    return;
                }
                SelectedFolder = folder;
                ScanStartEndAfterImport = scanBox.Checked;
                // Setting DialogResult closes the modal dialog, and ShowDialog returns OK.
                DialogResult = DialogResult.OK;
            };
            Button cancel = CreateButton("CANCEL", 412, 122, Theme.Danger);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter runs the same existence check as clicking OK, and Escape cancels.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static Button CreateButton(string text, int left, int top, Color color)
        {
            // The button takes SongEditorForm's styling; this method only places it.
            Button button = SongEditorForm.CreateButton(text, color);
            button.Left = left;
            button.Top = top;
            return button;
        }
    }
}
