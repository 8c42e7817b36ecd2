/*
 * Tests for scheduled commercial spots. They build a fresh MainForm, swap in its private schedule,
 * spot and queue state, and call its private checking methods with fixed times to see which spots
 * are queued, in what order and with what status. Other tests drive the commercial dialog and the
 * spot scheduler form, and check what each writes back into the main form's lists. A last test
 * checks the on-air banner. Schedules must be in place before CheckScheduledSpots runs, because
 * the checks read those lists when they are called.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Forms;
using FenvaBex.Models;
using Xunit;

namespace FenvaBex.Tests
{
    public class SpotTests
    {
        // 1 January 2024 is a Monday (DayOfWeek 1).
        private static readonly DateTime MondayTen = new DateTime(2024, 1, 1, 10, 0, 0);

        /// <summary>
        /// Each spot is due from its minute until 90 seconds after it, and only on its listed days;
        /// an empty day list means every day. FIRST, then SECOND, then unordered, then LAST, with
        /// the order words matched in any case and "1, 2" read with its space.
        /// </summary>
        [Fact]
        public void DueSpotsQueueInTheirWindowOnTheirDaysOncePerDayInPlayOrder()
        {
            using (MainForm main = App.CreateFresh())
            {
                // Manual mode keeps the queued break from being started on the deck.
                Priv.Set(main, "automatic", false);
                // The queue is fetched once, so every later assert relies on MainForm adding into
                // this same list instance.
                IList<PlaylistTrack> queue = Priv.Get<IList<PlaylistTrack>>(main, "queue");
                SpotScheduleItem off = Schedule(6, "Off", "10:00", "", "");
                off.Active = false;
                Priv.Set(main, "spotSchedules", new List<SpotScheduleItem>
                {
                    Schedule(1, "Last", "10:00", "last", ""),
                    Schedule(2, "Monday", "10:00", "", "1"),
                    Schedule(3, "Second", "10:00", "SECOND", "1, 2"),
                    Schedule(4, "First", "10:00", "FIRST", ""),
                    Schedule(5, "Tuesday", "10:00", "", "2"),
                    off
                });

                // 09:59:59 is one second early and 10:01:31 is one second past the 90-second
                // window, so neither call queues anything.
                Priv.Call(main, "CheckScheduledSpots", MondayTen.AddSeconds(-1));
                Priv.Call(main, "CheckScheduledSpots", MondayTen.AddSeconds(91));
                Assert.Empty(queue);

                Priv.Call(main, "CheckScheduledSpots", MondayTen.AddSeconds(90));
                // On Monday, Tuesday's schedule (day 2) is skipped and the inactive "Off" is never
                // queued; the other four sort by PlayOrder.
                Assert.Equal(new[] { "First", "Second", "Monday", "Last" }, queue.Select(track => track.Title));
                Assert.All(queue, track => Assert.Equal("SPOT 10:00", track.Status));
                Assert.Equal("SPOT SAFETY: queued 4 scheduled spots", Priv.Get<Label>(main, "status").Text);

                // Once a day: the break has left the queue, yet the same day does not queue it again.
                queue.Clear();
                // 10:00:30 is still inside the window, so only the once-per-day record keeps this
                // call from queueing again.
                Priv.Call(main, "CheckScheduledSpots", MondayTen.AddSeconds(30));
                Assert.Empty(queue);

                // Tuesday 10:00:00 is a new day, so the break queues again: "Second" stays because
                // "1, 2" includes 2, and "Tuesday" replaces "Monday".
                Priv.Call(main, "CheckScheduledSpots", MondayTen.AddDays(1));
                Assert.Equal(new[] { "First", "Second", "Tuesday", "Last" }, queue.Select(track => track.Title));
            }
        }

        /// <summary>
        /// The dialog edits the main form's own schedule list, which the test holds as `schedules`,
        /// so additions and removals show up there at once.
        /// </summary>
        [Fact]
        public void CommercialAddsSchedulesRefusesBadInputAndHandsModeAndPlayNowToMainForm()
        {
            using (MainForm main = App.CreateFresh())
            {
                List<SpotItem> spots = Priv.Get<List<SpotItem>>(main, "spots");
                spots.Add(new SpotItem { Id = 4, Title = "Bakery", FileName = "/spots/bakery.wav", Active = true });
                spots.Add(new SpotItem { Id = 9, Title = "Garage", FileName = "/spots/garage.wav", Active = true });
                List<SpotScheduleItem> schedules = Priv.Get<List<SpotScheduleItem>>(main, "spotSchedules");
                schedules.Add(Schedule(7, "Old", "08:00", "", ""));

                Ui.Drive<CommercialScheduleForm>(main, "OpenCommercials", dialog =>
                {
                    ComboBox spotBox = Priv.Get<ComboBox>(dialog, "spotBox");
                    TextBox timeBox = Priv.Get<TextBox>(dialog, "timeBox");
                    timeBox.Text = "25:99";
                    // "25:99" is not a valid time; a non-null result from AddSchedule marks a
                    // refusal, and null marks a success.
                    Assert.NotNull(Priv.Call(dialog, "AddSchedule"));
                    // A valid time with no spot selected is refused as well, so the list still
                    // holds only "Old".
                    spotBox.SelectedIndex = -1;
                    timeBox.Text = "10:05";
                    Assert.NotNull(Priv.Call(dialog, "AddSchedule"));
                    Assert.Single(schedules);

                    spotBox.SelectedIndex = 1;
                    timeBox.Text = "9:05";
                    Priv.Get<TextBox>(dialog, "daysBox").Text = "1,3";
                    Priv.Get<ComboBox>(dialog, "orderBox").SelectedItem = "FIRST";
                    // Index 1 is Garage (spot Id 9); "9:05" is stored padded as "09:05", and the
                    // new Id is 8, one above the highest existing Id of 7.
                    Assert.Null(Priv.Call(dialog, "AddSchedule"));
                    SpotScheduleItem added = schedules[1];
                    Assert.Equal(new object[] { 8, 9, "Garage", "/spots/garage.wav", true, "09:05", "1,3", "FIRST" },
                        new object[] { added.Id, added.SpotId, added.SpotTitle, added.FileName, added.Active, added.Time, added.DaysOfWeek, added.PlayOrder });
                    spotBox.SelectedIndex = 0;
                    Priv.Get<ComboBox>(dialog, "orderBox").SelectedItem = "NONE";
                    // The next Id is 9, one above 8, and the "NONE" order is stored as an empty
                    // string.
                    Assert.Null(Priv.Call(dialog, "AddSchedule"));
                    Assert.Equal(9, schedules[2].Id);
                    Assert.Equal("", schedules[2].PlayOrder);

                    // The first REMOVE is expected to leave all three schedules. Once row 0
                    // ("Old", Id 7) is selected, the next REMOVE takes it out.
                    Ui.Click(dialog, "REMOVE");
                    Assert.Equal(3, schedules.Count);
                    DataGridView grid = Priv.Get<DataGridView>(dialog, "scheduleGrid");
                    grid.Rows[0].Selected = true;
                    Ui.Click(dialog, "REMOVE");
                    Assert.Equal(new[] { 8, 9 }, schedules.Select(schedule => schedule.Id));

                    Priv.Get<RadioButton>(dialog, "exactTimeButton").Checked = true;
                    grid.Rows[0].Selected = true;
                    grid.Rows[1].Selected = true;
                    // Both remaining rows go to PLAY NOW in exact-time mode; MainForm puts them at
                    // the head of its queue, in grid order.
                    Ui.Click(dialog, "PLAY NOW");
                });

                // The radio choice reaches MainForm as the string "EXACT_TIME".
                Assert.Equal("EXACT_TIME", Priv.Get<string>(main, "commercialSpotMode"));
                Assert.Equal("PLAY NOW: queued 2 spots first", Priv.Get<Label>(main, "status").Text);
                Assert.Equal(new[] { "Garage", "Bakery" }, Priv.Get<IList<PlaylistTrack>>(main, "queue").Take(2).Select(track => track.Title));

                Ui.Drive<CommercialScheduleForm>(main, "OpenCommercials", dialog =>
                {
                    // Reopening the dialog shows the stored mode, and PLAY NOW with no rows
                    // selected only sets a status message.
                    Assert.True(Priv.Get<RadioButton>(dialog, "exactTimeButton").Checked);
                    Ui.Click(dialog, "PLAY NOW");
                });
                Assert.Equal("No commercials selected", Priv.Get<Label>(main, "status").Text);
            }
        }

        /// <summary>
        /// The spot scheduler grid and the commercial dialog share one schedule list. "10:05"
        /// splits into Hour "10" and Minute "05", and a saved row is queued by CheckScheduledSpots
        /// like any other.
        /// </summary>
        [Fact]
        public void ASpotsRowIsTheSameScheduleCommercialKeepsAndPlaysAtItsTime()
        {
            using (MainForm main = App.CreateFresh())
            {
                Priv.Set(main, "automatic", false);
                Priv.Get<List<SpotScheduleItem>>(main, "spotSchedules").Add(Schedule(3, "Bakery", "10:05", "", "1,2"));

                Ui.Drive<SpotSchedulerForm>(main, "OpenSpots", form =>
                {
                    DataGridView grid = Priv.Get<DataGridView>(form, "grid");
                    DataGridViewRow commercial = grid.Rows[0];
                    Assert.Equal(new object[] { true, "1,2", "10", "05", "/spots/bakery.wav" },
                        new[] { "Enabled", "Day", "Hour", "Minute", "File1" }.Select(name => commercial.Cells[name].Value));

                    Ui.Click(form, "ADD 1");
                    DataGridViewRow row = grid.Rows[grid.Rows.Count - 1];
                    row.Cells["Enabled"].Value = true;
                    row.Cells["Day"].Value = "3";
                    row.Cells["Hour"].Value = "21";
                    // A one-digit minute "7" is accepted and stored so that the queued spot's
                    // status reads "SPOT 21:07".
                    row.Cells["Minute"].Value = "7";
                    row.Cells["File1"].Value = "/spots/row.wav";
                    Ui.Click(form, "SAVE");
                });
                Assert.Equal("Spot scheduler saved", Priv.Get<Label>(main, "status").Text);

                // 3 January 2024 is a Wednesday (DayOfWeek 3).
                Priv.Call(main, "CheckScheduledSpots", new DateTime(2024, 1, 3, 21, 7, 10));
                // Bakery is not queued: its days are 1 and 2, and its time is 10:05. Only the new
                // row is due at 21:07:10, ten seconds into its window.
                PlaylistTrack spot = Assert.Single(Priv.Get<IList<PlaylistTrack>>(main, "queue"));
                Assert.Equal("/spots/row.wav", spot.FileName);
                Assert.Equal("SPOT 21:07", spot.Status);
            }
        }

        /// <summary>
        /// Saving builds new schedule objects, keeps every member of the existing spot and
        /// schedules, and gives the added row Id 6, one above the highest Id of 5.
        /// </summary>
        [Fact]
        public void SpotsSaveKeepsEverySpotAndScheduleMemberAndGivesNewRowsAFreeId()
        {
            SpotItem spot = new SpotItem { Id = 12, Client = "Bakery Ltd", Title = "Bakery", Active = true, FileName = "/spots/bakery.wav", Duration = "00:30" };
            SpotScheduleItem schedule = Schedule(5, "Bakery", "10:05", "LAST", "1,2");
            schedule.SpotId = 12;
            schedule.StartDate = new DateTime(2024, 1, 1);
            schedule.EndDate = new DateTime(2024, 12, 31);
            // The last queued day is kept as a yyyyMMdd string and must survive the save
            // unchanged.
            schedule.LastQueuedDate = "20240101";
            List<SpotScheduleItem> schedules = new List<SpotScheduleItem> { Schedule(2, "Other", "07:00", "", ""), schedule };

            using (SpotSchedulerForm form = new SpotSchedulerForm(new List<SpotItem> { spot }, schedules))
            {
                form.Show();
                Ui.Click(form, "ADD 1");
                // The deck wait and cancel choices go into every row.
                Priv.Get<ComboBox>(form, "nowPlayingWaitModeBox").SelectedItem = "1";
                Priv.Get<CheckBox>(form, "cancelIfNextTrackWouldStartBox").Checked = true;
                Ui.Click(form, "SAVE");

                Assert.Equal(DialogResult.OK, form.DialogResult);
                SpotItem savedSpot = Assert.Single(form.Spots);
                Assert.Equal(new object[] { 12, "Bakery Ltd", "Bakery", true, "/spots/bakery.wav", "00:30" },
                    new object[] { savedSpot.Id, savedSpot.Client, savedSpot.Title, savedSpot.Active, savedSpot.FileName, savedSpot.Duration });
                SpotScheduleItem saved = form.Schedules[1];
                // Saved schedules are new objects, so the caller's originals stay untouched until
                // it takes form.Schedules.
                Assert.NotSame(schedule, saved);
                Assert.Equal(new object[] { 5, 12, "Bakery", "LAST", schedule.StartDate, schedule.EndDate, "20240101", true, "1,2", "10:05", "/spots/bakery.wav" },
                    new object[] { saved.Id, saved.SpotId, saved.SpotTitle, saved.PlayOrder, saved.StartDate, saved.EndDate, saved.LastQueuedDate, saved.Active, saved.DaysOfWeek, saved.Time, saved.FileName });
                Assert.Equal(6, form.Schedules[2].Id);
                // The shared wait and cancel choices are expected to read "1" on all three rows,
                // the two existing ones and the added one.
                Assert.All(form.Schedules, row => Assert.Equal(new[] { "1", "1" }, new[] { row.NowPlaying, row.UseCount }));
            }
        }

        [Fact]
        public void SpotBannerShowsTheSpotOnAirBlinkingAndHidesWhenItEnds()
        {
            string file = Wav.Write(System.IO.Path.Combine(App.NewFolder(), "bakery.wav"), 0, 0.6, 0);
            using (MainForm main = App.CreateFresh())
            {
                // With the form timer stopped, only the test's explicit calls update the banner,
                // so its colour changes only when the test asks.
                Priv.Get<Timer>(main, "timer").Stop();
                main.Show();
                DateTime now = DateTime.Now;
                // Time is set to the current HH:mm, so `now` sits 0 to 59 seconds into the
                // 90-second window. No day list means any day qualifies.
                Priv.Get<List<SpotScheduleItem>>(main, "spotSchedules").Add(new SpotScheduleItem { Id = 1, SpotTitle = "Bakery", FileName = file, Active = true, Time = now.ToString("HH:mm") });
                // With nothing on air the due spot starts at once on a deck.
                Priv.Call(main, "CheckScheduledSpots", now);
                Label banner = Priv.Get<Label>(main, "spotOnAirBanner");

                Priv.Call(main, "UpdateSpotOnAirBanner", now);
                Assert.True(banner.Visible);
                Assert.Contains("Bakery", banner.Text);
                Color first = banner.BackColor;
                // 100 ms later the colour is unchanged, but 600 ms later it has flipped, so the
                // blink phase changes between those two points.
                Priv.Call(main, "UpdateSpotOnAirBanner", now.AddMilliseconds(100));
                Assert.Equal(first, banner.BackColor);
                Priv.Call(main, "UpdateSpotOnAirBanner", now.AddMilliseconds(600));
                Assert.NotEqual(first, banner.BackColor);

                System.Threading.Thread.Sleep(900);
                // The sleep lets the spot finish playing, so the banner hides on the next update.
                Priv.Call(main, "UpdateSpotOnAirBanner", DateTime.Now);
                Assert.False(banner.Visible);
            }
        }

        /// <summary>
        /// Builds an active schedule whose file name is the lower-cased title under "/spots/";
        /// "Bakery" gives "/spots/bakery.wav", the File1 value the grid test expects.
        /// </summary>
        private static SpotScheduleItem Schedule(int id, string title, string time, string order, string days)
        {
            return new SpotScheduleItem { Id = id, SpotTitle = title, FileName = "/spots/" + title.ToLowerInvariant() + ".wav", Active = true, Time = time, PlayOrder = order, DaysOfWeek = days };
        }
    }
}
