/*
 * A modal grid editor shows and edits the category schedule rules. The constructor clones the
 * incoming rules, or clones the defaults from MusicRotationPlanner.GetDefaultRules when none are
 * given. It adds one row per rule under a fixed set of named columns and tints the rows that
 * RadioCategories.IsJingles recognises. SAVE commits any open cell edit, builds new ScheduleRule
 * objects from the cell values in CommitRules, exposes them as Rules and closes with OK. CANCEL
 * just closes. Edits live only in the grid cells until SAVE.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    public class CategoryScheduleForm : Form
    {
        /// <summary>
        /// These are private clones, so filling the grid never alters the caller's list or the
        /// default templates.
        /// </summary>
        private readonly List<ScheduleRule> rules;
        private readonly DataGridView grid;

        public CategoryScheduleForm(List<ScheduleRule> rules)
        {
            this.rules = CloneRules(rules ?? new List<ScheduleRule>());
            // An empty or null input is replaced by clones of the default rules, so the grid never
            // opens empty.
            if (this.rules.Count == 0)
            {
                foreach (ScheduleRule template in MusicRotationPlanner.GetDefaultRules())
                {
                    this.rules.Add(CloneRule(template));
                }
            }

            Text = "Category Schedule";
            StartPosition = FormStartPosition.CenterParent;
            Width = 1080;
            Height = 560;
            MinimumSize = new Size(900, 420);
            BackColor = Color.Black;
            ForeColor = Color.White;

            grid = new DataGridView();
            grid.Dock = DockStyle.Fill;
            grid.BackColor = Color.Black;
            grid.ForeColor = Color.White;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            // Users cannot add rows, so every grid row comes from a rule; CommitRules still skips
            // a new-row placeholder if one exists.
            grid.AllowUserToAddRows = false;
            grid.AllowUserToResizeColumns = false;
            grid.AllowUserToResizeRows = false;
            grid.RowHeadersVisible = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.EditMode = DataGridViewEditMode.EditOnEnter;

            // The column names are the keys CommitRules uses in row.Cells[...], and the column
            // order must match the value order passed to grid.Rows.Add below. Renaming or
            // reordering one side without the other breaks loading or saving.
            AddTextColumn("Category", "Category", false);
            AddNumberColumn("PlayNumber", "Play #");
            AddNumberColumn("RepeatAfterPlayCount", "Repeat After");
            AddNumberColumn("RepeatAfterSeconds", "Repeat Sec");
            AddNumberColumn("MinutesBeforeRepeat", "Min Aradan");
            AddNumberColumn("JaduPlayNumber", "Jadu Play #");
            AddNumberColumn("JaduRepeatAfterPlayCount", "Jadu Repeat");
            AddNumberColumn("JaduRepeatAfterSeconds", "Jadu Sec");
            AddCheckColumn("OverwriteJaduSchedule", "Overwrite Jadu");
            AddNumberColumn("Priority", "Priority");
            AddTextColumn("Notes", "Notes", false);

            foreach (ScheduleRule rule in this.rules)
            {
                // Rows.Add fills the cells by position in column order and returns the new row's
                // index, which the jingle tint uses.
                int rowIndex = grid.Rows.Add(
                    rule.Category,
                    rule.PlayNumber,
                    rule.RepeatAfterPlayCount,
                    rule.RepeatAfterSeconds,
                    rule.MinutesBeforeRepeat,
                    rule.JaduPlayNumber,
                    rule.JaduRepeatAfterPlayCount,
                    rule.JaduRepeatAfterSeconds,
                    rule.OverwriteJaduSchedule,
                    rule.Priority,
                    rule.Notes);

                // The row's default style overrides the columns' black and white, so jingle rows
                // stand out. The tint is applied once at load, so editing the category cell later
                // does not change it.
                if (RadioCategories.IsJingles(rule.Category))
                {
                    grid.Rows[rowIndex].DefaultCellStyle.BackColor = Color.FromArgb(20, 20, 20);
                    grid.Rows[rowIndex].DefaultCellStyle.ForeColor = Color.FromArgb(185, 225, 255);
                }
            }

            Panel buttons = new Panel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 46;
            buttons.BackColor = Color.Black;

            Button ok = new Button();
            ok.Text = "SAVE";
            ok.Width = 96;
            ok.Height = 30;
            ok.Left = 794;
            ok.Top = 9;
            ok.BackColor = Color.Black;
            ok.ForeColor = Color.FromArgb(255, 180, 0);
            ok.FlatStyle = FlatStyle.Flat;
            ok.FlatAppearance.BorderColor = Color.FromArgb(255, 180, 0);
            ok.Click += delegate
            {
                // EndEdit pushes a cell that is still being edited into its Value. Without it, the
                // last typed value would be missing when CommitRules reads the cells.
                grid.EndEdit();
                Rules = CommitRules();
                DialogResult = DialogResult.OK;
                Close();
            };

            Button cancel = new Button();
            cancel.Text = "CANCEL";
            cancel.Width = 96;
            cancel.Height = 30;
            cancel.Left = 898;
            cancel.Top = 9;
            cancel.BackColor = Color.Black;
            cancel.ForeColor = Color.White;
            cancel.FlatStyle = FlatStyle.Flat;
            cancel.FlatAppearance.BorderColor = Color.FromArgb(75, 75, 75);
            // Closing a modal form with no DialogResult set makes ShowDialog return Cancel, so
            // Rules stays null.
            cancel.Click += delegate { Close(); };

            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(grid);
            Controls.Add(buttons);
        }

        /// <summary>
        /// This is null until SAVE; it holds freshly built rules, not the clones used to fill the
        /// grid.
        /// </summary>
        public List<ScheduleRule> Rules { get; private set; }

        /// <summary>
        /// Each rule is rebuilt from the cell values rather than from the cloned list. The category
        /// is upper-cased invariantly. Numeric cells that are empty or hold no integer fall back to
        /// per-column defaults: a blank Repeat Sec gives 120, and a Priority of "abc" gives 50.
        /// Rows whose category is empty are left out.
        /// </summary>
        private List<ScheduleRule> CommitRules()
        {
            List<ScheduleRule> result = new List<ScheduleRule>();
            foreach (DataGridViewRow row in grid.Rows)
            {
                if (row.IsNewRow)
                {
                    continue;
                }

                ScheduleRule rule = new ScheduleRule();
                rule.Category = AsText(row.Cells["Category"].Value).ToUpperInvariant();
                rule.PlayNumber = AsInt(row.Cells["PlayNumber"].Value, 1);
                rule.RepeatAfterPlayCount = AsInt(row.Cells["RepeatAfterPlayCount"].Value, 1);
                rule.RepeatAfterSeconds = AsInt(row.Cells["RepeatAfterSeconds"].Value, 120);
                rule.MinutesBeforeRepeat = AsInt(row.Cells["MinutesBeforeRepeat"].Value, 60);
                rule.JaduPlayNumber = AsInt(row.Cells["JaduPlayNumber"].Value, 1);
                rule.JaduRepeatAfterPlayCount = AsInt(row.Cells["JaduRepeatAfterPlayCount"].Value, 0);
                rule.JaduRepeatAfterSeconds = AsInt(row.Cells["JaduRepeatAfterSeconds"].Value, 0);
                // A checked cell holds true, which AsBool reads as "True"; an untouched null cell
                // gives false.
                rule.OverwriteJaduSchedule = AsBool(row.Cells["OverwriteJaduSchedule"].Value, false);
                rule.Priority = AsInt(row.Cells["Priority"].Value, 50);
                rule.Notes = AsText(row.Cells["Notes"].Value);
                // Because an empty category drops the row, clearing a category cell removes that
                // rule when saving.
                if (rule.Category.Length > 0)
                {
                    result.Add(rule);
                }
            }
            return result;
        }

        /// <summary>
        /// Columns cannot be sorted, so the row order, and with it the order of the saved rules,
        /// stays the order in which they were loaded.
        /// </summary>
        private void AddTextColumn(string name, string header, bool readOnly)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.ReadOnly = readOnly;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.DefaultCellStyle.BackColor = Color.Black;
            column.DefaultCellStyle.ForeColor = Color.White;
            column.DefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 45, 45);
            column.DefaultCellStyle.SelectionForeColor = Color.FromArgb(255, 180, 0);
            grid.Columns.Add(column);
        }

        /// <summary>
        /// These are plain text cells: nothing limits input to digits, and values are parsed only
        /// in CommitRules through AsInt.
        /// </summary>
        private void AddNumberColumn(string name, string header)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.DefaultCellStyle.BackColor = Color.Black;
            column.DefaultCellStyle.ForeColor = Color.White;
            column.DefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 45, 45);
            column.DefaultCellStyle.SelectionForeColor = Color.FromArgb(255, 180, 0);
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Check box cells hold true, false or null, which AsBool turns into a bool.
        /// </summary>
        private void AddCheckColumn(string name, string header)
        {
            DataGridViewCheckBoxColumn column = new DataGridViewCheckBoxColumn();
            column.Name = name;
            column.HeaderText = header;
            column.SortMode = DataGridViewColumnSortMode.NotSortable;
            column.DefaultCellStyle.BackColor = Color.Black;
            column.DefaultCellStyle.ForeColor = Color.White;
            column.DefaultCellStyle.SelectionBackColor = Color.FromArgb(45, 45, 45);
            column.DefaultCellStyle.SelectionForeColor = Color.FromArgb(255, 180, 0);
            grid.Columns.Add(column);
        }

        private List<ScheduleRule> CloneRules(List<ScheduleRule> source)
        {
            List<ScheduleRule> clone = new List<ScheduleRule>();
            foreach (ScheduleRule rule in source)
            {
                clone.Add(CloneRule(rule));
            }
            return clone;
        }

        /// <summary>
        /// This copies field by field. A field added to ScheduleRule must also be added here, to
        /// the grid columns and to CommitRules, or this dialog drops it.
        /// </summary>
        private ScheduleRule CloneRule(ScheduleRule rule)
        {
            ScheduleRule result = new ScheduleRule();
            result.Category = rule.Category;
            result.PlayNumber = rule.PlayNumber;
            result.RepeatAfterPlayCount = rule.RepeatAfterPlayCount;
            result.RepeatAfterSeconds = rule.RepeatAfterSeconds;
            result.MinutesBeforeRepeat = rule.MinutesBeforeRepeat;
            result.JaduPlayNumber = rule.JaduPlayNumber;
            result.JaduRepeatAfterPlayCount = rule.JaduRepeatAfterPlayCount;
            result.JaduRepeatAfterSeconds = rule.JaduRepeatAfterSeconds;
            result.OverwriteJaduSchedule = rule.OverwriteJaduSchedule;
            result.Priority = rule.Priority;
            result.Notes = rule.Notes;
            return result;
        }

        private string AsText(object value)
        {
            // A null cell becomes an empty string, so CommitRules always has a string for
            // ToUpperInvariant and Length. The text is not trimmed, so a category made only of
            // spaces still counts as non-empty.
            return value == null ? string.Empty : Convert.ToString(value);
        }

        private int AsInt(object value, int fallback)
        {
            int result;
            // Only whole-number text parses: "12" gives 12, while "12.5" or "" gives the fallback.
            // A negative such as "-3" parses and is kept as it is.
            return value != null && int.TryParse(Convert.ToString(value), out result) ? result : fallback;
        }

        private bool AsBool(object value, bool fallback)
        {
            bool result;
            // Convert.ToString(true) gives "True", which bool.TryParse accepts; a null cell or
            // other text gives the fallback.
            return value != null && bool.TryParse(Convert.ToString(value), out result) ? result : fallback;
        }
    }
}
