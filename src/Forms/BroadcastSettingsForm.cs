/*
 * A modal dialog edits a private copy of the broadcast settings. The constructor copies the given
 * settings, or starts from a new object when none are given. It fills the checkbox, text boxes,
 * radio buttons, hour and minute drop-downs and day checkboxes from that copy, then wires the
 * buttons. SAVE LINK writes every control back into the same copy, rebuilding the HH:mm strings
 * and the day list, and closes with OK. CANCEL closes with Cancel. The caller reads the result
 * from Settings after an OK result, so the object it passed in is not changed by this form.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    public class BroadcastSettingsForm : Form
    {
        /// <summary>
        /// The controls are fields so the SAVE LINK handler can read them back after the user edits
        /// them; the constructor sets only their layout and starting values.
        /// </summary>
        private readonly TextBox nameBox = new TextBox();
        private readonly TextBox urlBox = new TextBox();
        private readonly CheckBox enabledBox = new CheckBox();
        /// <summary>
        /// Both radio buttons sit directly on the form, so WinForms keeps them mutually exclusive;
        /// alwaysBox is checked exactly when UseSchedule is false, and Save reads only
        /// scheduledBox.
        /// </summary>
        private readonly RadioButton alwaysBox = new RadioButton();
        private readonly RadioButton scheduledBox = new RadioButton();
        /// <summary>
        /// The hour pickers hold the strings 00 to 23 and the minute pickers 00 to 59, all filled
        /// by ConfigureTimePicker.
        /// </summary>
        private readonly ComboBox startHourBox = new ComboBox();
        private readonly ComboBox startMinuteBox = new ComboBox();
        private readonly ComboBox stopHourBox = new ComboBox();
        private readonly ComboBox stopMinuteBox = new ComboBox();
        private readonly CheckBox mondayBox = new CheckBox();
        private readonly CheckBox tuesdayBox = new CheckBox();
        private readonly CheckBox wednesdayBox = new CheckBox();
        private readonly CheckBox thursdayBox = new CheckBox();
        private readonly CheckBox fridayBox = new CheckBox();
        private readonly CheckBox saturdayBox = new CheckBox();
        private readonly CheckBox sundayBox = new CheckBox();

        /// <summary>
        /// Each field is copied into a new object and Days gets a new list, so checking days and
        /// the Days.Clear on Save never touch the caller's list. A field added to BroadcastSettings
        /// must also be copied here, or the returned copy carries only its default value.
        /// </summary>
        public BroadcastSettingsForm(BroadcastSettings settings)
        {
            Settings = settings == null
                ? new BroadcastSettings()
                : new BroadcastSettings
                {
                    Enabled = settings.Enabled,
                    StreamName = settings.StreamName,
                    StreamUrl = settings.StreamUrl,
                    UseSchedule = settings.UseSchedule,
                    StartHour = settings.StartHour,
                    StartMinute = settings.StartMinute,
                    StopHour = settings.StopHour,
                    StopMinute = settings.StopMinute,
                    StartTime = settings.StartTime,
                    EndTime = settings.EndTime,
                    Days = settings.Days == null ? new List<DayOfWeek>() : new List<DayOfWeek>(settings.Days)
                };

            Text = "Broadcast / Rebroadcast";
            StartPosition = FormStartPosition.CenterParent;
            Width = 760;
            Height = 360;
            MinimumSize = new Size(700, 330);
            BackColor = Color.Black;
            ForeColor = Color.White;
            Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular);

            enabledBox.Text = "ENABLE BROADCAST MODE";
            enabledBox.Left = 20;
            enabledBox.Top = 18;
            enabledBox.Width = 260;
            enabledBox.Height = 22;
            enabledBox.Checked = Settings.Enabled;
            enabledBox.BackColor = Color.Black;
            enabledBox.ForeColor = Color.FromArgb(255, 205, 0);

            Label nameLabel = Label("STREAM NAME", 20, 58, 120);
            nameBox.Left = 140;
            nameBox.Top = 54;
            nameBox.Width = 560;
            // A null name or URL shows as an empty box; Save stores the trimmed text, so a null
            // field comes back as an empty string and "  x  " comes back as "x".
            nameBox.Text = Settings.StreamName ?? String.Empty;

            Label urlLabel = Label("STREAM URL", 20, 98, 120);
            urlBox.Left = 140;
            urlBox.Top = 94;
            urlBox.Width = 560;
            urlBox.Text = Settings.StreamUrl ?? String.Empty;

            alwaysBox.Text = "CHECK ON AND OFF";
            alwaysBox.Left = 20;
            alwaysBox.Top = 132;
            alwaysBox.Width = 280;
            alwaysBox.Height = 22;
            alwaysBox.ForeColor = Color.White;
            alwaysBox.Checked = !Settings.UseSchedule;

            scheduledBox.Text = "USE SCHEDULE";
            scheduledBox.Left = 20;
            scheduledBox.Top = 164;
            scheduledBox.Width = 280;
            scheduledBox.Height = 22;
            scheduledBox.ForeColor = Color.White;
            scheduledBox.Checked = Settings.UseSchedule;

            Label startLabel = Label("START TIME", 320, 134, 110);
            // The stored hour is formatted with two digits so it equals one item's text. A value
            // outside 0-23, such as 24 ("24") or -1 ("-01"), matches no item, so the picker stays
            // unselected and Save later uses its fallback, 10 for the start hour.
            ConfigureTimePicker(startHourBox, 320, 154, 24, 0, 23, Settings.StartHour.ToString("00"));
            ConfigureTimePicker(startMinuteBox, 384, 154, 24, 0, 59, Settings.StartMinute.ToString("00"));
            Label startColon = Label(":", 368, 158, 14);

            Label stopLabel = Label("STOP TIME", 474, 134, 110);
            ConfigureTimePicker(stopHourBox, 474, 154, 24, 0, 23, Settings.StopHour.ToString("00"));
            ConfigureTimePicker(stopMinuteBox, 538, 154, 24, 0, 59, Settings.StopMinute.ToString("00"));
            Label stopColon = Label(":", 522, 158, 14);

            Label daysLabel = Label("BROADCAST DAYS", 620, 134, 110);
            mondayBox.Text = "Mon";
            mondayBox.Left = 620;
            mondayBox.Top = 154;
            mondayBox.Width = 100;
            mondayBox.Height = 22;
            mondayBox.ForeColor = Color.White;
            // Each day box is checked when Settings.Days contains that DayOfWeek; duplicate
            // entries in the list make no difference here.
            mondayBox.Checked = Settings.Days.Contains(DayOfWeek.Monday);

            tuesdayBox.Text = "Tue";
            tuesdayBox.Left = 620;
            tuesdayBox.Top = 180;
            tuesdayBox.Width = 100;
            tuesdayBox.Height = 22;
            tuesdayBox.ForeColor = Color.White;
            tuesdayBox.Checked = Settings.Days.Contains(DayOfWeek.Tuesday);

            wednesdayBox.Text = "Wed";
            wednesdayBox.Left = 620;
            wednesdayBox.Top = 206;
            wednesdayBox.Width = 100;
            wednesdayBox.Height = 22;
            wednesdayBox.ForeColor = Color.White;
            wednesdayBox.Checked = Settings.Days.Contains(DayOfWeek.Wednesday);

            thursdayBox.Text = "Thu";
            thursdayBox.Left = 620;
            thursdayBox.Top = 232;
            thursdayBox.Width = 100;
            thursdayBox.Height = 22;
            thursdayBox.ForeColor = Color.White;
            thursdayBox.Checked = Settings.Days.Contains(DayOfWeek.Thursday);

            fridayBox.Text = "Fri";
            fridayBox.Left = 620;
            fridayBox.Top = 258;
            fridayBox.Width = 100;
            fridayBox.Height = 22;
            fridayBox.ForeColor = Color.White;
            fridayBox.Checked = Settings.Days.Contains(DayOfWeek.Friday);

            saturdayBox.Text = "Sat";
            saturdayBox.Left = 620;
            saturdayBox.Top = 284;
            saturdayBox.Width = 100;
            saturdayBox.Height = 22;
            saturdayBox.ForeColor = Color.White;
            saturdayBox.Checked = Settings.Days.Contains(DayOfWeek.Saturday);

            sundayBox.Text = "Sun";
            sundayBox.Left = 620;
            sundayBox.Top = 310;
            sundayBox.Width = 100;
            sundayBox.Height = 22;
            sundayBox.ForeColor = Color.White;
            sundayBox.Checked = Settings.Days.Contains(DayOfWeek.Sunday);

            Button cancelButton = new Button();
            cancelButton.Text = "CANCEL";
            cancelButton.Left = 506;
            cancelButton.Top = 292;
            cancelButton.Width = 100;
            cancelButton.Height = 28;
            cancelButton.BackColor = Color.Black;
            cancelButton.ForeColor = Color.White;
            cancelButton.Click += delegate
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            Button removeButton = new Button();
            removeButton.Text = "REMOVE";
            removeButton.Left = 616;
            removeButton.Top = 292;
            removeButton.Width = 100;
            removeButton.Height = 28;
            removeButton.BackColor = Color.Black;
            removeButton.ForeColor = Color.White;
            removeButton.Click += delegate
            {
            };

            Button saveButton = new Button();
            saveButton.Text = "SAVE LINK";
            saveButton.Left = 396;
            saveButton.Top = 292;
            saveButton.Width = 100;
            saveButton.Height = 28;
            saveButton.BackColor = Color.Black;
            saveButton.ForeColor = Color.FromArgb(255, 205, 0);
            // Start falls back to 10:00 and stop to the current time when no item is selected.
            // StartTime and EndTime are rebuilt from the clamped numbers, for example 9 and 5
            // give "09:05".
            saveButton.Click += delegate
            {
                // The enabled flag, name and URL are read straight from the controls; the schedule
                // fields below go through AsHour and AsMinute, so an unselected picker never
                // throws.
                Settings.Enabled = enabledBox.Checked;
                Settings.StreamName = nameBox.Text.Trim();
                Settings.StreamUrl = urlBox.Text.Trim();
                Settings.UseSchedule = scheduledBox.Checked;
                Settings.StartHour = AsHour(startHourBox.SelectedItem, 10);
                Settings.StartMinute = AsMinute(startMinuteBox.SelectedItem, 0);
                // The stop fallback reads the clock when SAVE LINK is pressed: an unselected stop
                // picker saved at 14:37 stores StopHour 14, StopMinute 37 and EndTime "14:37".
                Settings.StopHour = AsHour(stopHourBox.SelectedItem, DateTime.Now.Hour);
                Settings.StopMinute = AsMinute(stopMinuteBox.SelectedItem, DateTime.Now.Minute);
                Settings.StartTime = Pad(Settings.StartHour) + ":" + Pad(Settings.StartMinute);
                Settings.EndTime = Pad(Settings.StopHour) + ":" + Pad(Settings.StopMinute);
                // Days is rebuilt from scratch in Monday-to-Sunday order, so the saved list has no
                // duplicates and its order does not depend on the order that was loaded.
                Settings.Days.Clear();
                if (mondayBox.Checked) Settings.Days.Add(DayOfWeek.Monday);
                if (tuesdayBox.Checked) Settings.Days.Add(DayOfWeek.Tuesday);
                if (wednesdayBox.Checked) Settings.Days.Add(DayOfWeek.Wednesday);
                if (thursdayBox.Checked) Settings.Days.Add(DayOfWeek.Thursday);
                if (fridayBox.Checked) Settings.Days.Add(DayOfWeek.Friday);
                if (saturdayBox.Checked) Settings.Days.Add(DayOfWeek.Saturday);
                if (sundayBox.Checked) Settings.Days.Add(DayOfWeek.Sunday);
                // Setting DialogResult before Close makes ShowDialog return OK, which is the
                // caller's signal to adopt Settings.
                DialogResult = DialogResult.OK;
                Close();
            };

            Controls.Add(enabledBox);
            Controls.Add(nameLabel);
            Controls.Add(nameBox);
            Controls.Add(urlLabel);
            Controls.Add(urlBox);
            Controls.Add(alwaysBox);
            Controls.Add(scheduledBox);
            Controls.Add(startLabel);
            Controls.Add(startHourBox);
            Controls.Add(startColon);
            Controls.Add(startMinuteBox);
            Controls.Add(stopLabel);
            Controls.Add(stopHourBox);
            Controls.Add(stopColon);
            Controls.Add(stopMinuteBox);
            Controls.Add(daysLabel);
            Controls.Add(mondayBox);
            Controls.Add(tuesdayBox);
            Controls.Add(wednesdayBox);
            Controls.Add(thursdayBox);
            Controls.Add(fridayBox);
            Controls.Add(saturdayBox);
            Controls.Add(sundayBox);
            Controls.Add(cancelButton);
            Controls.Add(removeButton);
            Controls.Add(saveButton);
        }

        /// <summary>
        /// This is the working copy that the controls are filled from and that SAVE LINK writes
        /// into.
        /// </summary>
        public BroadcastSettings Settings { get; private set; }

        /// <summary>
        /// This builds a gray label at the given position. The method shares its name with the
        /// Label type, so a call such as Label("STREAM NAME", ...) runs this helper, while Label
        /// used as a declared type still means the WinForms class.
        /// </summary>
        private Label Label(string text, int left, int top, int width)
        {
            Label label = new Label();
            label.Text = text;
            label.Left = left;
            label.Top = top;
            label.Width = width;
            label.ForeColor = Color.FromArgb(190, 190, 190);
            return label;
        }

        /// <summary>
        /// The box becomes a drop-down list, so the user cannot type and only listed values can be
        /// picked. Values from min to max are added zero-padded; for example, 0 and 23 give 24
        /// items from "00" to "23". The item whose text equals selected is then chosen. If none
        /// matches, the selection stays empty and Save falls back.
        /// </summary>
        private void ConfigureTimePicker(ComboBox box, int left, int top, int width, int min, int max, string selected)
        {
            box.Left = left;
            box.Top = top;
            box.Width = width;
            box.DropDownStyle = ComboBoxStyle.DropDownList;
            box.BackColor = Color.Black;
            box.ForeColor = Color.White;
            box.FlatStyle = FlatStyle.Flat;
            box.Font = new Font("Microsoft Sans Serif", 7.25f, FontStyle.Regular);
            // Clearing first means a second call on the same box does not duplicate the items.
            box.Items.Clear();
            for (int value = min; value <= max; value++)
            {
                box.Items.Add(Pad(value));
            }
            box.SelectedItem = selected;
        }

        private string Pad(int value)
        {
            // Two-digit format: 5 becomes "05" and 12 stays "12"; values of 100 or more keep all
            // their digits.
            return value.ToString("00");
        }

        /// <summary>
        /// When nothing is selected (null) or the text does not parse, the caller's fallback is
        /// returned unclamped. A parsed value is clamped to 0-23. Items from ConfigureTimePicker
        /// already parse to 0-23, so the clamp only matters for other values.
        /// </summary>
        private int AsHour(object value, int fallback)
        {
            int parsed;
            if (value != null && Int32.TryParse(value.ToString(), out parsed))
            {
                return ClampHour(parsed);
            }
            return fallback;
        }

        /// <summary>
        /// This works like AsHour but clamps to 0-59, so the item "45" gives 45 and a null
        /// selection gives the fallback.
        /// </summary>
        private int AsMinute(object value, int fallback)
        {
            int parsed;
            if (value != null && Int32.TryParse(value.ToString(), out parsed))
            {
                return ClampMinute(parsed);
            }
            return fallback;
        }

        /// <summary>
        /// For example, -3 gives 0, 30 gives 23 and 7 stays 7.
        /// </summary>
        private int ClampHour(int value)
        {
            if (value < 0)
            {
                return 0;
            }
            return value > 23 ? 23 : value;
        }

        /// <summary>
        /// For example, -1 gives 0, 75 gives 59 and 30 stays 30.
        /// </summary>
        private int ClampMinute(int value)
        {
            if (value < 0)
            {
                return 0;
            }
            return value > 59 ? 59 : value;
        }
    }
}
