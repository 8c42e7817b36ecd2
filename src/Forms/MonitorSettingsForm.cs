using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    /// <summary>
    /// Audio settings: the main and monitor output devices, the mix curve, the auto level mode and
    /// the safety limiter. On OK, Settings is a new copy holding the choices; after CANCEL it is
    /// still the instance passed in.
    /// </summary>
    public sealed class MonitorSettingsForm : Form
    {
        private static readonly string[] MixCurves = { "SMOOTH RADIO", "CLASSIC LINEAR" };
        private static readonly string[] AutoLevels = { "OFF", "CLASSIC", "PROCESSOR LITE", "RADIO" };

        private ComboBox mainDeviceBox;
        private ComboBox monitorDeviceBox;
        private ComboBox mixCurveBox;
        private ComboBox autoLevelBox;
        private CheckBox limiterBox;

        public MonitorSettings Settings { get; private set; }

        public MonitorSettingsForm(MonitorSettings settings, IEnumerable<MonitorAudioDevice> devices)
        {
            Settings = settings;

            Text = "AUDIO SETTINGS";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(520, 280);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            BuildLayout();
            LoadDevices(mainDeviceBox, devices, settings.MainDeviceId, settings.MainDeviceName);
            LoadDevices(monitorDeviceBox, devices, settings.MonitorDeviceId, settings.MonitorDeviceName);
            SelectLabel(mixCurveBox, settings.MixCurve);
            SelectLabel(autoLevelBox, settings.AutoLevelMode);
            limiterBox.Checked = settings.SafetyLimiter;
        }

        private void BuildLayout()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = 2;
            // Rows 0–4 hold the fields and row 5 holds the buttons.
            table.RowCount = 6;
            table.Padding = new Padding(16);
            table.BackColor = Theme.Window;
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 150));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            Controls.Add(table);

            // The field rows are laid out the way the song editor lays out its own.
            mainDeviceBox = SongEditorForm.AddCombo(table, "MAIN OUTPUT", 0, new string[0]);
            monitorDeviceBox = SongEditorForm.AddCombo(table, "MONITOR OUTPUT", 1, new string[0]);
            mixCurveBox = SongEditorForm.AddCombo(table, "MIX CURVE", 2, MixCurves);
            autoLevelBox = SongEditorForm.AddCombo(table, "AUTO LEVEL", 3, AutoLevels);

            SongEditorForm.AddLabel(table, "SAFETY LIMITER", 4);
            limiterBox = new CheckBox();
            limiterBox.Text = "Limit deck volume";
            limiterBox.Dock = DockStyle.Fill;
            limiterBox.ForeColor = Theme.Text;
            table.Controls.Add(limiterBox, 1, 4);

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            // Right-to-left flow puts OK, added first, at the far right with CANCEL to its left.
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.BackColor = Theme.Window;
            Button ok = SongEditorForm.CreateButton("OK", Theme.AccentGreen);
            ok.Click += OkClick;
            Button cancel = SongEditorForm.CreateButton("CANCEL", Theme.Danger);
            cancel.Click += (sender, args) => DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            table.Controls.Add(buttons, 1, 5);
        }

        /// <summary>
        /// Lists the devices as given (MonitorAudioPlayer.GetDevices puts the system default, id
        /// "", first). A stored device that is no longer listed is added under its stored id and
        /// name, so OK without a change keeps it.
        /// </summary>
        private static void LoadDevices(ComboBox box, IEnumerable<MonitorAudioDevice> devices, string selectedId, string selectedName)
        {
            List<MonitorAudioDevice> items = devices.ToList();
            MonitorAudioDevice selected = items.FirstOrDefault(device => string.Equals(device.Id, selectedId, StringComparison.Ordinal));
            if (selected == null)
            {
                selected = new MonitorAudioDevice { Id = selectedId, Name = selectedName };
                items.Add(selected);
            }
            box.Items.AddRange(items.ToArray());
            box.SelectedItem = selected;
        }

        /// <summary>
        /// Stored values, as MainForm's Normalize* helpers leave them, use underscores where the
        /// labels have spaces, e.g. "PROCESSOR_LITE" is shown as "PROCESSOR LITE".
        /// </summary>
        private static void SelectLabel(ComboBox box, string value)
        {
            box.SelectedIndex = box.FindStringExact(value.Replace("_", " "));
        }

        private void OkClick(object sender, EventArgs e)
        {
            MonitorAudioDevice main = (MonitorAudioDevice)mainDeviceBox.SelectedItem;
            MonitorAudioDevice monitor = (MonitorAudioDevice)monitorDeviceBox.SelectedItem;
            // The engine mode is not edited here and is copied as given. Device names are taken
            // as shown, so a device with a blank name is stored as "Windows Default".
            Settings = new MonitorSettings
            {
                MainDeviceId = main.Id,
                MainDeviceName = main.ToString(),
                MonitorDeviceId = monitor.Id,
                MonitorDeviceName = monitor.ToString(),
                AudioEngineMode = Settings.AudioEngineMode,
                MixCurve = mixCurveBox.Text.Replace(" ", "_"),
                AutoLevelMode = autoLevelBox.Text.Replace(" ", "_"),
                SafetyLimiter = limiterBox.Checked
            };
            DialogResult = DialogResult.OK;
        }
    }
}
