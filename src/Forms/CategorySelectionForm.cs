/*
 * Modal dialog with a fixed drop-down of categories and OK and CANCEL buttons. OK copies the
 * combo's text and closes with DialogResult.OK. CANCEL or Escape closes with Cancel and leaves
 * SelectedCategory null, so callers should check the dialog result before reading it.
 */
using System.Drawing;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    /// <summary>
    /// Modal dialog that picks the category for ADD FOLDER and ADD SONGS from
    /// RadioCategories.All, SPOTS included. SelectedCategory is set by OK.
    /// </summary>
    public sealed class CategorySelectionForm : Form
    {
        private readonly ComboBox categoryBox;

        public string SelectedCategory { get; private set; }

        public CategorySelectionForm()
        {
            Text = "NORTAREX Category";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(360, 160);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label
            {
                Text = "Import into category",
                Left = 18,
                Top = 18,
                Width = 324,
                Height = 28,
                ForeColor = Theme.Text,
                Font = Theme.SectionFont,
                TextAlign = ContentAlignment.MiddleCenter
            });

            categoryBox = new ComboBox();
            categoryBox.Left = 40;
            categoryBox.Top = 56;
            categoryBox.Width = 280;
            // DropDownList prevents free typing, so the Text read on OK is always one of the
            // listed categories.
            categoryBox.DropDownStyle = ComboBoxStyle.DropDownList;
            categoryBox.BackColor = Theme.PanelAlt;
            categoryBox.ForeColor = Theme.Text;
            categoryBox.Items.AddRange(RadioCategories.All);
            // Preselecting the first entry means OK never returns an empty choice. This relies on
            // RadioCategories.All having at least one entry, because index 0 of an empty list
            // throws.
            categoryBox.SelectedIndex = 0;
            Controls.Add(categoryBox);

            Button ok = CreateButton("OK", 84, Theme.AccentGreen);
            ok.Click += delegate
            {
                SelectedCategory = categoryBox.Text;
                DialogResult = DialogResult.OK;
            };
            Button cancel = CreateButton("CANCEL", 190, Theme.Danger);
            cancel.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(ok);
            Controls.Add(cancel);
            // Enter acts as OK and Escape as CANCEL.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static Button CreateButton(string text, int left, Color color)
        {
            // The styling comes from SongEditorForm.CreateButton; only the position is set here,
            // with both buttons on one row at Top 104.
            Button button = SongEditorForm.CreateButton(text, color);
            button.Left = left;
            button.Top = 104;
            return button;
        }
    }
}
