/*
 * Runs automatic playout from outside-supplied `now` values. It advances between decks, recovers
 * from stalled or silent players, inserts scheduled spots at the head of the queue, starts program
 * lists on the clock, rebuilds AUTO queue entries when the hourly pattern changes, and refreshes
 * the deck and meter displays. The methods share the deck state (`activeDeck`, `nextDeck`,
 * `fading`, `currentTrack`, `queue`) and several timestamps that use `DateTime.MinValue` to mean
 * "not started". Both recovery paths share `lastAutoRecoveryAt`, so neither can fire again within
 * 900 ms of the other. Scheduled spots are matched and de-duplicated by a normalized
 * "time|identity" key, so the same spot is not queued twice.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Controls;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Chooses what automatic mode should do next from the active deck's end, position and
        /// playing state. A playing deck is checked for a stalled position, overrun past its end
        /// and the crossfade point. A stopped deck is checked for a finished spot, a pending spot
        /// break or a long stop.
        /// </summary>
        private void CheckAutoAdvance()
        {
            DateTime now = DateTime.Now;
            // Clearing the watchdog here means a stall or stop timer that started before manual
            // mode or a fade cannot trigger recovery once automation resumes.
            if (!automatic || fading)
            {
                ResetAutoWatchdog();
                return;
            }

            // With no active deck there is nothing to measure. Either the broadcast is resumed
            // after its last spot, or the queue is refilled if empty and its head is played.
            if (String.IsNullOrEmpty(activeDeck))
            {
                if (IsLastSpotBeforeBroadcastReturn(now))
                {
                    ResumeBroadcastAfterLastSpot(now);
                    return;
                }

                if (queue.Count == 0)
                    RefillQueue();

                if (queue.Count > 0)
                    PlayNext(false);

                return;
            }

            int length = audio.GetPlaybackEndMilliseconds(activeDeck);
            int position = audio.GetPositionMilliseconds(activeDeck);
            bool isPlaying = audio.IsPlaying(activeDeck);

            if (isPlaying)
            {
                // A playing deck cancels any stopped timer, and its position is sampled so that an
                // unchanged position can be timed as a stall.
                deckNotPlayingSince = DateTime.MinValue;
                TrackPlaybackPosition(activeDeck, position, now);

                if (deckPositionStalledSince != DateTime.MinValue &&
                    now.Subtract(deckPositionStalledSince).TotalSeconds >= WatchdogStalledSeconds)
                {
                    AutoRecover("player position stalled");
                    return;
                }

                // Without a known length the remaining time cannot be computed, so only the stall
                // check above applies to such a deck.
                if (length <= 0)
                    return;

                // `remaining` turns negative once the position passes the playback end. The
                // overrun tests need `remaining <= -WatchdogEndGraceMilliseconds`, so with length
                // 180000 the track must reach 180000 plus the grace before they fire.
                int remaining = length - position;

                bool waitForPendingSpot = ShouldWaitForPendingScheduledSpotBreak();
                // An overrun is acted on only when something can follow. A pending spot break
                // starts first, a due spot at the head is simply played, and any other overrun
                // with a queue is treated as a failed advance. With an empty queue and no pending
                // break, the code falls through.
                if (remaining <= -WatchdogEndGraceMilliseconds)
                {
                    if (queue.Count > 0 || waitForPendingSpot)
                    {
                        if (waitForPendingSpot)
                        {
                            StartPendingScheduledSpotBreakAfterTrackEnd(now);
                            return;
                        }

                        if (ShouldWaitForCurrentTrackBeforeSpot())
                        {
                            PlayNext(false);
                            return;
                        }

                        AutoRecover("track ended without advance");
                        return;
                    }
                }

                // While the last spot before the broadcast returns is playing, nothing is advanced
                // here. The resume happens in the stopped branch or the no-deck branch.
                if (IsLastSpotBeforeBroadcastReturn(now))
                    return;

                bool waitForCurrentSong = ShouldWaitForCurrentTrackBeforeSpot();
                bool advanceWithoutMix = ShouldAdvanceWithoutMix();
                // Spots are never mixed out, so their lead is 0. Other tracks start the next item
                // `GetCrossfadeLeadMilliseconds` before the end.
                int fadeStart = advanceWithoutMix ? 0 : GetCrossfadeLeadMilliseconds();

                // With a spot break pending, the music is never crossfaded into the next queue
                // item. The break starts only after the track overruns its end.
                if (waitForPendingSpot)
                {
                    if (remaining <= -WatchdogEndGraceMilliseconds)
                        StartPendingScheduledSpotBreakAfterTrackEnd(now);

                    return;
                }

                // `position > 0` keeps a deck that has not reported progress yet from being
                // advanced. Example with a lead of 5250 ms: length 200000 and position 194800 give
                // remaining 5200, which is at most 5250, so the next track starts while this one
                // still plays.
                if (position > 0 && queue.Count > 0)
                {
                    // When a due spot is next or a spot is current, the switch waits for the
                    // overrun, giving a cut instead of a crossfade.
                    if (waitForCurrentSong)
                    {
                        if (remaining <= -WatchdogEndGraceMilliseconds)
                            PlayNext(false);
                    }
                    else if (advanceWithoutMix)
                    {
                        if (remaining <= -WatchdogEndGraceMilliseconds)
                            PlayNext(false);
                    }
                    else if (remaining <= fadeStart)
                    {
                        PlayNext(false);
                    }
                }
            }
            else
            {
                // The first tick that sees the deck stopped records the time. `stoppedSeconds`
                // then measures how long it has stayed stopped.
                if (deckNotPlayingSince == DateTime.MinValue)
                    deckNotPlayingSince = now;

                double stoppedSeconds = now.Subtract(deckNotPlayingSince).TotalSeconds;
                // An unknown length gives `remaining` 0. That counts as near the end in the
                // silence test below.
                int remaining = length > 0 ? length - position : 0;

                if (IsLastSpotBeforeBroadcastReturn(now))
                {
                    // The finished last spot must stay stopped for 0.8 s before the broadcast is
                    // resumed.
                    if (stoppedSeconds >= 0.8d)
                        ResumeBroadcastAfterLastSpot(now);

                    return;
                }

                // The 0.05 s minimum means the deck must be seen stopped on a second pass before
                // the pending break starts.
                if (ShouldWaitForPendingScheduledSpotBreak() && stoppedSeconds >= 0.05d)
                {
                    StartPendingScheduledSpotBreakAfterTrackEnd(now);
                    return;
                }

                // A finished spot, or music ending with a due spot next, advances at once instead
                // of waiting for the full stopped timeout.
                if (ShouldAdvanceWithoutMix() || ShouldWaitForCurrentTrackBeforeSpot())
                {
                    if (queue.Count > 0 && stoppedSeconds >= 0.05d)
                    {
                        PlayNext(false);
                        return;
                    }
                }

                // After `WatchdogStoppedSeconds` stopped, recovery runs unless this is a tolerated
                // gap: a known length, a position past 0, more than
                // `WatchdogSilenceRemainingMilliseconds` left, and an empty queue. The reason text
                // reports a silence gap when the deck stopped within that distance of its end.
                if (stoppedSeconds >= WatchdogStoppedSeconds)
                {
                    bool safeSilenceGap = length > 0 &&
                                          position > 0 &&
                                          remaining > WatchdogSilenceRemainingMilliseconds &&
                                          queue.Count == 0;

                    if (!safeSilenceGap || queue.Count > 0)
                        AutoRecover(remaining <= WatchdogSilenceRemainingMilliseconds ? "silence gap guarded" : "player stopped");
                }
            }
        }

        /// <summary>
        /// A spot on air is always cut to the next item at its end, never crossfaded.
        /// </summary>
        private bool ShouldAdvanceWithoutMix()
        {
            return IsSpotTrack(currentTrack);
        }

        /// <summary>
        /// True when the head of the queue is a spot that is due and the current track is not a
        /// spot. `IsQueuedSpotDueNow` also counts a spot with no readable time as due.
        /// </summary>
        private bool ShouldWaitForCurrentTrackBeforeSpot()
        {
            return queue != null &&
                   queue.Count > 0 &&
                   IsSpotTrack(queue[0]) &&
                   IsQueuedSpotDueNow(queue[0], DateTime.Now) &&
                   !IsSpotTrack(currentTrack);
        }

        /// <summary>
        /// Keeps a baseline of deck and position. A change of deck or of position resets the stall
        /// timer. An unchanged non-negative position starts the timer once, and later calls leave
        /// it running. After `ResetAutoWatchdog` the deck name is empty, so the next call only
        /// takes a new baseline.
        /// </summary>
        private void TrackPlaybackPosition(string deck, int position, DateTime now)
        {
            if (!String.Equals(watchdogDeck, deck, StringComparison.OrdinalIgnoreCase))
            {
                watchdogDeck = deck;
                watchdogPosition = position;
                deckPositionStalledSince = DateTime.MinValue;
                return;
            }

            if (position != watchdogPosition)
            {
                watchdogPosition = position;
                deckPositionStalledSince = DateTime.MinValue;
                return;
            }

            if (position >= 0 && deckPositionStalledSince == DateTime.MinValue)
                deckPositionStalledSince = now;
        }

        /// <summary>
        /// Stops the active deck, ignoring any exception, cancels the fade, and plays the queue
        /// head from deck A. Calls within 900 ms of the last recovery, or of a
        /// `ForceAutoAudioOnAir`, do nothing.
        /// </summary>
        private void AutoRecover(string reason)
        {
            DateTime now = DateTime.Now;
            if (lastAutoRecoveryAt != DateTime.MinValue &&
                now.Subtract(lastAutoRecoveryAt).TotalMilliseconds < 900d)
                return;

            lastAutoRecoveryAt = now;

            try
            {
                if (!String.IsNullOrEmpty(activeDeck))
                    audio.Stop(activeDeck);
            }
            catch
            {
            }

            fading = false;
            if (fadeTimer != null)
                fadeTimer.Stop();

            // Clearing `activeDeck` before `PlayNext` makes the next call to `CheckAutoAdvance`
            // take its no-deck branch if nothing starts.
            activeDeck = null;
            nextDeck = "A";
            ResetAutoWatchdog();

            if (queue.Count == 0)
                RefillQueue();

            if (queue.Count > 0)
            {
                Say("WATCHDOG PRO: " + reason + " - next track");
                PlayNext(false);
            }
            else
            {
                Say("WATCHDOG PRO: queue empty");
            }
        }

        /// <summary>
        /// Detects automatic mode that has gone silent, and restarts audio after the silence has
        /// lasted `AutoSilentRestartSeconds`. It stands aside while broadcasting or fading. With a
        /// broadcast requested, it guards only while a spot is current or at the head of the queue.
        /// </summary>
        private void EnsureAutoAudioOnAir(DateTime now)
        {
            if (!automatic || broadcasting || fading)
            {
                autoSilentSince = DateTime.MinValue;
                return;
            }

            bool spotQueued = broadcastRequested &&
                              ((currentTrack != null && IsSpotTrack(currentTrack)) ||
                               (queue != null && queue.Count > 0 && IsSpotTrack(queue[0])));

            if (broadcastRequested && !spotQueued)
            {
                autoSilentSince = DateTime.MinValue;
                return;
            }

            // A playing active deck is not silence. `RestoreActiveDeckAudio` is called and the
            // silence timer is cleared.
            if (!String.IsNullOrEmpty(activeDeck) && audio.IsPlaying(activeDeck))
            {
                RestoreActiveDeckAudio();
                autoSilentSince = DateTime.MinValue;
                return;
            }

            if (queue.Count == 0)
                RefillQueue();

            // An empty queue with no loaded deck is not treated as silence, so the guard does not
            // loop on nothing to play.
            if (queue.Count == 0 && String.IsNullOrEmpty(activeDeck))
            {
                autoSilentSince = DateTime.MinValue;
                return;
            }

            // The first silent check only stamps the time. A restart needs the silence to persist
            // across later checks.
            if (autoSilentSince == DateTime.MinValue)
            {
                autoSilentSince = now;
                return;
            }

            if (now.Subtract(autoSilentSince).TotalSeconds >= AutoSilentRestartSeconds)
                ForceAutoAudioOnAir("AUTO AUDIO GUARD");
        }

        /// <summary>
        /// A harder reset than `AutoRecover`. It stops monitoring, closes players A and B, and
        /// closes the broadcast player unless a broadcast is requested. It then clears every
        /// automation and broadcast flag and all deck state, and restarts from the queue. It shares
        /// the 900 ms throttle with `AutoRecover`.
        /// </summary>
        private void ForceAutoAudioOnAir(string reason)
        {
            DateTime now = DateTime.Now;
            if (lastAutoRecoveryAt != DateTime.MinValue &&
                now.Subtract(lastAutoRecoveryAt).TotalMilliseconds < 900d)
                return;

            lastAutoRecoveryAt = now;

            try
            {
                fading = false;
                if (fadeTimer != null)
                    fadeTimer.Stop();

                monitorAudio.Stop();

                // With a broadcast requested, the broadcast player is left open, and so are the
                // schedule flags cleared further down.
                if (!broadcastRequested)
                {
                    audio.SetVolume(BroadcastPlayer, 0);
                    audio.Stop(BroadcastPlayer);
                    audio.ClosePlayer(BroadcastPlayer);
                }

                audio.ClosePlayer("A");
                audio.ClosePlayer("B");
            }
            catch
            {
            }

            automatic = true;
            broadcasting = false;
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            if (!broadcastRequested)
            {
                broadcastScheduleControlled = false;
                broadcastStandby = false;
                broadcastInterruptedForSpots = false;
            }
            activeDeck = null;
            nextDeck = "A";
            // Clearing `currentTrack` and the loaded names before `PlayNext` means nothing from
            // the closed players is treated as still loaded.
            currentTrack = null;
            currentTrackStartedAt = DateTime.MinValue;
            loadedA = null;
            loadedB = null;
            autoSilentSince = DateTime.MinValue;
            ResetAutoWatchdog();

            if (queue.Count == 0)
                RefillQueue();

            if (queue.Count > 0)
            {
                Say(reason + ": restart audio");
                PlayNext(false);
                RestoreActiveDeckAudio();
            }
            else
            {
                Say(reason + ": queue empty");
            }
        }

        /// <summary>
        /// Setting `watchdogDeck` empty forces the next `TrackPlaybackPosition` call to take a
        /// fresh baseline instead of comparing against an old deck.
        /// </summary>
        private void ResetAutoWatchdog()
        {
            deckNotPlayingSince = DateTime.MinValue;
            deckPositionStalledSince = DateTime.MinValue;
            watchdogDeck = String.Empty;
            watchdogPosition = -1;
        }

        /// <summary>
        /// Finds spot schedules due now and queues them as one break. A schedule is due from its
        /// time until 90 s later, on an allowed day within its date range. Example: time "9:05" is
        /// due from 09:05:00 to 09:06:30, and a tick first seen at 09:06:31 misses it for that day.
        /// </summary>
        private void CheckScheduledSpots(DateTime now)
        {
            if (spotSchedules == null || spotSchedules.Count == 0)
                return;

            var dueSchedules = new List<SpotScheduleItem>();
            string dateKey = now.ToString("yyyyMMdd");

            foreach (SpotScheduleItem schedule in spotSchedules)
            {
                if (!schedule.Active)
                    continue;

                if (schedule.StartDate != DateTime.MinValue && now.Date < schedule.StartDate.Date)
                    continue;

                if (schedule.EndDate != DateTime.MinValue && now.Date > schedule.EndDate.Date)
                    continue;

                if (!IsSpotActiveForDay(schedule, now.DayOfWeek))
                    continue;

                TimeSpan scheduledTime;
                if (!TimeSpan.TryParse(schedule.Time, out scheduledTime))
                    continue;

                DateTime scheduledAt = now.Date.Add(scheduledTime);
                DateTime graceStart = scheduledAt;
                DateTime graceEnd = scheduledAt.AddSeconds(90d);
                // Two keys guard against requeueing. One is the schedule id plus the date. The
                // other is the date, normalized time and spot identity, which also catches two
                // schedules for the same spot at the same time.
                string key = schedule.Id + "|" + dateKey;
                string dueKey = SpotDueKey(schedule, dateKey);
                // `LastQueuedDate` is accepted either as a plain date key or as a due key. New
                // entries store the due key.
                bool alreadyQueuedToday = String.Equals(schedule.LastQueuedDate, dateKey, StringComparison.OrdinalIgnoreCase) ||
                                          String.Equals(schedule.LastQueuedDate, dueKey, StringComparison.OrdinalIgnoreCase);

                if (now >= graceStart && now <= graceEnd &&
                    !alreadyQueuedToday &&
                    !queuedSpotKeys.Contains(key) &&
                    !queuedSpotKeys.Contains(dueKey) &&
                    !IsSpotAlreadyQueuedOrPlaying(schedule))
                {
                    dueSchedules.Add(schedule);
                    queuedSpotKeys.Add(key);
                    queuedSpotKeys.Add(dueKey);
                    // The due key is written back to the schedule as well as to the in-memory set,
                    // so the same spot is not queued again after `queuedSpotKeys` is emptied.
                    schedule.LastQueuedDate = dueKey;
                }
            }

            if (dueSchedules.Count == 0)
                return;

            RemoveDuplicateScheduledSpotsFromQueue();

            // Grouping by due key after ordering keeps only the first schedule
            // `OrderSpotSchedules` places for each time and identity.
            List<SpotScheduleItem> uniqueDueSchedules = OrderSpotSchedules(dueSchedules)
                .GroupBy(schedule => SpotDueKey(schedule, dateKey), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            QueueScheduledSpotBreakNow(uniqueDueSchedules, now);
        }

        /// <summary>
        /// Releases the held break once the current song no longer holds it. The list is copied and
        /// cleared before queueing, so a nested call finds nothing pending.
        /// </summary>
        private void CheckPendingScheduledSpotBreak(DateTime now)
        {
            if (pendingScheduledSpotBreak.Count == 0)
                return;

            if (ShouldHoldScheduledSpotBreakForCurrentSong(now))
                return;

            var schedulesToQueue = pendingScheduledSpotBreak.ToList();
            pendingScheduledSpotBreak.Clear();
            QueueScheduledSpotBreakNow(schedulesToQueue, now);
        }

        /// <summary>
        /// Holding a break applies only in plain automatic mode: no broadcast requested, running or
        /// interrupted for spots, and no spot on air.
        /// </summary>
        private bool ShouldWaitForPendingScheduledSpotBreak()
        {
            return pendingScheduledSpotBreak.Count > 0 &&
                   automatic &&
                   !broadcastRequested &&
                   !broadcasting &&
                   !broadcastInterruptedForSpots &&
                   !IsSpotTrack(currentTrack);
        }

        /// <summary>
        /// Ends the current track and releases the pending break. With `activeDeck` cleared,
        /// `ShouldHoldScheduledSpotBreakForCurrentSong` returns false, so the break is queued
        /// immediately.
        /// </summary>
        private void StartPendingScheduledSpotBreakAfterTrackEnd(DateTime now)
        {
            if (pendingScheduledSpotBreak.Count == 0)
                return;

            try
            {
                if (!String.IsNullOrEmpty(activeDeck))
                    audio.Stop(activeDeck);
            }
            catch
            {
            }

            activeDeck = null;
            nextDeck = "A";
            ResetAutoWatchdog();
            CheckPendingScheduledSpotBreak(now);
        }

        /// <summary>
        /// Holds the break while music plays, fades or sits paused before its end. It also holds
        /// when a song is stopped at a position above 0 and more than
        /// `WatchdogEndGraceMilliseconds` before its end. It never holds when the wait setting is
        /// off, outside automatic mode, with any broadcast state, or while a spot is on air.
        /// </summary>
        private bool ShouldHoldScheduledSpotBreakForCurrentSong(DateTime now)
        {
            if (!CommercialSpotsWaitForSong())
                return false;

            if (!automatic)
                return false;

            if (broadcastRequested || broadcasting || broadcastInterruptedForSpots)
                return false;

            if (IsSpotTrack(currentTrack))
                return false;

            if (String.IsNullOrEmpty(activeDeck))
                return false;

            if (fading)
                return true;

            if (audio.IsPlaying(activeDeck))
                return true;

            int length = audio.GetPlaybackEndMilliseconds(activeDeck);
            int position = audio.GetPositionMilliseconds(activeDeck);
            return length > 0 && position > 0 && position < length - WatchdogEndGraceMilliseconds;
        }

        private void AddPendingScheduledSpots(IEnumerable<SpotScheduleItem> schedulesToAdd, string dateKey)
        {
            if (schedulesToAdd == null)
                return;

            // Seeding the set from the schedules already pending skips both existing entries and
            // repeats within `schedulesToAdd`.
            var existing = new HashSet<string>(
                pendingScheduledSpotBreak.Select(schedule => SpotDueKey(schedule, dateKey)),
                StringComparer.OrdinalIgnoreCase);

            foreach (SpotScheduleItem schedule in schedulesToAdd)
            {
                string key = SpotDueKey(schedule, dateKey);
                if (existing.Contains(key))
                    continue;

                pendingScheduledSpotBreak.Add(schedule);
                existing.Add(key);
            }
        }

        /// <summary>
        /// Puts the break at the head of the queue in schedule order, removes duplicates, and saves
        /// and redraws the queue. It then starts the break through the broadcast path or, failing
        /// that, `CheckDueSpotBreak`.
        /// </summary>
        private void QueueScheduledSpotBreakNow(IList<SpotScheduleItem> schedulesToQueue, DateTime now)
        {
            if (schedulesToQueue == null || schedulesToQueue.Count == 0)
                return;

            RemoveDuplicateScheduledSpotsFromQueue();

            List<SpotScheduleItem> orderedSchedules = OrderSpotSchedules(schedulesToQueue)
                .GroupBy(schedule => SpotDueKey(schedule, now.ToString("yyyyMMdd")), StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            // Inserting from the end at index 0 keeps the order. For [S1, S2, S3], S3 goes in
            // first, then S2 and S1 ahead of it, giving S1, S2, S3 before the older items.
            for (int i = orderedSchedules.Count - 1; i >= 0; i--)
                queue.Insert(0, ToSpotTrack(orderedSchedules[i]));

            // Because the new spots are now first, this second pass removes older copies with the
            // same time and identity further down the queue. The count is reported.
            int removedDuplicates = RemoveDuplicateScheduledSpotsFromQueue();

            RenumberQueue();
            SaveLibrary();
            RefreshQueue();
            Say("SPOT SAFETY: queued " + orderedSchedules.Count + " scheduled spots" + (removedDuplicates > 0 ? " | duplicates removed " + removedDuplicates : ""));
            if (!TryStartQueuedSpotBreakForBroadcast(now))
                CheckDueSpotBreak(now);
        }

        /// <summary>
        /// Plays the spot at the head of the queue once it is due and no spot is still playing.
        /// Broadcast states are handed to the broadcast starter instead. In automatic mode it runs
        /// unless the current track holds the spot.
        /// </summary>
        private void CheckDueSpotBreak(DateTime now)
        {
            if (queue == null || queue.Count == 0)
                return;

            PlaylistTrack nextTrack = queue[0];
            if (!IsSpotTrack(nextTrack))
                return;

            if (!IsQueuedSpotDueNow(nextTrack, now))
                return;

            if (IsCurrentSpotStillPlaying(now))
                return;

            if (broadcastRequested || broadcasting || broadcastInterruptedForSpots)
            {
                TryStartQueuedSpotBreakForBroadcast(now);
                return;
            }

            if (!automatic)
                return;

            if (ShouldHoldDueSpotUntilCurrentTrackEnds())
                return;

            // Only the `activeDeck` reference to the music is cleared here, with no `audio.Stop`
            // call. `nextDeck` returns to A before the spot plays.
            if (!String.IsNullOrEmpty(activeDeck) && !IsSpotTrack(currentTrack))
            {
                activeDeck = null;
                nextDeck = "A";
                ResetAutoWatchdog();
            }

            if (queue.Count > 0 && IsSpotTrack(queue[0]))
            {
                Say("SPOT SAFETY: scheduled spot on time");
                PlayNext(false);
            }
        }

        private bool ShouldHoldDueSpotUntilCurrentTrackEnds()
        {
            if (queue == null || queue.Count == 0)
                return false;

            return ShouldHoldSpotUntilCurrentTrackEnds(queue[0], false);
        }

        /// <summary>
        /// While a spot plays on the active deck, the banner above the queue shows its title and
        /// blinks between two greens every 500 ms. Otherwise it is hidden.
        /// </summary>
        private void UpdateSpotOnAirBanner(DateTime now)
        {
            if (spotOnAirBanner == null)
                return;

            bool spotOnAir = IsSpotTrack(currentTrack) && IsDeckOnAir(activeDeck);
            if (!spotOnAir)
            {
                if (spotOnAirBanner.Visible)
                    spotOnAirBanner.Visible = false;
                return;
            }

            // `spotBlinkOn` flips at most once per 500 ms. The first tick that sees a spot on air
            // flips it at once, because `nextSpotBlink` starts out in the past.
            if (now >= nextSpotBlink)
            {
                spotBlinkOn = !spotBlinkOn;
                nextSpotBlink = now.AddMilliseconds(500);
            }

            // A row made in SPOTS has only its file, so the file name stands in for a missing
            // title, as on the deck.
            string title = String.IsNullOrWhiteSpace(currentTrack.Title) ? Path.GetFileNameWithoutExtension(currentTrack.FileName ?? String.Empty) : currentTrack.Title;
            string text = "SPOT ON AIR: " + title;
            if (!String.Equals(spotOnAirBanner.Text, text, StringComparison.Ordinal))
                spotOnAirBanner.Text = text;
            spotOnAirBanner.BackColor = spotBlinkOn ? Green : Color.FromArgb(0, 82, 48);
            if (!spotOnAirBanner.Visible)
                spotOnAirBanner.Visible = true;
        }

        /// <summary>
        /// A spot with no readable time counts as due at once. A timed spot becomes due 250 ms
        /// before its time of day, measured against today. Example: spot at 14:00 and now
        /// 13:59:59.800 is due, because 13:59:59.750 has passed.
        /// </summary>
        private bool IsQueuedSpotDueNow(PlaylistTrack track, DateTime now)
        {
            TimeSpan spotTime;
            if (!TryGetSpotTrackTime(track, out spotTime))
                return true;

            DateTime spotAt = now.Date.Add(spotTime);
            if (now < spotAt.AddMilliseconds(-250d))
                return false;

            return true;
        }

        /// <summary>
        /// Reads the time from a status such as "SPOT 14:00". It returns false when the status
        /// carries no time or the text does not parse.
        /// </summary>
        private static bool TryGetSpotTrackTime(PlaylistTrack track, out TimeSpan time)
        {
            time = TimeSpan.Zero;
            string rawTime = ExtractSpotStatusTime(track == null ? null : track.Status);
            if (String.IsNullOrWhiteSpace(rawTime))
                return false;

            return TimeSpan.TryParse(rawTime, out time);
        }

        /// <summary>
        /// Keeps the first spot for each time and identity and removes later ones. `i--` revisits
        /// the index that `RemoveAt` filled. A spot with neither time nor identity produces the key
        /// "|" and is never removed.
        /// </summary>
        private int RemoveDuplicateScheduledSpotsFromQueue()
        {
            if (queue == null || queue.Count == 0)
                return 0;

            int removed = 0;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < queue.Count; i++)
            {
                PlaylistTrack track = queue[i];
                if (!IsSpotTrack(track))
                    continue;

                string key = ExtractSpotStatusTime(track.Status) + "|" + SpotIdentity(track.FileName, track.Title);
                if (key == "|")
                    continue;

                if (seen.Contains(key))
                {
                    queue.RemoveAt(i);
                    removed++;
                    i--;
                    continue;
                }

                seen.Add(key);
            }

            return removed;
        }

        private bool IsSpotAlreadyQueuedOrPlaying(SpotScheduleItem schedule)
        {
            // Both an identity and a time are needed. Without either, a schedule never counts as
            // already queued.
            string identity = SpotIdentity(schedule == null ? null : schedule.FileName, schedule == null ? null : schedule.SpotTitle);
            string scheduleTime = NormalizeSpotTime(schedule == null ? null : schedule.Time);
            if (identity.Length == 0 || scheduleTime.Length == 0)
                return false;

            if (IsMatchingScheduledSpot(currentTrack, identity, scheduleTime))
                return true;

            if (queue == null)
                return false;

            foreach (PlaylistTrack track in queue)
            {
                if (IsMatchingScheduledSpot(track, identity, scheduleTime))
                    return true;
            }

            return false;
        }

        private static bool IsMatchingScheduledSpot(PlaylistTrack track, string identity, string scheduleTime)
        {
            if (!IsSpotTrack(track))
                return false;

            if (!String.Equals(SpotIdentity(track.FileName, track.Title), identity, StringComparison.OrdinalIgnoreCase))
                return false;

            return String.Equals(ExtractSpotStatusTime(track.Status), scheduleTime, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Example: date key D with time "9:05" and file F gives "D|09:05|" followed by F's
        /// normalized path. With no file or title, the identity becomes "id:" plus the schedule id,
        /// so unnamed schedules stay distinct.
        /// </summary>
        private static string SpotDueKey(SpotScheduleItem schedule, string dateKey)
        {
            string identity = SpotIdentity(schedule == null ? null : schedule.FileName, schedule == null ? null : schedule.SpotTitle);
            if (identity.Length == 0)
                identity = "id:" + (schedule == null ? 0 : schedule.Id);

            return (dateKey ?? String.Empty) + "|" + NormalizeSpotTime(schedule == null ? null : schedule.Time) + "|" + identity;
        }

        /// <summary>
        /// A normalized file path takes priority. The cleaned title is used only when the path
        /// normalizes to an empty string.
        /// </summary>
        private static string SpotIdentity(string fileName, string title)
        {
            string normalizedFile = MusicImportService.NormalizePath(fileName);
            if (normalizedFile.Length > 0)
                return normalizedFile;

            return NormalizeScheduleText(title);
        }

        /// <summary>
        /// Example: " SPOT 9:05 " is trimmed to "SPOT 9:05", stripped to "9:05", and normalized to
        /// "09:05". A status without the prefix is normalized as it stands.
        /// </summary>
        private static string ExtractSpotStatusTime(string status)
        {
            if (String.IsNullOrWhiteSpace(status))
                return String.Empty;

            string rawTime = status.Trim();
            if (rawTime.StartsWith("SPOT", StringComparison.OrdinalIgnoreCase))
                rawTime = rawTime.Substring(4).Trim();

            return NormalizeSpotTime(rawTime);
        }

        /// <summary>
        /// Parsed times keep only hours and minutes, so "21:30:15" and "21:30" compare equal. Text
        /// that does not parse is trimmed and upper-cased so it still compares without regard to
        /// case.
        /// </summary>
        private static string NormalizeSpotTime(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
                return String.Empty;

            TimeSpan parsed;
            if (TimeSpan.TryParse(value.Trim(), out parsed))
                return parsed.ToString("hh\\:mm");

            return value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Lower-cases the text, keeps letters and digits, drops punctuation and collapses
        /// whitespace runs. Example: "  Big  Sale!! " becomes "big sale".
        /// </summary>
        private static string NormalizeScheduleText(string value)
        {
            if (String.IsNullOrWhiteSpace(value))
                return String.Empty;

            var builder = new System.Text.StringBuilder(value.Length);
            foreach (char c in value.Trim().ToLowerInvariant())
            {
                if (Char.IsLetterOrDigit(c))
                    builder.Append(c);
                else if (Char.IsWhiteSpace(c))
                    builder.Append(' ');
            }

            return String.Join(" ", builder.ToString().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        }

        private static string NormalizeTitleText(string value)
        {
            return NormalizeScheduleText(value);
        }

        private static string TrackTitleKey(string artist, string title)
        {
            return AutoQueueService.TrackTitleKey(artist, title);
        }

        /// <summary>
        /// Starts program lists at their clock time, within a window from 30 s before to 90 s
        /// after. Each schedule is one-shot: it is deactivated and given its key once queued, or
        /// once its list turns out to be missing or empty. The loop runs over a copy of the
        /// schedule list.
        /// </summary>
        private void CheckProgramSchedules(DateTime now)
        {
            if (programSchedules == null || programSchedules.Count == 0 || programLists == null || programLists.Count == 0)
                return;

            foreach (ProgramScheduleItem schedule in programSchedules.ToList())
            {
                if (!schedule.Active || schedule.ScheduledAt == DateTime.MinValue)
                    continue;

                DateTime graceStart = schedule.ScheduledAt.AddSeconds(-30d);
                DateTime graceEnd = schedule.ScheduledAt.AddSeconds(90d);
                string key = schedule.Id + "|" + schedule.ScheduledAt.ToString("yyyyMMddHHmm");
                // `LastQueuedKey` includes the scheduled minute, so the same schedule is not
                // queued twice inside its window.
                if (now < graceStart || now > graceEnd || String.Equals(schedule.LastQueuedKey, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                ProgramListItem programList = programLists.FirstOrDefault(item => item.Id == schedule.ProgramListId);
                if (programList == null || programList.Tracks == null || programList.Tracks.Count == 0)
                {
                    schedule.Active = false;
                    schedule.LastQueuedKey = key;
                    continue;
                }

                QueueProgramListFirst(programList, "CLOCK");
                schedule.Active = false;
                schedule.LastQueuedKey = key;
                SaveLibrary();
            }
        }

        /// <summary>
        /// An empty day list means every day. Entries are `DayOfWeek` numbers, so "1,3,5" allows
        /// Monday, Wednesday and Friday. Unparseable entries are ignored.
        /// </summary>
        private static bool IsSpotActiveForDay(SpotScheduleItem schedule, DayOfWeek day)
        {
            if (schedule == null || String.IsNullOrWhiteSpace(schedule.DaysOfWeek))
                return true;

            string[] values = schedule.DaysOfWeek.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string value in values)
            {
                int parsed;
                if (Int32.TryParse(value.Trim(), out parsed) && parsed == (int)day)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the AUTO part of the queue when the hour or the pattern signature changes. The
        /// first call only records both, so starting up does not clear the queue.
        /// </summary>
        private void CheckScheduleCycle(DateTime now)
        {
            if (!automatic || scheduleRules == null)
                return;

            string signature = autoQueue.GetPatternSignature(scheduleRules, now);

            if (lastScheduleHour < 0)
            {
                lastScheduleHour = now.Hour;
                lastScheduleSignature = signature;
                return;
            }

            if (now.Hour == lastScheduleHour && String.Equals(signature, lastScheduleSignature, StringComparison.OrdinalIgnoreCase))
                return;

            lastScheduleHour = now.Hour;
            lastScheduleSignature = signature;

            // Walking backwards lets `RemoveAt` drop AUTO entries without skipping the one that
            // shifts into the freed index. Other entries stay for `RefillQueue` to add to.
            for (int i = queue.Count - 1; i >= 0; i--)
            {
                if ((queue[i].Status ?? String.Empty).StartsWith("AUTO", StringComparison.OrdinalIgnoreCase))
                    queue.RemoveAt(i);
            }

            RefillQueue();
            RefreshQueue();
            Say("Category hour schedule updated");
        }

        /// <summary>
        /// Refreshes one deck's labels, progress bar and meter. The on-air label blinks on the
        /// wall-clock millisecond, lit for the first half of each second.
        /// </summary>
        private void UpdateDeck(string deck, Label time, Label totalTime, Label remainingTime, Label onAir, ProgressBar position, VuMeter meter)
        {
            int length = audio.GetEffectiveLengthMilliseconds(deck);
            int current = audio.GetEffectivePositionMilliseconds(deck);
            int remaining = Math.Max(0, length - current);

            time.Text = Format(current) + " / " + Format(length);
            if (totalTime != null)
                totalTime.Text = "TOTAL " + Format(length);
            if (remainingTime != null)
            {
                remainingTime.Text = "LEFT " + Format(remaining);
                remainingTime.ForeColor = Color.White;
            }
            bool deckOnAir = IsDeckOnAir(deck);
            if (onAir != null)
            {
                bool blinkOn = deckOnAir && DateTime.Now.Millisecond < 500;
                onAir.Text = deckOnAir ? "ON AIR" : "STANDBY";
                onAir.ForeColor = deckOnAir ? Color.White : Color.FromArgb(210, 210, 210);
                onAir.BackColor = deckOnAir
                    ? (blinkOn ? Color.FromArgb(235, 30, 38) : Color.FromArgb(112, 13, 18))
                    : Color.FromArgb(68, 20, 23);
            }
            // The bar runs from 0 to 1000 in this code. Multiplying as `long` avoids int overflow
            // on long tracks. Example: 90000 of 180000 ms gives 500.
            position.Value = length > 0 ? (int)Math.Max(0L, Math.Min(1000L, (long)current * 1000L / length)) : 0;
            // The meter shows a random level from 0.25 to 0.97 while playing, not a measured
            // signal. The second channel sits 0.08 lower, floored at 0.
            float level = audio.IsPlaying(deck) ? random.Next(25, 98) / 100f : 0f;
            meter.SetLevels(level, Math.Max(0f, level - 0.08f));
        }

        /// <summary>
        /// Shows random broadcast levels while the broadcast player plays. Left is 0.45 to 0.97,
        /// and right is left ±0.12, kept between 0.18 and 1.
        /// </summary>
        private void UpdateBroadcastSignalMeter(DateTime now)
        {
            if (broadcastMeter == null)
                return;

            bool broadcastPlaying = broadcasting && audio.IsPlaying(BroadcastPlayer);
            broadcastMeter.BlinkOn = broadcastPlaying && now.Millisecond < 500;

            if (broadcastPlaying)
            {
                float left = random.Next(45, 98) / 100f;
                float right = Math.Max(0.18f, Math.Min(1f, left + (random.Next(-12, 13) / 100f)));
                broadcastMeter.SetLevels(left, right, true);
            }
            else
            {
                broadcastMeter.SetLevels(0f, 0f, false);
            }
        }

        /// <summary>
        /// A deck is on air when it is the active deck and playing, or when it is the incoming deck
        /// during a fade.
        /// </summary>
        private bool IsDeckOnAir(string deck)
        {
            if (String.IsNullOrWhiteSpace(deck))
                return false;

            if (String.Equals(activeDeck, deck, StringComparison.OrdinalIgnoreCase) && audio.IsPlaying(deck))
                return true;

            return fading &&
                   String.Equals(nextDeck, deck, StringComparison.OrdinalIgnoreCase) &&
                   audio.IsPlaying(deck);
        }

        /// <summary>
        /// Items like "5 sec" lose the suffix and parse with the invariant culture. An item that
        /// does not parse leaves the mix time unchanged and saves nothing.
        /// </summary>
        private void UpdateMixTimeFromControl()
        {
            if (mixTimeBox == null || mixTimeBox.SelectedItem == null)
                return;

            string value = mixTimeBox.SelectedItem.ToString().Replace(" sec", String.Empty);
            double seconds;
            if (Double.TryParse(value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out seconds))
            {
                mixTimeSeconds = seconds;
                SaveLibrary();
                Say("Mix time " + FormatMixTime(mixTimeSeconds));
            }
        }

        private int GetMixMilliseconds()
        {
            // Example: 2.5 seconds becomes 2500 ms.
            return (int)Math.Round(mixTimeSeconds * 1000d);
        }

        /// <summary>
        /// Returns how far before the end the next track starts. A mix of 0 or less gives 0, so the
        /// advance waits for the end. Jingles use the mix time as it stands. Other tracks add
        /// `CrossfadeCuePaddingMilliseconds`, with a minimum of 250 ms.
        /// </summary>
        private int GetCrossfadeLeadMilliseconds()
        {
            int mixMilliseconds = GetMixMilliseconds();
            if (mixMilliseconds <= 0)
                return 0;

            if (IsJingleTrack(currentTrack))
                return mixMilliseconds;

            return Math.Max(250, mixMilliseconds + CrossfadeCuePaddingMilliseconds);
        }
    }
}
