using System;
using System.Drawing;
using System.Windows.Forms;

namespace FenvaBex.Forms
{
    /// <summary>
    /// Picks the date and time a program list goes on air. On OK, ScheduledAt holds the chosen
    /// minute; after CANCEL it is still the time the dialog opened at.
    /// </summary>
    public sealed class ProgramClockForm : Form
    {
        private readonly DateTimePicker datePicker;
        private readonly DateTimePicker timePicker;

        public DateTime ScheduledAt { get; private set; }

        public ProgramClockForm(DateTime scheduledAt)
        {
            ScheduledAt = scheduledAt;

            Text = "PROGRAM CLOCK";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(320, 150);
            BackColor = Theme.Window;
            ForeColor = Theme.Text;
            Font = Theme.BodyFont;

            Controls.Add(new Label { Text = "DATE", Left = 16, Top = 20, Width = 80, ForeColor = Theme.Muted, Font = Theme.SectionFont });
            datePicker = new DateTimePicker { Left = 100, Top = 16, Width = 200, Format = DateTimePickerFormat.Custom, CustomFormat = "dd/MM/yyyy", Value = scheduledAt.Date };
            Controls.Add(datePicker);

            Controls.Add(new Label { Text = "TIME", Left = 16, Top = 56, Width = 80, ForeColor = Theme.Muted, Font = Theme.SectionFont });
            // Time only, with up/down arrows instead of a calendar.
            timePicker = new DateTimePicker { Left = 100, Top = 52, Width = 100, Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Value = scheduledAt };
            Controls.Add(timePicker);

            Button ok = new Button { Text = "OK", Left = 126, Top = 100, Width = 80, Height = 30, BackColor = Theme.AccentGreen, ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            ok.Click += OkClick;
            Button cancel = new Button { Text = "CANCEL", Left = 216, Top = 100, Width = 84, Height = 30, BackColor = Theme.Danger, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private void OkClick(object sender, EventArgs e)
        {
            // The date comes from one picker and the hour and minute from the other; seconds are
            // dropped, as the clock label shows only minutes.
            DateTime date = datePicker.Value.Date;
            DateTime time = timePicker.Value;
            ScheduledAt = new DateTime(date.Year, date.Month, date.Day, time.Hour, time.Minute, 0);
            DialogResult = DialogResult.OK;
        }
    }
}
