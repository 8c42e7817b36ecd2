using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Models;

namespace FenvaBex.Forms
{
    public partial class SpotSchedulerForm
    {
        /// <summary>
        /// Not shown on the form; SAVE resets it to a single "0" item.
        /// </summary>
        private readonly ComboBox ReverseModeBox = new ComboBox();

        /// <summary>
        /// Redraws the grid from scheduleRows after the list itself changed. The loading flag is
        /// held meanwhile, so the rows the grid adds again are not taken for new rows. Rows are
        /// added with ADD 1 only, which gives them their defaults and Id: the list offers the grid
        /// no blank row of its own, so the last grid row is the row ADD 1 just added.
        /// </summary>
        private void RefreshScheduleGrid()
        {
            bool wasLoading = loading;
            loading = true;
            try
            {
                gridSource.AllowNew = false;
                gridSource.ResetBindings(false);
            }
            finally
            {
                loading = wasLoading;
            }
        }

        private SpotScheduleItem CreateDefaultRow()
        {
            SpotScheduleItem row = new SpotScheduleItem();
            ApplyDefaultValues(row);
            return row;
        }

        /// <summary>
        /// Fills only what a row lacks: an Id no other schedule has and the bottom controls' deck
        /// wait and cancel values. Values already set are kept, so rows that came from COMMERCIAL
        /// or an earlier save stay as they were.
        /// </summary>
        private void ApplyDefaultValues(SpotScheduleItem row)
        {
            if (row == null)
            {
                return;
            }

            if (row.Id <= 0)
            {
                row.Id = scheduleRows.Where(other => other != null).Select(other => other.Id).DefaultIfEmpty(0).Max() + 1;
            }
            if (String.IsNullOrWhiteSpace(row.NowPlaying))
            {
                row.NowPlaying = AsZeroOne(nowPlayingWaitModeBox.Text);
            }
            if (String.IsNullOrWhiteSpace(row.UseCount))
            {
                row.UseCount = cancelIfNextTrackWouldStartBox.Checked ? "1" : "0";
            }
        }

        private void SetAllColumnNoSort()
        {
            foreach (DataGridViewColumn column in grid.Columns)
            {
                column.SortMode = DataGridViewColumnSortMode.NotSortable;
            }
        }

        /// <summary>
        /// Black cells with white text; the selected row is dark grey with amber text. The grid
        /// behind the rows is black too.
        /// </summary>
        private void ConfigureGridStyle(DataGridViewCellStyle style)
        {
            style.BackColor = Color.Black;
            style.ForeColor = Color.White;
            style.SelectionBackColor = Color.FromArgb(45, 45, 45);
            style.SelectionForeColor = Color.FromArgb(255, 180, 0);
            grid.BackgroundColor = Color.Black;
            grid.GridColor = Color.FromArgb(75, 75, 75);
        }
    }
}
