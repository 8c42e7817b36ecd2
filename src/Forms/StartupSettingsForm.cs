/*
 * Modal dialog that picks one of three start modes and one of three auto-cue modes, and forwards
 * two logo button clicks to handlers the caller supplies. The constructor normalises the incoming
 * values and reflects them into the radio buttons and the combo box. SelectedMode and
 * SelectedAutoCueMode are rewritten from the controls only when SAVE is clicked, which also sets
 * DialogResult to OK. On CANCEL they keep the constructor's normalised values.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace FenvaBex.Forms
{
    public sealed class StartupSettingsForm : Form
    {
        /// <summary>
        /// The radio buttons are kept as fields because the SAVE handler reads them back.
        /// </summary>
        private readonly RadioButton autoButton;
        private readonly RadioButton manualButton;
        private readonly RadioButton broadcastButton;
        private readonly ComboBox autoCueModeBox;
        /// <summary>
        /// Either handler may be null, in which case its button does nothing.
        /// </summary>
        private readonly EventHandler loadLogoHandler;
        private readonly EventHandler clearLogoHandler;

        public string SelectedMode { get; private set; }
        public string SelectedAutoCueMode { get; private set; }

        /// <summary>
        /// Passes null handlers, so both logo buttons are inert in this overload.
        /// </summary>
        public StartupSettingsForm(string currentMode, string currentAutoCueMode)
            : this(currentMode, currentAutoCueMode, null, null)
        {
        }

        public StartupSettingsForm(string currentMode, string currentAutoCueMode, EventHandler loadLogoClick, EventHandler clearLogoClick)
        {
            // The input is upper-cased but not trimmed. "manual" becomes "MANUAL", while " manual"
            // becomes " MANUAL", which matches no radio button, so AUTO gets checked.
            SelectedMode = string.IsNullOrWhiteSpace(currentMode) ? "AUTO" : currentMode.ToUpperInvariant();
            SelectedAutoCueMode = NormalizeAutoCueMode(currentAutoCueMode);
            loadLogoHandler = loadLogoClick;
            clearLogoHandler = clearLogoClick;
            Text = "NORTAREX Settings";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 392);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Label label = new Label();
            label.Text = "Start NORTAREX with";
            label.Left = 18;
            label.Top = 16;
            label.Width = 484;
            label.Height = 30;
            label.ForeColor = Theme.Text;
            label.Font = Theme.SectionFont;
            label.TextAlign = ContentAlignment.MiddleCenter;
            Controls.Add(label);

            // All three radio buttons share the form as their parent, so WinForms makes them
            // mutually exclusive. The callers space them 36 pixels apart.
            autoButton = CreateRadio("AUTO RELIEF 28", 58);
            manualButton = CreateRadio("MANUAL", 94);
            broadcastButton = CreateRadio("BROADCAST", 130);
            Controls.Add(autoButton);
            Controls.Add(manualButton);
            Controls.Add(broadcastButton);

            Label autoCueLabel = new Label();
            autoCueLabel.Text = "AUTO CUE MODE";
            autoCueLabel.Left = 18;
            autoCueLabel.Top = 172;
            autoCueLabel.Width = 160;
            autoCueLabel.Height = 28;
            autoCueLabel.ForeColor = Theme.Text;
            autoCueLabel.Font = Theme.SectionFont;
            autoCueLabel.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(autoCueLabel);

            autoCueModeBox = new ComboBox();
            autoCueModeBox.Left = 178;
            autoCueModeBox.Top = 172;
            autoCueModeBox.Width = 314;
            autoCueModeBox.Height = 28;
            // DropDownList stops typed text, so the choice is always one of the three items.
            autoCueModeBox.DropDownStyle = ComboBoxStyle.DropDownList;
            autoCueModeBox.BackColor = Theme.PanelAlt;
            autoCueModeBox.ForeColor = Theme.Text;
            autoCueModeBox.Items.Add("OFF - Import songs as they are");
            autoCueModeBox.Items.Add("AUTO - Scan start/end");
            autoCueModeBox.Items.Add("SAFE AUTO - Scan only if safe");
            // This must run after the items are added, because setting SelectedIndex on an empty
            // list throws.
            SelectAutoCueMode();
            Controls.Add(autoCueModeBox);

            Label autoCueHelp = new Label();
            autoCueHelp.Text = "OFF keeps full songs. SAFE AUTO scans but keeps full songs when a cue looks risky.";
            autoCueHelp.Left = 18;
            autoCueHelp.Top = 210;
            autoCueHelp.Width = 474;
            autoCueHelp.Height = 38;
            autoCueHelp.ForeColor = Theme.AccentOrange;
            autoCueHelp.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(autoCueHelp);

            Label logoLabel = new Label();
            logoLabel.Text = "STATION LOGO";
            logoLabel.Left = 18;
            logoLabel.Top = 252;
            logoLabel.Width = 160;
            logoLabel.Height = 28;
            logoLabel.ForeColor = Theme.Text;
            logoLabel.Font = Theme.SectionFont;
            logoLabel.TextAlign = ContentAlignment.MiddleLeft;
            Controls.Add(logoLabel);

            Button loadLogoButton = CreateSmallButton("LOAD LOGO", 178, Theme.Accent);
            // The dialog itself is passed as the sender, so the handler can parent its own windows
            // to it.
            loadLogoButton.Click += delegate
            {
                if (loadLogoHandler != null) loadLogoHandler(this, EventArgs.Empty);
            };
            Controls.Add(loadLogoButton);

            Button clearLogoButton = CreateSmallButton("CLEAR LOGO", 336, Theme.Danger);
            clearLogoButton.Click += delegate
            {
                if (clearLogoHandler != null) clearLogoHandler(this, EventArgs.Empty);
            };
            Controls.Add(clearLogoButton);

            // Every value other than MANUAL or BROADCAST, including unrecognised ones, checks
            // AUTO.
            if (SelectedMode == "MANUAL") manualButton.Checked = true;
            else if (SelectedMode == "BROADCAST") broadcastButton.Checked = true;
            else autoButton.Checked = true;

            Button saveButton = CreateButton("SAVE", 86, Theme.AccentGreen);
            saveButton.Click += delegate
            {
                // AUTO is the fallback, so a state with no button checked also saves as AUTO.
                if (manualButton.Checked) SelectedMode = "MANUAL";
                else if (broadcastButton.Checked) SelectedMode = "BROADCAST";
                else SelectedMode = "AUTO";
                SelectedAutoCueMode = SelectedAutoCueModeFromControl();
                // Setting DialogResult closes a form shown with ShowDialog and returns that
                // result.
                DialogResult = DialogResult.OK;
            };
            Controls.Add(saveButton);

            Button cancelButton = CreateButton("CANCEL", 286, Theme.PanelAlt);
            // Only DialogResult changes here, so the Selected properties keep their constructor
            // values.
            cancelButton.Click += delegate { DialogResult = DialogResult.Cancel; };
            Controls.Add(cancelButton);
        }

        /// <summary>
        /// Every radio button shares a left edge of 154 and a width of 210. Only the vertical
        /// position varies.
        /// </summary>
        private RadioButton CreateRadio(string text, int top)
        {
            RadioButton button = new RadioButton();
            button.Text = text;
            button.Left = 154;
            button.Top = top;
            button.Width = 210;
            button.Height = 26;
            button.ForeColor = Theme.Text;
            button.BackColor = Theme.Window;
            button.Font = Theme.SectionFont;
            return button;
        }

        /// <summary>
        /// Every main button sits on the row at top 326. With lefts of 86 and 286 and a width of
        /// 108, there is a 92 pixel gap between SAVE and CANCEL.
        /// </summary>
        private Button CreateButton(string text, int left, Color color)
        {
            Button button = new Button();
            button.Text = text;
            button.Left = left;
            button.Top = 326;
            button.Width = 108;
            button.Height = 38;
            button.BackColor = color;
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.Font = Theme.SectionFont;
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// Top 250 and height 34 roughly centre these buttons on the logo label, which spans 252 to
        /// 280. Lefts of 178 and 336 with a width of 148 leave a 10 pixel gap.
        /// </summary>
        private Button CreateSmallButton(string text, int left, Color color)
        {
            Button button = new Button();
            button.Text = text;
            button.Left = left;
            button.Top = 250;
            button.Width = 148;
            button.Height = 34;
            button.BackColor = color;
            button.ForeColor = Color.White;
            button.FlatStyle = FlatStyle.Flat;
            button.Font = Theme.SectionFont;
            button.Cursor = Cursors.Hand;
            return button;
        }

        /// <summary>
        /// The index mapping must match the order of the items added above and the reverse mapping
        /// in SelectedAutoCueModeFromControl.
        /// </summary>
        private void SelectAutoCueMode()
        {
            if (SelectedAutoCueMode == "OFF") autoCueModeBox.SelectedIndex = 0;
            else if (SelectedAutoCueMode == "AUTO") autoCueModeBox.SelectedIndex = 1;
            else autoCueModeBox.SelectedIndex = 2;
        }

        /// <summary>
        /// Any index other than 0 or 1, including -1 for no selection, yields SAFE_AUTO.
        /// </summary>
        private string SelectedAutoCueModeFromControl()
        {
            if (autoCueModeBox.SelectedIndex == 0) return "OFF";
            if (autoCueModeBox.SelectedIndex == 1) return "AUTO";
            return "SAFE_AUTO";
        }

        /// <summary>
        /// Spaces become underscores after trimming, so "safe auto" becomes SAFE_AUTO and " off "
        /// becomes OFF. Null, blank and unknown values all fall back to SAFE_AUTO.
        /// </summary>
        private static string NormalizeAutoCueMode(string value)
        {
            string clean = string.IsNullOrWhiteSpace(value) ? "SAFE_AUTO" : value.Trim().ToUpperInvariant().Replace(" ", "_");
            if (clean == "OFF") return "OFF";
            if (clean == "AUTO") return "AUTO";
            return "SAFE_AUTO";
        }
    }
}
