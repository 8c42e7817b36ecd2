/*
 * Playout on decks A and B and rebroadcast of an external stream are run from the main window.
 * PlayNext picks the next playable queue entry. PlayTrack loads it on nextDeck and either cuts or
 * starts a crossfade that FadeTick steps through; activeDeck, nextDeck and fading are the shared
 * state these steps keep consistent. The stream plays on BroadcastPlayer, driven by the broadcast
 * flags. The Check methods, each given the current time, move between a muted hot standby, going
 * live, and handing air back to the decks when the stream ends, is cancelled or is lost. The Open
 * handlers show the dialogs and adopt their results only on OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Forms;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// A left-click seeks on the on-air deck's progress bar. It is refused while any broadcast
        /// state is set, when the clicked deck is not the active one or not playing, when a spot is
        /// on air, or when currentTrack belongs to another deck. The click position maps linearly
        /// onto the playback window. With start 2,000 ms, end 182,000 ms and a click at x=150 on a
        /// 300-pixel bar, the ratio 0.5 gives a target of 92,000 ms, and the status shows the
        /// 90,000 ms offset through Format.
        /// </summary>
        private void SeekOnAirDeckFromBar(string deck, ProgressBar position, MouseEventArgs e)
        {
            if (e == null || e.Button != MouseButtons.Left)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(deck) || position == null || position.Width <= 0)
            {
                return;
            }
            if (broadcasting || broadcastRequested || broadcastInterruptedForSpots)
            {
                return;
            }
            if (!string.Equals(activeDeck, deck, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            if (!audio.IsPlaying(deck))
            {
                return;
            }
            if (IsSpotTrack(currentTrack))
            {
                return;
            }
            if (currentTrack == null || !string.Equals(currentTrack.Player, deck, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            int startMilliseconds = audio.GetPlaybackStartMilliseconds(deck);
            int endMilliseconds = audio.GetPlaybackEndMilliseconds(deck);
            if (endMilliseconds <= startMilliseconds)
            {
                return;
            }

            // The ratio is clamped to 0-1, so a click past either edge lands on the start or end
            // of the window.
            double ratio = Math.Max(0d, Math.Min(1d, (double)e.X / Math.Max(1, position.Width)));
            int target = startMilliseconds + (int)Math.Round((endMilliseconds - startMilliseconds) * ratio);
            audio.Seek(deck, target);
            SetDeckOutputVolume(deck, 1000);
            ResetAutoWatchdog();
            Say("LIVE SEEK " + deck + ": " + Format(Math.Max(0, target - startMilliseconds)));
        }

        /// <summary>
        /// At most 56 queue heads are tried. An empty queue is refilled once per attempt. A due
        /// spot that must wait for the current song stops the search. A spot that is not yet due
        /// stays at the head while the first playable non-spot behind it plays. An unplayable head
        /// goes to SkipUnavailableTrack and the loop checks the queue again. If all attempts run
        /// out, only a recovery message is shown.
        /// </summary>
        private void PlayNext(bool forceSpotBreak = false)
        {
            for (int attempt = 0; attempt < 56; attempt++)
            {
                if (queue.Count == 0)
                {
                    RefillQueue();
                }
                if (queue.Count == 0)
                {
                    Say("Queue is empty");
                    return;
                }

                PlaylistTrack next = queue[0];
                if (ShouldHoldSpotUntilCurrentTrackEnds(next, forceSpotBreak))
                {
                    Say("SPOT SAFETY: waiting current song to finish");
                    return;
                }
                // The spot that is not yet due stays in queue[0]. PlayTrack removes only the song
                // it plays, so the spot is checked again on the next call.
                if (IsSpotTrack(next) && !IsQueuedSpotDueNow(next, DateTime.Now))
                {
                    PlaylistTrack song = FindPlayableNonSpotAfterQueuedSpot();
                    if (song == null)
                    {
                        return;
                    }
                    PlayTrack(song, false);
                    return;
                }
                if (IsPlayableTrackFile(next))
                {
                    PlayTrack(next, forceSpotBreak);
                    return;
                }
                SkipUnavailableTrack(next);
            }
            Say("AUTO RECOVERY: no playable tracks found");
        }

        /// <summary>
        /// A track is loaded onto a deck and brought on air. With no active deck, it plays on A at
        /// full volume. Otherwise it starts at volume 0 on nextDeck and takes over by a direct
        /// switch when a spot is on either side, or through StartFade between songs. Cue points and
        /// duration come from the library song with the same file name when its cue end is greater
        /// than its cue start, else from the queue entry. Jingles always use cues 0 and 0.
        /// </summary>
        private void PlayTrack(PlaylistTrack track, bool forceSpotBreak = false)
        {
            if (track == null)
            {
                return;
            }
            if (ShouldHoldSpotUntilCurrentTrackEnds(track, forceSpotBreak))
            {
                Say("SPOT SAFETY: waiting current song to finish");
                return;
            }
            // An unplayable file is skipped. In automatic mode playout continues through PlayNext,
            // which plays only files that pass IsPlayableTrackFile.
            if (!IsPlayableTrackFile(track))
            {
                SkipUnavailableTrack(track);
                if (automatic)
                {
                    PlayNext(false);
                }
                return;
            }

            monitorAudio.Stop();
            // A broadcast that is still buffering keeps its flag, so music played during the wait
            // does not cancel the pending cut to the stream. Any other call ends broadcasting.
            bool keepBroadcastBuffer = broadcasting && broadcastWaitingForAudio;
            if (!keepBroadcastBuffer)
            {
                broadcasting = false;
            }

            // Both spot checks are read before currentTrack is replaced below, and they decide
            // between a cut and a crossfade.
            bool currentIsSpot = IsSpotTrack(currentTrack);
            bool trackIsSpot = IsSpotTrack(track);
            AddCurrentToHistory();

            string deck = string.IsNullOrEmpty(activeDeck) ? "A" : nextDeck;
            Song librarySong = FindSongByFileName(track.FileName);
            int cueStart = track.CueStartMilliseconds;
            int cueEnd = track.CueEndMilliseconds;
            string duration = track.Duration;
            // For example, a library cue of 1,500-200,000 ms replaces the queue entry's cue and
            // duration, while a library entry with start 0 and end 0 leaves the queue entry's
            // values.
            if (librarySong != null && librarySong.CueEndMilliseconds > librarySong.CueStartMilliseconds)
            {
                cueStart = librarySong.CueStartMilliseconds;
                cueEnd = librarySong.CueEndMilliseconds;
                duration = librarySong.Duration;
            }
            if (IsJingleTrack(track))
            {
                cueStart = 0;
                cueEnd = 0;
            }

            Song loaded = new Song
            {
                Artist = track.Artist,
                Title = track.Title,
                Category = track.Category,
                Duration = duration,
                FileName = track.FileName,
                CueStartMilliseconds = cueStart,
                CueEndMilliseconds = cueEnd
            };
            if (librarySong != null)
            {
                loaded.AudioLevelScanned = librarySong.AudioLevelScanned;
                loaded.AudioLevelRms = librarySong.AudioLevelRms;
                loaded.AudioPeakLevel = librarySong.AudioPeakLevel;
            }

            PrepareDeckAudioLevel(deck, loaded, trackIsSpot);
            audio.Load(deck, loaded);
            // Volume 1000 applies only when no deck is on air; otherwise the deck starts silent
            // until the switch or fade raises it. The volume is set both before and after Play.
            int startVolume = string.IsNullOrEmpty(activeDeck) ? 1000 : 0;
            SetDeckOutputVolume(deck, startVolume);
            audio.Play(deck);
            SetDeckOutputVolume(deck, startVolume);

            if (deck == "A")
            {
                loadedA = loaded;
                songA.Text = FormatDeckSongText(loaded);
            }
            else
            {
                loadedB = loaded;
                songB.Text = FormatDeckSongText(loaded);
            }

            // Only non-spots are recorded in autoQueue's play history.
            if (!IsSpotTrack(track))
            {
                autoQueue.RememberPlayed(track, DateTime.Now);
            }
            queue.Remove(track);

            // Program tracks keep their own status; every other track shows ON AIR.
            string status = IsProgramTrack(track) ? track.Status : "ON AIR";
            currentTrackStartedAt = DateTime.Now;
            currentTrack = new PlaylistTrack
            {
                Position = 0,
                StartTime = currentTrackStartedAt.ToString("HH:mm:ss"),
                Artist = track.Artist,
                Title = track.Title,
                Category = track.Category,
                Duration = duration,
                Player = deck,
                Status = status,
                FileName = track.FileName,
                CueStartMilliseconds = cueStart,
                CueEndMilliseconds = cueEnd
            };

            // While a broadcast is pending, queued songs are cleared instead of refilled, so the
            // queue does not keep building music that would be cut.
            if (ShouldHoldMusicQueueForBroadcast(track))
            {
                ClearQueuedSongsForBroadcast(false);
            }
            else
            {
                RefillQueue();
            }
            RefreshQueue();

            // For the first track, this deck becomes active without a fade and the other deck
            // becomes next. When a spot starts or ends the switch is a hard cut; between songs it
            // is a crossfade.
            if (string.IsNullOrEmpty(activeDeck))
            {
                activeDeck = deck;
                nextDeck = deck == "A" ? "B" : "A";
            }
            else if (currentIsSpot || trackIsSpot)
            {
                SwitchDeckWithoutFade(deck);
            }
            else
            {
                StartFade(deck);
            }

            ResetAutoWatchdog();
            UpdateMode();
            RestoreActiveDeckAudio();
            Say("ON AIR: " + loaded.Artist + " - " + loaded.Title);
        }

        /// <summary>
        /// The scan starts at index 1 because index 0 is the spot being held back. It returns the
        /// first non-spot with a playable file, or null when there is none or the queue has fewer
        /// than two entries.
        /// </summary>
        private PlaylistTrack FindPlayableNonSpotAfterQueuedSpot()
        {
            if (queue == null || queue.Count < 2)
            {
                return null;
            }
            for (int index = 1; index < queue.Count; index++)
            {
                PlaylistTrack track = queue[index];
                if (!IsSpotTrack(track) && IsPlayableTrackFile(track))
                {
                    return track;
                }
            }
            return null;
        }

        /// <summary>
        /// This returns true only when a due spot in automatic mode would interrupt a non-spot that
        /// is still on air, with no broadcast involved; the spot must be a play-now spot, or any
        /// spot when CommercialSpotsWaitForSong holds. A running crossfade or a playing active deck
        /// holds the spot. A deck that is not playing still counts as busy when its position is
        /// positive and more than WatchdogEndGraceMilliseconds before its end.
        /// </summary>
        private bool ShouldHoldSpotUntilCurrentTrackEnds(PlaylistTrack spotTrack, bool forceSpotBreak)
        {
            if (forceSpotBreak)
            {
                return false;
            }
            if (!automatic)
            {
                return false;
            }
            if (!IsSpotTrack(spotTrack))
            {
                return false;
            }
            if (!IsPlayNowSpotTrack(spotTrack) && !CommercialSpotsWaitForSong())
            {
                return false;
            }
            if (!IsQueuedSpotDueNow(spotTrack, DateTime.Now))
            {
                return false;
            }
            if (broadcastRequested || broadcasting || broadcastInterruptedForSpots)
            {
                return false;
            }
            if (IsSpotTrack(currentTrack))
            {
                return false;
            }
            if (string.IsNullOrEmpty(activeDeck))
            {
                return false;
            }
            if (fading)
            {
                return true;
            }
            if (audio.IsPlaying(activeDeck))
            {
                return true;
            }

            int endMilliseconds = audio.GetPlaybackEndMilliseconds(activeDeck);
            int positionMilliseconds = audio.GetPositionMilliseconds(activeDeck);
            // With end 200,000 ms and position 150,000 ms the spot is held whenever the grace is
            // under 50,000 ms. A position of 0 never holds.
            return endMilliseconds > 0 && positionMilliseconds > 0 && positionMilliseconds < endMilliseconds - WatchdogEndGraceMilliseconds;
        }

        /// <summary>
        /// This is a hard cut: the previous deck stops if it differs, the target becomes active at
        /// full volume, and nextDeck points at the other deck.
        /// </summary>
        private void SwitchDeckWithoutFade(string target)
        {
            string previous = activeDeck;
            if (!string.IsNullOrEmpty(previous) && previous != target)
            {
                audio.Stop(previous);
            }
            activeDeck = target;
            nextDeck = target == "A" ? "B" : "A";
            SetDeckOutputVolume(activeDeck, 1000);
        }

        /// <summary>
        /// The call is ignored while a fade is running. With no mix time or no active deck, it cuts
        /// the same way as SwitchDeckWithoutFade. Otherwise the step count is mix/50, clamped to
        /// 10-80, and the interval is mix divided by the steps, at least 25 ms. So 3,000 ms gives
        /// 60 steps of 50 ms, 10,000 ms gives 80 steps of 125 ms, and 200 ms gives 10 steps of 25
        /// ms (250 ms in all).
        /// </summary>
        private void StartFade(string target)
        {
            if (fading)
            {
                return;
            }

            int mixMilliseconds = GetMixMilliseconds();
            if (mixMilliseconds <= 0 || string.IsNullOrEmpty(activeDeck))
            {
                string previous = activeDeck;
                if (!string.IsNullOrEmpty(previous) && previous != target)
                {
                    audio.Stop(previous);
                }
                activeDeck = target;
                nextDeck = target == "A" ? "B" : "A";
                SetDeckOutputVolume(activeDeck, 1000);
                return;
            }

            nextDeck = target;
            fadeStep = 0;
            fadeTotalSteps = Math.Max(10, Math.Min(80, mixMilliseconds / 50));
            fadeTimer.Interval = Math.Max(25, mixMilliseconds / fadeTotalSteps);
            fading = true;
            fadeTimer.Start();
        }

        /// <summary>
        /// Each tick raises the incoming deck and lowers the outgoing one through
        /// CalculateFadeVolume. On the last step the old deck stops, activeDeck and nextDeck swap
        /// so the old deck is loaded next, and the new active deck is set to full volume.
        /// </summary>
        private void FadeTick(object sender, EventArgs e)
        {
            fadeStep++;
            int inVolume = CalculateFadeVolume(fadeStep, fadeTotalSteps, true);
            int outVolume = CalculateFadeVolume(fadeStep, fadeTotalSteps, false);
            SetDeckOutputVolume(nextDeck, inVolume);
            SetDeckOutputVolume(activeDeck, outVolume);
            if (fadeStep >= fadeTotalSteps)
            {
                fadeTimer.Stop();
                fading = false;
                audio.Stop(activeDeck);
                string previous = activeDeck;
                activeDeck = nextDeck;
                nextDeck = previous;
                SetDeckOutputVolume(activeDeck, 1000);
            }
        }

        private void OpenSchedule(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Advanced category schedule is available in AIR PLAY PRO."))
            {
                return;
            }
            using (CategoryScheduleForm form = new CategoryScheduleForm(scheduleRules))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // The edited rules replace scheduleRules, and the queue is cleared and
                    // refilled so the queued tracks follow the new rules before the library is
                    // saved.
                    scheduleRules = form.Rules;
                    queue.Clear();
                    RefillQueue();
                    SaveLibrary();
                    Say("Schedule saved");
                }
            }
        }

        private void OpenImportSong(object sender, EventArgs e)
        {
            // Every library song outside the spots category is offered; the chosen one goes to the
            // front of the queue through AddSongsFirst.
            using (ImportSongForm form = new ImportSongForm(songs.Where(song => !RadioCategories.IsSpots(song.Category))))
            {
                if (form.ShowDialog(this) == DialogResult.OK && form.SelectedSong != null)
                {
                    AddSongsFirst(new List<Song> { form.SelectedSong }, "IMPORT SONG");
                    Say("Imported first in queue: " + form.SelectedSong.Title);
                }
            }
        }

        private void OpenSpots(object sender, EventArgs e)
        {
            // The spots' normalised file paths are collected before and after editing and compared
            // without case. Paths that disappeared have their audio references released and their
            // queue entries removed, and the queue is renumbered and redrawn. Blank paths are
            // ignored, so a spot without a file never counts as removed.
            HashSet<string> filesBefore = new HashSet<string>(
                (spots ?? new List<SpotItem>()).Select(spot => MusicImportService.NormalizePath(spot == null ? null : spot.FileName)),
                StringComparer.OrdinalIgnoreCase);
            using (SpotSchedulerForm form = new SpotSchedulerForm(spots, spotSchedules))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    spots = form.Spots;
                    spotSchedules = form.Schedules;
                    HashSet<string> filesAfter = new HashSet<string>(
                        (spots ?? new List<SpotItem>()).Select(spot => MusicImportService.NormalizePath(spot == null ? null : spot.FileName)),
                        StringComparer.OrdinalIgnoreCase);
                    List<string> removedFiles = filesBefore
                        .Where(file => !string.IsNullOrWhiteSpace(file) && !filesAfter.Contains(file))
                        .ToList();
                    if (removedFiles.Count > 0)
                    {
                        ReleaseAudioReferencesForFiles(removedFiles);
                        RemoveQueueTracksForFiles(removedFiles);
                        RenumberQueue();
                        RefreshQueue();
                    }
                    SaveLibrary();
                    Say("Spot scheduler saved");
                }
            }
        }

        private void OpenBroadcastSettings(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Full broadcast/rebroadcast is available in AIR PLAY PRO."))
            {
                return;
            }
            using (BroadcastSettingsForm form = new BroadcastSettingsForm(broadcastSettings))
            {
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    // The edited settings are normalised and saved, then applied at once, which
                    // can start or end a scheduled broadcast immediately.
                    broadcastSettings = NormalizeBroadcastSettings(form.Settings);
                    SaveLibrary();
                    ApplyBroadcastSettingsNow(DateTime.Now);
                    Say("Broadcast settings saved - waiting for schedule");
                }
            }
        }

        /// <summary>
        /// This is a manual start. It requires a stream URL, opening the settings dialog when one
        /// is missing. It clears schedule control, suppression, fallback, spot interruption and the
        /// retry time. Then it begins with the reason "manual start", which BeginBroadcastNow lets
        /// through even while spots are blocking.
        /// </summary>
        private void StartBroadcast(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Full broadcast/rebroadcast is available in AIR PLAY PRO."))
            {
                return;
            }
            if (!EnsureBroadcastSettings(sender, e))
            {
                return;
            }
            broadcastRequested = true;
            broadcastScheduleControlled = false;
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            broadcastFallbackToAuto = false;
            broadcastInterruptedForSpots = false;
            broadcastRetryAt = DateTime.MinValue;
            BeginBroadcastNow("manual start");
        }

        /// <summary>
        /// Air returns to the station's own programming. The current schedule window is suppressed
        /// so CheckBroadcastSchedule does not restart it, the request is dropped, and relief runs
        /// without keeping the request, which leaves the stream as a silent hot standby.
        /// </summary>
        private void StartMyStation(object sender, EventArgs e)
        {
            if (DemoFeatureLocked("Full broadcast/rebroadcast is available in AIR PLAY PRO."))
            {
                return;
            }
            SuppressCurrentBroadcastSchedule(DateTime.Now);
            broadcastRequested = false;
            broadcastScheduleControlled = false;
            StartAutoReliefAfterBroadcast("REBROADCAST STOP", false);
        }

        /// <summary>
        /// This returns true when a normalised stream URL exists. If none does, the settings dialog
        /// is shown once and the URL checked again; cancelling the dialog gives false.
        /// </summary>
        private bool EnsureBroadcastSettings(object sender, EventArgs e)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                OpenBroadcastSettings(sender, e);
                broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            }
            return broadcastSettings != null && !string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl);
        }

        /// <summary>
        /// Air moves from the decks to the stream. Any reason other than "manual start" waits while
        /// a spot break blocks the broadcast: standby is prepared during the last spot and
        /// broadcastInterruptedForSpots is set. Otherwise queued songs are cleared, automatic mode
        /// stops, every broadcast flag is reset and any deck crossfade is dropped. If the standby
        /// stream is ready it is unmuted and cut live at once. If not, the stream is started muted
        /// with broadcastWaitingForAudio set, and UpdateBroadcastFade cuts over once
        /// BroadcastPlayer is playing.
        /// </summary>
        private void BeginBroadcastNow(string reason)
        {
            DateTime now = DateTime.Now;
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                return;
            }

            // A resume after spots is recognised either from the flag or from the reason text,
            // because the flag is cleared further down.
            bool resumingAfterSpots = broadcastInterruptedForSpots || string.Equals(reason, "resume after spots", StringComparison.OrdinalIgnoreCase);
            if (!string.Equals(reason, "manual start", StringComparison.OrdinalIgnoreCase) && IsSpotBreakBlockingBroadcast())
            {
                PrepareBroadcastStandbyDuringLastSpot(now);
                broadcastInterruptedForSpots = true;
                UpdateBroadcastButton(now);
                Say("BROADCAST WAIT - spots on air");
                return;
            }

            // The standby state is read before it is reset below, since it decides whether to
            // restart or to reload the stream.
            bool hadStandby = broadcastStandby;
            bool standbyReady = IsBroadcastStandbyReady(now);
            ClearQueuedSongsForBroadcast(true);
            automatic = false;
            broadcasting = true;
            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastFallbackToAuto = false;
            broadcastInterruptedForSpots = false;
            broadcastNotPlayingSince = DateTime.MinValue;
            broadcastRetryAt = DateTime.MinValue;
            broadcastLastStart = now;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = !standbyReady;
            // When resuming after spots with the stream not ready,
            // KeepProgramAliveDuringBroadcastBuffer stays out, so no music is started to fill the
            // wait.
            broadcastBufferAfterSpots = resumingAfterSpots && !standbyReady;
            nextBroadcastFadeStep = now;
            fading = false;
            if (fadeTimer != null)
            {
                fadeTimer.Stop();
            }
            monitorAudio.Stop();
            broadcastFadeOutDeck = string.Empty;
            AddCurrentToHistory();

            if (!standbyReady)
            {
                // A standby that exists but is not ready is restarted muted. Without one, the
                // player is closed, the stream is loaded from StreamUrl and it is started muted.
                if (hadStandby)
                {
                    audio.SetVolume(BroadcastPlayer, 0);
                    audio.Play(BroadcastPlayer);
                }
                else
                {
                    audio.ClosePlayer(BroadcastPlayer);
                    audio.LoadStream(BroadcastPlayer, broadcastSettings.StreamUrl, broadcastSettings.StreamName);
                    audio.SetVolume(BroadcastPlayer, 0);
                    audio.Play(BroadcastPlayer);
                    audio.SetVolume(BroadcastPlayer, 0);
                }
                if (!broadcastBufferAfterSpots)
                {
                    KeepProgramAliveDuringBroadcastBuffer();
                }
            }
            else
            {
                audio.Play(BroadcastPlayer);
                audio.SetVolume(BroadcastPlayer, 1000);
            }

            UpdateMode();
            UpdateBroadcastButton(now);
            if (standbyReady)
            {
                CutToBroadcastLive(now);
                return;
            }
            UpdateBroadcastFade(now);
            Say("BROADCAST CONNECTING - " + broadcastSettings.StreamName);
        }

        /// <summary>
        /// Air is handed back to the decks. With keepBroadcastRequest true, as for lost audio, the
        /// request stays, the stream player is closed, and broadcastFallbackToAuto with a retry 15
        /// s ahead lets CheckBroadcastWatchdog try again. With false, the request and schedule
        /// control are dropped and the stream is kept as a silent standby. Both ways stop the
        /// decks, turn on automatic mode with deck A next, and play the next queued track.
        /// </summary>
        private void StartAutoReliefAfterBroadcast(string reason, bool keepBroadcastRequest)
        {
            broadcasting = false;
            broadcastFallbackToAuto = keepBroadcastRequest;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastInterruptedForSpots = false;
            broadcastFadeOutDeck = string.Empty;
            broadcastNotPlayingSince = DateTime.MinValue;
            broadcastRetryAt = keepBroadcastRequest ? DateTime.Now.AddSeconds(15d) : DateTime.MinValue;
            if (!keepBroadcastRequest)
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
            }
            monitorAudio.Stop();
            if (keepBroadcastRequest)
            {
                audio.Stop(BroadcastPlayer);
                audio.ClosePlayer(BroadcastPlayer);
                broadcastStandby = false;
                broadcastStandbyStartedAt = DateTime.MinValue;
                broadcastStandbyRetryAt = DateTime.MinValue;
            }
            else
            {
                KeepBroadcastHotStandbySilent(DateTime.Now);
            }
            audio.Stop("A/B");
            automatic = true;
            activeDeck = null;
            nextDeck = "A";
            RefillQueue();
            UpdateMode();
            if (queue.Count > 0)
            {
                PlayNext(false);
            }
            RestoreActiveDeckAudio();
            UpdateBroadcastButton(DateTime.Now);
            Say("AUTO RELIEF 28 - " + reason);
        }

        /// <summary>
        /// This acts only when a schedule and a stream URL are set. A suppressed window cancels the
        /// request and keeps standby silent. A schedule-controlled request past its window hands
        /// back to the decks, or only clears state when not yet on air. Entering the window raises
        /// a schedule-controlled request. A request inside the window that is not on air lets a
        /// queued spot break run first, waits while spots block, then begins. A manual request is
        /// not ended here when the window closes.
        /// </summary>
        private void CheckBroadcastSchedule(DateTime now)
        {
            if (broadcastSettings == null || !broadcastSettings.UseSchedule)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                return;
            }
            if (IsBroadcastScheduleSuppressed(now))
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
                broadcastFallbackToAuto = false;
                if (!broadcasting)
                {
                    KeepBroadcastHotStandbySilent(now);
                }
                return;
            }
            if (broadcastRequested && broadcastScheduleControlled && HasBroadcastScheduleEnded(now))
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
                if (broadcasting)
                {
                    StartAutoReliefAfterBroadcast("scheduled broadcast ended", false);
                    return;
                }
                KeepBroadcastHotStandbySilent(now);
                broadcastFallbackToAuto = false;
                broadcastInterruptedForSpots = false;
                UpdateBroadcastButton(now);
                return;
            }
            if (!broadcastRequested && IsBroadcastInSchedule(now))
            {
                broadcastRequested = true;
                broadcastScheduleControlled = true;
                broadcastInterruptedForSpots = false;
            }
            if (broadcastRequested && IsBroadcastInSchedule(now) && !broadcasting)
            {
                if (TryStartQueuedSpotBreakForBroadcast(now))
                {
                    return;
                }
                if (IsSpotBreakBlockingBroadcast())
                {
                    return;
                }
                BeginBroadcastNow(broadcastInterruptedForSpots ? "resume after spots" : "scheduled start");
            }
        }

        /// <summary>
        /// A pending request that is not on air and not in fallback is started. A queued spot break
        /// runs first and blocking spots make it wait; after that it begins with "resume after
        /// spots" or "standby ready".
        /// </summary>
        private void CheckBroadcastGoLiveRequest(DateTime now)
        {
            if (!broadcastRequested || broadcasting || broadcastFallbackToAuto)
            {
                return;
            }
            if (broadcastInterruptedForSpots && IsSpotBreakBlockingBroadcast())
            {
                return;
            }
            if (TryStartQueuedSpotBreakForBroadcast(now))
            {
                return;
            }
            if (IsSpotBreakBlockingBroadcast())
            {
                return;
            }
            BeginBroadcastNow(broadcastInterruptedForSpots ? "resume after spots" : "standby ready");
        }

        /// <summary>
        /// This acts only while a request exists. A schedule-controlled broadcast past its window
        /// ends as in CheckBroadcastSchedule. While a spot break has interrupted it and the stream
        /// is not live, nothing is done. A live stream is declared lost only after 8 s from its
        /// last start and 3 s of continuous not-playing: a stop seen 10 s after the start sets
        /// broadcastNotPlayingSince, relief follows at the first check 3 s or more later, and any
        /// check that sees it playing resets the timer. In fallback, "retry" begins once
        /// broadcastRetryAt has passed and IsBroadcastRetryAllowed agrees.
        /// </summary>
        private void CheckBroadcastWatchdog(DateTime now)
        {
            if (!broadcastRequested)
            {
                return;
            }
            if (broadcastSettings != null && broadcastSettings.UseSchedule && broadcastScheduleControlled && HasBroadcastScheduleEnded(now))
            {
                broadcastRequested = false;
                broadcastScheduleControlled = false;
                if (broadcasting)
                {
                    StartAutoReliefAfterBroadcast("scheduled broadcast ended", false);
                    return;
                }
                KeepBroadcastHotStandbySilent(now);
                broadcastFallbackToAuto = false;
                broadcastInterruptedForSpots = false;
                broadcastWaitingForAudio = false;
                UpdateBroadcastButton(now);
                return;
            }
            if (broadcastInterruptedForSpots && !broadcasting)
            {
                return;
            }
            if (broadcasting)
            {
                if (audio.IsPlaying(BroadcastPlayer))
                {
                    broadcastNotPlayingSince = DateTime.MinValue;
                    return;
                }
                TimeSpan sinceStart = now.Subtract(broadcastLastStart);
                if (sinceStart.TotalSeconds < 8d)
                {
                    return;
                }
                if (broadcastNotPlayingSince == DateTime.MinValue)
                {
                    broadcastNotPlayingSince = now;
                }
                if (now.Subtract(broadcastNotPlayingSince).TotalSeconds >= 3d)
                {
                    StartAutoReliefAfterBroadcast("broadcast audio lost", true);
                }
                return;
            }
            if (broadcastFallbackToAuto && now >= broadcastRetryAt && IsBroadcastRetryAllowed(now))
            {
                BeginBroadcastNow("retry");
            }
        }

        /// <summary>
        /// While buffering, the decks are kept going until BroadcastPlayer plays, and then the cut
        /// to live happens. The fade-in branch completes in one step once nextBroadcastFadeStep is
        /// reached.
        /// </summary>
        private void UpdateBroadcastFade(DateTime now)
        {
            if (!broadcasting)
            {
                return;
            }
            if (broadcastWaitingForAudio)
            {
                if (!audio.IsPlaying(BroadcastPlayer))
                {
                    KeepProgramAliveDuringBroadcastBuffer();
                    return;
                }
                CutToBroadcastLive(now);
                return;
            }
            if (!broadcastFadeIn)
            {
                return;
            }
            if (now < nextBroadcastFadeStep)
            {
                return;
            }
            FinishBroadcastFadeIn(now);
        }

        /// <summary>
        /// This ends a fade-in: the stream goes to full volume, broadcastFadeOutDeck stops if one
        /// was set, and no deck is left active, with A next.
        /// </summary>
        private void FinishBroadcastFadeIn(DateTime now)
        {
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastFadeIn = false;
            nextBroadcastFadeStep = now;
            audio.SetVolume(BroadcastPlayer, 1000);
            if (!string.IsNullOrEmpty(broadcastFadeOutDeck))
            {
                audio.Stop(broadcastFadeOutDeck);
                broadcastFadeOutDeck = string.Empty;
            }
            activeDeck = null;
            nextDeck = "A";
        }

        /// <summary>
        /// This is an immediate switch: the stream plays at full volume, both decks stop, and no
        /// deck is active, so PlayTrack starts on A after the broadcast.
        /// </summary>
        private void CutToBroadcastLive(DateTime now)
        {
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastFadeIn = false;
            nextBroadcastFadeStep = now;
            audio.SetVolume(BroadcastPlayer, 1000);
            audio.Stop("A/B");
            activeDeck = null;
            nextDeck = "A";
            UpdateMode();
            UpdateBroadcastButton(now);
            Say("BROADCAST LIVE - " + (broadcastSettings == null ? string.Empty : broadcastSettings.StreamName));
        }

        /// <summary>
        /// This fills the wait while the stream buffers, but only when waiting, not resuming after
        /// spots, and with no deck playing. It turns automatic mode back on and plays the next
        /// queued track, refilling an empty queue first. PlayTrack keeps broadcasting set during
        /// this wait, so the cut to the stream still happens when audio arrives.
        /// </summary>
        private void KeepProgramAliveDuringBroadcastBuffer()
        {
            if (!broadcastWaitingForAudio)
            {
                return;
            }
            if (broadcastBufferAfterSpots)
            {
                return;
            }
            if (!string.IsNullOrEmpty(activeDeck) && audio.IsPlaying(activeDeck))
            {
                return;
            }
            automatic = true;
            UpdateMode();
            if (queue.Count == 0)
            {
                RefillQueue();
            }
            if (queue.Count > 0)
            {
                PlayNext(false);
            }
        }

        /// <summary>
        /// Settings are reapplied at once. Suppression is cleared and the standby rebuilt from
        /// scratch; with no URL or no schedule, only the button is refreshed. Outside the window,
        /// or once it has ended, a schedule-controlled live broadcast is handed back and a
        /// schedule-controlled request dropped, while a manual broadcast continues. Inside the
        /// window the request becomes schedule-controlled and goes live now if not already on air.
        /// </summary>
        private void ApplyBroadcastSettingsNow(DateTime now)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            CloseBroadcastStandby();
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                UpdateBroadcastButton(now);
                return;
            }
            MaintainBroadcastHotStandby(now);
            if (!broadcastSettings.UseSchedule)
            {
                UpdateBroadcastButton(now);
                return;
            }
            if (HasBroadcastScheduleEnded(now) || !IsBroadcastInSchedule(now))
            {
                if (broadcasting && broadcastScheduleControlled)
                {
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    StartAutoReliefAfterBroadcast("broadcast settings applied", false);
                    return;
                }
                if (broadcastScheduleControlled)
                {
                    broadcastRequested = false;
                }
                broadcastFallbackToAuto = false;
                broadcastInterruptedForSpots = false;
                broadcastWaitingForAudio = false;
                UpdateBroadcastButton(now);
                return;
            }
            broadcastRequested = true;
            broadcastScheduleControlled = true;
            broadcastFallbackToAuto = false;
            if (!broadcasting)
            {
                BeginBroadcastNow("settings applied");
                return;
            }
            UpdateBroadcastButton(now);
        }

        /// <summary>
        /// This works like ApplyBroadcastSettingsNow but never begins a broadcast. Inside the
        /// window it keeps an existing broadcast or clears the pending request, so going live is
        /// left to CheckBroadcastSchedule. Outside it, a manual live broadcast continues and
        /// otherwise the state is cleared.
        /// </summary>
        private void ApplyBroadcastSettingsAfterSave(DateTime now)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            CloseBroadcastStandby();
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                UpdateBroadcastButton(now);
                return;
            }
            MaintainBroadcastHotStandby(now);
            if (!broadcastSettings.UseSchedule)
            {
                UpdateBroadcastButton(now);
                return;
            }
            if (!IsBroadcastInSchedule(now))
            {
                if (broadcasting && broadcastScheduleControlled)
                {
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    StartAutoReliefAfterBroadcast("broadcast schedule saved", false);
                    return;
                }
                if (!broadcasting || broadcastScheduleControlled)
                {
                    broadcastRequested = false;
                    broadcastScheduleControlled = false;
                    broadcastFallbackToAuto = false;
                    broadcastInterruptedForSpots = false;
                    broadcastWaitingForAudio = false;
                }
                UpdateBroadcastButton(now);
                return;
            }
            if (broadcasting)
            {
                UpdateBroadcastButton(now);
                return;
            }
            broadcastRequested = false;
            broadcastScheduleControlled = false;
            broadcastFallbackToAuto = false;
            broadcastInterruptedForSpots = false;
            broadcastWaitingForAudio = false;
            UpdateBroadcastButton(now);
        }

        private int GetBroadcastFadeMilliseconds()
        {
            return 800;
        }

        /// <summary>
        /// This keeps a muted standby stream while not on air: with no URL it closes the standby,
        /// otherwise MaintainBroadcastStandby does the health check.
        /// </summary>
        private void MaintainBroadcastHotStandby(DateTime now)
        {
            if (broadcasting)
            {
                return;
            }
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                CloseBroadcastStandby();
                return;
            }
            MaintainBroadcastStandby(now);
        }

        /// <summary>
        /// This is the health check for the muted standby. With no standby yet, one is prepared.
        /// Ready or buffering modes clear the retry timer. A "stream" mode still within
        /// BroadcastWarmupGraceSeconds of its start is given more time. Anything else gets Play and
        /// is muted again. A first nudge at time t sets the retry for t+2 s, and a check at or
        /// after that tears the standby down and loads the stream again.
        /// </summary>
        private void MaintainBroadcastStandby(DateTime now)
        {
            if (broadcasting)
            {
                return;
            }
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                return;
            }
            if (!broadcastStandby)
            {
                PrepareBroadcastStandby(now);
                return;
            }

            audio.SetVolume(BroadcastPlayer, 0);
            string mode = audio.GetMode(BroadcastPlayer);
            if (IsBroadcastStandbyReadyMode(mode))
            {
                broadcastStandbyRetryAt = DateTime.MinValue;
                return;
            }
            if (string.Equals(mode, "buffering", StringComparison.OrdinalIgnoreCase))
            {
                broadcastStandbyRetryAt = DateTime.MinValue;
                return;
            }
            if (string.Equals(mode, "stream", StringComparison.OrdinalIgnoreCase) && broadcastStandbyStartedAt != DateTime.MinValue)
            {
                if (now.Subtract(broadcastStandbyStartedAt).TotalSeconds < BroadcastWarmupGraceSeconds)
                {
                    return;
                }
            }

            audio.Play(BroadcastPlayer);
            audio.SetVolume(BroadcastPlayer, 0);
            if (broadcastStandbyRetryAt == DateTime.MinValue)
            {
                broadcastStandbyRetryAt = now.AddSeconds(2d);
                return;
            }
            if (now >= broadcastStandbyRetryAt)
            {
                broadcastStandby = false;
                broadcastStandbyStartedAt = DateTime.MinValue;
                broadcastStandbyRetryAt = DateTime.MinValue;
                PrepareBroadcastStandby(now);
            }
        }

        /// <summary>
        /// The stream is loaded muted on BroadcastPlayer and started, and the standby flag and
        /// start time are set. Nothing happens while on air, when a standby already exists, or with
        /// no URL. It also clears broadcastWaitingForAudio and broadcastFadeIn.
        /// </summary>
        private void PrepareBroadcastStandby(DateTime now)
        {
            if (broadcasting || broadcastStandby)
            {
                return;
            }
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl))
            {
                return;
            }
            audio.ClosePlayer(BroadcastPlayer);
            audio.LoadStream(BroadcastPlayer, broadcastSettings.StreamUrl, broadcastSettings.StreamName);
            audio.SetVolume(BroadcastPlayer, 0);
            audio.Play(BroadcastPlayer);
            broadcastStandby = true;
            broadcastStandbyStartedAt = now;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastWaitingForAudio = false;
            broadcastFadeIn = false;
            UpdateBroadcastButton(now);
        }
    }
}
