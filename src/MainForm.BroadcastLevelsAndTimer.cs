/*
 * Runs the form's 100 ms timer loop and the broadcast, level and schedule logic it calls: each
 * tick refreshes the clocks, checks the trial, updates both decks, then runs spot,
 * broadcast-standby, schedule and queue steps in a fixed order. Broadcast state lives in shared
 * fields such as broadcasting, broadcastRequested, broadcastStandby and
 * broadcastInterruptedForSpots, and DateTime.MinValue marks a timestamp as unset. A standby keeps
 * the broadcast player loaded and playing at volume zero so the stream can come back after spots.
 * Deck volumes use a 0–1000 scale and pass through a per-deck factor stored by
 * PrepareDeckAudioLevel and a limiter in ApplyDeckAudioGuard.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using FenvaBex.Audio;
using FenvaBex.Controls;
using FenvaBex.Models;
using FenvaBex.Services;

namespace FenvaBex
{
    public sealed partial class MainForm : Form
    {
        /// <summary>
        /// Keeps the broadcast player loaded but silent while no broadcast is on air. If the player
        /// already holds something (a non-blank mode other than "empty" or "error"), it is kept
        /// running at volume zero and the standby flags are refreshed. Otherwise all standby timing
        /// is reset and PrepareBroadcastStandby is asked to load it again.
        /// </summary>
        private void KeepBroadcastHotStandbySilent(DateTime now)
        {
            if (broadcasting) return;
            // Settings are normalised on every call. A null result or a blank stream URL means
            // there is nothing to hold in standby.
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (broadcastSettings == null || string.IsNullOrWhiteSpace(broadcastSettings.StreamUrl)) return;

            // Volume is forced to zero before the mode is read, so a player that is already
            // running stays inaudible whatever branch follows.
            audio.SetVolume(BroadcastPlayer, 0);
            string broadcastMode = audio.GetMode(BroadcastPlayer);
            if (IsBroadcastPlayerLoadedMode(broadcastMode))
            {
                if (!IsBroadcastStandbyReadyMode(broadcastMode))
                {
                    // A loaded player that is not in "playing" mode, such as a paused or stopped
                    // one, is started again, and its volume is set to zero once more after Play so
                    // the restarted stream stays silent.
                    audio.Play(BroadcastPlayer);
                    audio.SetVolume(BroadcastPlayer, 0);
                }
                if (broadcastStandby == false)
                {
                    broadcastStandby = true;
                }
                if (IsBroadcastStandbyReadyMode(broadcastMode))
                {
                    // A player already reporting "playing" gets its start time backdated by the
                    // full warmup, so IsBroadcastStandbyReady treats it as warmed up at once. For
                    // example, with a 3000 ms warmup at 12:00:05, the start becomes 12:00:02.
                    broadcastStandbyStartedAt = now.AddMilliseconds(-BroadcastStandbyWarmupMilliseconds);
                }
                else if (broadcastStandbyStartedAt == DateTime.MinValue)
                {
                    // The warmup clock is started only if it is not already running, so repeated
                    // ticks during warmup do not keep pushing readiness back.
                    broadcastStandbyStartedAt = now;
                }
                // A loaded player needs no reload, so the retry deadline and the waiting and
                // fade-in flags are cleared before the button is redrawn.
                broadcastStandbyRetryAt = DateTime.MinValue;
                broadcastWaitingForAudio = false;
                broadcastFadeIn = false;
                UpdateBroadcastButton(now);
                return;
            }

            // Reaching here means the player is empty, in error or reports no mode.
            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            PrepareBroadcastStandby(now);
        }

        /// <summary>
        /// Runs every tick. When the current spot is near its end and the broadcast is due to
        /// return after it, this makes sure a silent standby exists and is actually playing. A
        /// standby that keeps reporting not playing gets about one second of grace, then is torn
        /// down and prepared again.
        /// </summary>
        private void PrepareBroadcastStandbyDuringLastSpot(DateTime now)
        {
            if (!ShouldPrepareBroadcastReturnStandby(now)) return;

            if (broadcastStandby == false)
            {
                PrepareBroadcastStandby(now);
                return;
            }

            // Keeps an existing standby muted while the spot is still on air.
            audio.SetVolume(BroadcastPlayer, 0);
            if (audio.IsPlaying(BroadcastPlayer))
            {
                // A playing standby cancels any pending retry deadline, so a later stall starts a
                // fresh one-second wait.
                broadcastStandbyRetryAt = DateTime.MinValue;
                return;
            }

            if (broadcastStandbyRetryAt == DateTime.MinValue)
            {
                // The first tick that sees the standby not playing only arms the deadline, so a
                // momentary gap does not force a reload.
                broadcastStandbyRetryAt = now.AddSeconds(1);
                return;
            }

            // Example: a deadline armed at 12:00:00.000 expires at 12:00:01.000, and the first
            // tick at or after that resets the standby fields and reloads the player.
            if (now >= broadcastStandbyRetryAt)
            {
                broadcastStandby = false;
                broadcastStandbyStartedAt = DateTime.MinValue;
                broadcastStandbyRetryAt = DateTime.MinValue;
                PrepareBroadcastStandby(now);
            }
        }

        /// <summary>
        /// Every test must pass: a positive lead time; a requested broadcast that is neither live
        /// nor in fallback; a spot break tied to the broadcast; a schedule that allows a retry; a
        /// current spot still playing on a playing active deck; a spot age at or above the minimum;
        /// at most the lead time left on the deck; and no further spot queued next.
        /// </summary>
        private bool ShouldPrepareBroadcastReturnStandby(DateTime now)
        {
            if (BroadcastReturnStandbyLeadMilliseconds <= 0) return false;
            if (broadcastRequested == false || broadcasting || broadcastFallbackToAuto) return false;
            if (broadcastInterruptedForSpots == false && IsBroadcastSpotPriorityWindow(now) == false) return false;
            if (IsBroadcastRetryAllowed(now) == false) return false;
            if (IsSpotTrack(currentTrack) == false) return false;
            if (IsCurrentSpotStillPlaying(now) == false) return false;
            if (string.IsNullOrEmpty(activeDeck) || audio.IsPlaying(activeDeck) == false) return false;

            // An unset start time gives age 0, which fails the minimum-age test unless that
            // minimum is zero or below. The elapsed milliseconds are truncated to int.
            int spotAge = currentTrackStartedAt == DateTime.MinValue ? 0 : (int)now.Subtract(currentTrackStartedAt).TotalMilliseconds;
            if (spotAge < BroadcastReturnStandbyMinimumSpotAgeMilliseconds) return false;

            int endMs = audio.GetPlaybackEndMilliseconds(activeDeck);
            int positionMs = audio.GetPositionMilliseconds(activeDeck);
            // A zero or negative end or position means the deck timing is unknown, so the
            // standby is not prepared.
            if (endMs <= 0 || positionMs <= 0) return false;
            // Example: end 30000 and position 25000 leave 5000 ms. The standby is prepared only
            // when at most BroadcastReturnStandbyLeadMilliseconds (5000) remain.
            if ((endMs - positionMs) > BroadcastReturnStandbyLeadMilliseconds) return false;

            // A null or empty queue, or a non-spot item at its head, makes the current spot the
            // last one of the break.
            return queue == null || queue.Count == 0 || IsSpotTrack(queue[0]) == false;
        }

        /// <summary>
        /// Pushes the current spot's deck to full volume on every tick while it plays. The value
        /// still passes through ApplyDeckAudioGuard, so a factor prepared with isSpot set stays 1,
        /// but the safety limiter can still cap the level.
        /// </summary>
        private void KeepCurrentSpotAudible()
        {
            if (IsSpotTrack(currentTrack) == false) return;
            if (string.IsNullOrEmpty(activeDeck)) return;
            if (audio.IsPlaying(activeDeck)) SetDeckOutputVolume(activeDeck, 1000);
        }

        /// <summary>
        /// Stores the level factor that later SetDeckOutputVolume calls on this deck multiply by.
        /// The new factor replaces any earlier one for the same deck, and blank deck names are
        /// ignored.
        /// </summary>
        private void PrepareDeckAudioLevel(string deck, Song song, bool isSpot)
        {
            if (string.IsNullOrWhiteSpace(deck)) return;
            deckLevelFactors[deck] = CalculateDeckLevelFactor(song, isSpot);
        }

        private void SetDeckOutputVolume(string deck, int volume)
        {
            if (string.IsNullOrWhiteSpace(deck))
            {
                return;
            }
            // Only the deck names A and B, compared case-insensitively, are scaled and limited.
            // Any other player name receives the raw volume.
            if (string.Equals(deck, "A", StringComparison.OrdinalIgnoreCase) == false
                && string.Equals(deck, "B", StringComparison.OrdinalIgnoreCase) == false)
            {
                audio.SetVolume(deck, volume);
                return;
            }

            audio.SetVolume(deck, ApplyDeckAudioGuard(deck, volume));
        }

        /// <summary>
        /// Brings a playing active deck back to full output through the level guard. Nothing
        /// happens when no deck is active or the deck is not playing.
        /// </summary>
        private void RestoreActiveDeckAudio()
        {
            if (string.IsNullOrEmpty(activeDeck)) return;
            if (audio.IsPlaying(activeDeck) == false) return;
            SetDeckOutputVolume(activeDeck, 1000);
        }

        /// <summary>
        /// Clamps the volume to 0–1000, multiplies it by the deck's stored factor (1 if none is
        /// stored) and clamps again. With the safety limiter on, the result is capped at 920 in
        /// radio mode, 980 in processor-lite mode and 950 otherwise. Example: volume 1000 with
        /// factor 1.06 gives 1060, which clamps to 1000 and is then capped to 950 in the default
        /// mode.
        /// </summary>
        private int ApplyDeckAudioGuard(string deck, int volume)
        {
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            int output = Math.Max(0, Math.Min(1000, volume));
            double factor;
            if (deckLevelFactors.TryGetValue(deck, out factor) == false) factor = 1D;
            int adjusted = Math.Max(0, Math.Min(1000, (int)Math.Round(output * factor)));

            if (monitorSettings.SafetyLimiter)
            {
                string mode = NormalizeAutoLevelMode(monitorSettings.AutoLevelMode);
                int limit = 950;
                if (mode == AutoLevelRadio) limit = 920;
                else if (mode == AutoLevelProcessorLite) limit = 980;
                adjusted = Math.Min(adjusted, limit);
            }
            return adjusted;
        }

        /// <summary>
        /// Computes a gain factor that moves a scanned track's RMS toward a target level. Spots,
        /// auto-level off, a null song, an unscanned song or a non-positive RMS get 1, which leaves
        /// the level unchanged.
        /// </summary>
        private double CalculateDeckLevelFactor(Song song, bool isSpot)
        {
            monitorSettings = NormalizeMonitorSettings(monitorSettings);
            string mode = NormalizeAutoLevelMode(monitorSettings.AutoLevelMode);
            if (isSpot || mode == AutoLevelOff || song == null || song.AudioLevelScanned == false || song.AudioLevelRms <= 0)
            {
                return 1D;
            }

            // These are the default-mode bounds. Radio mode overrides the target, range and peak
            // limit only, while processor lite also widens the final minFactor–maxFactor clamp.
            double target = 0.18D;
            double minimum = 0.82D;
            double maximum = 1.06D;
            double peakLimit = 0.96D;
            double minFactor = 0.55D;
            double maxFactor = 1.15D;

            if (mode == AutoLevelRadio)
            {
                target = 0.16D;
                minimum = 0.70D;
                maximum = 1.12D;
                peakLimit = 0.94D;
            }
            else if (mode == AutoLevelProcessorLite)
            {
                target = 0.20D;
                minimum = 0.78D;
                maximum = 1.20D;
                peakLimit = 0.90D;
                minFactor = 0.60D;
                maxFactor = 1.25D;
            }

            // Example in default mode: RMS 0.12 gives 0.18 / 0.12 = 1.5, which clamps to the
            // maximum of 1.06. If the peak is 0.98 and the limiter is on, 0.96 / 0.98 ≈ 0.98
            // replaces it, and the final clamp to 0.55–1.15 keeps 0.98.
            double factor = target / song.AudioLevelRms;
            factor = Math.Max(minimum, Math.Min(maximum, factor));
            if (monitorSettings.SafetyLimiter && song.AudioPeakLevel > peakLimit)
            {
                // The peak cap can push the factor below minimum. Only the final clamp to
                // minFactor then bounds it from below.
                factor = Math.Min(factor, peakLimit / song.AudioPeakLevel);
            }

            return Math.Max(minFactor, Math.Min(maxFactor, factor));
        }

        /// <summary>
        /// Returns a fade level on the 0–1000 scale for step out of totalSteps. The fade is linear
        /// unless the mix curve is the smooth radio one, which uses smoothstep 3p² − 2p³. Example:
        /// step 1 of 4 gives p = 0.25, so linear gives 250 in and 750 out, and smooth gives
        /// 0.15625, so 156 in and 844 out. A total of zero or less jumps straight to the end value.
        /// </summary>
        private int CalculateFadeVolume(int step, int totalSteps, bool fadeIn)
        {
            if (totalSteps <= 0)
            {
                return fadeIn ? 1000 : 0;
            }

            double progress = Math.Max(0D, Math.Min(1D, (double)step / totalSteps));
            // A null monitorSettings is passed on as a null curve, so this method works before the
            // settings are normalised.
            if (NormalizeMixCurve(monitorSettings == null ? null : monitorSettings.MixCurve) == MixCurveSmoothRadio)
            {
                progress = progress * progress * (3D - 2D * progress);
            }

            double value = fadeIn ? progress : 1D - progress;
            return Math.Max(0, Math.Min(1000, (int)Math.Round(value * 1000D)));
        }

        /// <summary>
        /// Tears down the standby only while broadcastStandby is set. It clears all standby timing
        /// and flags, then stops and closes the broadcast player. With the flag already false, a
        /// loaded player is left untouched.
        /// </summary>
        private void CloseBroadcastStandby()
        {
            if (broadcastStandby == false) return;
            broadcastStandby = false;
            broadcastStandbyStartedAt = DateTime.MinValue;
            broadcastStandbyRetryAt = DateTime.MinValue;
            broadcastWaitingForAudio = false;
            broadcastFadeIn = false;
            audio.Stop(BroadcastPlayer);
            audio.ClosePlayer(BroadcastPlayer);
        }

        /// <summary>
        /// A standby is ready only when it is flagged, its warmup clock has started, at least the
        /// warmup time has passed, and the player currently reports "playing".
        /// </summary>
        private bool IsBroadcastStandbyReady(DateTime now)
        {
            if (broadcastStandby == false) return false;
            if (broadcastStandbyStartedAt == DateTime.MinValue) return false;
            if (now.Subtract(broadcastStandbyStartedAt).TotalMilliseconds < BroadcastStandbyWarmupMilliseconds) return false;

            return IsBroadcastStandbyReadyMode(audio.GetMode(BroadcastPlayer));
        }

        /// <summary>
        /// Only the mode "playing", compared case-insensitively, counts as ready.
        /// </summary>
        private static bool IsBroadcastStandbyReadyMode(string mode)
        {
            return string.Equals(mode, "playing", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Any non-blank mode other than "empty" or "error" counts as loaded, so paused or stopped
        /// modes qualify.
        /// </summary>
        private static bool IsBroadcastPlayerLoadedMode(string mode)
        {
            return string.IsNullOrWhiteSpace(mode) == false
                && string.Equals(mode, "empty", StringComparison.OrdinalIgnoreCase) == false
                && string.Equals(mode, "error", StringComparison.OrdinalIgnoreCase) == false;
        }

        /// <summary>
        /// With a schedule in use and now inside a window, suppression lasts until that window's
        /// end. Outside every window, or without a schedule, the stored value is left as it was.
        /// </summary>
        private void SuppressCurrentBroadcastSchedule(DateTime now)
        {
            if (broadcastSettings == null || broadcastSettings.UseSchedule == false) return;
            DateTime windowStart;
            DateTime windowEnd;
            if (TryGetBroadcastWindow(now, out windowStart, out windowEnd) == false) return;
            broadcastScheduleSuppressedUntil = windowEnd;
        }

        /// <summary>
        /// Suppression holds up to and including the stored end. The first call after that clears
        /// the field, so it resets itself.
        /// </summary>
        private bool IsBroadcastScheduleSuppressed(DateTime now)
        {
            if (broadcastScheduleSuppressedUntil == DateTime.MinValue) return false;
            if (now <= broadcastScheduleSuppressedUntil) return true;
            broadcastScheduleSuppressedUntil = DateTime.MinValue;
            return false;
        }


        /// <summary>
        /// When no broadcast is live and the active deck is silent, switches to automatic mode and
        /// starts the next queued track, refilling the queue first if it is empty.
        /// </summary>
        private void KeepProgramAliveDuringBroadcastWarmup()
        {
            if (broadcasting) return;
            if (string.IsNullOrEmpty(activeDeck) == false && audio.IsPlaying(activeDeck)) return;

            automatic = true;
            UpdateMode();
            if (queue.Count == 0) RefillQueue();
            if (queue.Count > 0) PlayNext(false);
        }

        /// <summary>
        /// Without a schedule, spots take priority whenever a broadcast is requested, live or
        /// interrupted for spots. With a schedule, they take priority only inside a broadcast
        /// window.
        /// </summary>
        private bool IsBroadcastSpotPriorityWindow(DateTime now)
        {
            if (broadcastSettings == null || broadcastSettings.UseSchedule == false)
            {
                return broadcastRequested || broadcasting || broadcastInterruptedForSpots;
            }
            return IsBroadcastInSchedule(now);
        }

        /// <summary>
        /// The break blocks the broadcast while a spot still counts as playing, or when the next
        /// queued item is a spot that is due now. This method reads DateTime.Now itself instead of
        /// taking the tick's time.
        /// </summary>
        private bool IsSpotBreakBlockingBroadcast()
        {
            DateTime now = DateTime.Now;
            if (IsCurrentSpotStillPlaying(now)) return true;
            return queue != null && queue.Count > 0 && IsSpotTrack(queue[0]) && IsQueuedSpotDueNow(queue[0], now);
        }

        /// <summary>
        /// Counts the current spot as still playing while a fade runs, while its deck plays, and
        /// for 800 ms after the deck first reports not playing, so a short gap does not end the
        /// spot. Failing those, it falls back to the first 2 seconds after the track started.
        /// deckNotPlayingSince is shared and is cleared whenever the deck is seen playing.
        /// </summary>
        private bool IsCurrentSpotStillPlaying(DateTime now)
        {
            if (IsSpotTrack(currentTrack) == false) return false;
            if (fading) return true;
            if (string.IsNullOrEmpty(activeDeck) == false)
            {
                if (audio.IsPlaying(activeDeck))
                {
                    deckNotPlayingSince = DateTime.MinValue;
                    return true;
                }
                if (deckNotPlayingSince == DateTime.MinValue)
                {
                    // The first not-playing observation starts the 800 ms clock. Example: if it is
                    // first seen at 12:00:00.000, calls until 12:00:00.799 still return true.
                    deckNotPlayingSince = now;
                    return true;
                }
                TimeSpan waitTime = now.Subtract(deckNotPlayingSince);
                if (waitTime.TotalMilliseconds < 800) return true;
            }
            // Reached with no active deck or after the 800 ms have passed. A spot that started
            // under 2 seconds ago still counts as playing.
            if (currentTrackStartedAt != DateTime.MinValue)
            {
                return now.Subtract(currentTrackStartedAt).TotalSeconds < 2;
            }
            return false;
        }

        /// <summary>
        /// Applies the same broadcast and spot conditions as ShouldPrepareBroadcastReturnStandby
        /// but without the deck-timing and spot-age tests.
        /// </summary>
        private bool IsLastSpotBeforeBroadcastReturn(DateTime now)
        {
            if (broadcastRequested == false || broadcasting || broadcastFallbackToAuto) return false;
            if (broadcastInterruptedForSpots == false && IsBroadcastSpotPriorityWindow(now) == false) return false;
            if (IsBroadcastRetryAllowed(now) == false) return false;
            if (IsSpotTrack(currentTrack) == false) return false;
            return queue == null || queue.Count == 0 || IsSpotTrack(queue[0]) == false;
        }

        private void ResumeBroadcastAfterLastSpot(DateTime now)
        {
            if (IsLastSpotBeforeBroadcastReturn(now) == false) return;
            // The interrupted-for-spots flag is set before BeginBroadcastNow is called.
            broadcastInterruptedForSpots = true;
            BeginBroadcastNow("resume after spots");
        }

        /// <summary>
        /// Starts a queued spot break over a wanted broadcast. It mutes a live stream and keeps it
        /// as a standby, stops fades, the monitor and the decks, then plays the next queue item in
        /// automatic mode. It returns true only when it takes over, and false when no spot is next,
        /// a spot is still playing or no broadcast is wanted.
        /// </summary>
        private bool TryStartQueuedSpotBreakForBroadcast(DateTime now)
        {
            if (queue == null || queue.Count == 0 || IsSpotTrack(queue[0]) == false) return false;
            if (IsCurrentSpotStillPlaying(now)) return false;

            bool broadcastWasRequested = broadcastRequested || broadcasting || broadcastInterruptedForSpots;
            if (broadcastWasRequested == false) return false;

            if (broadcasting)
            {
                // The live stream is already running, so its standby is backdated by the full
                // warmup and counts as ready at once.
                audio.SetVolume(BroadcastPlayer, 0);
                broadcastStandby = true;
                broadcastStandbyStartedAt = now.AddMilliseconds(-BroadcastStandbyWarmupMilliseconds);
                broadcastStandbyRetryAt = DateTime.MinValue;
            }
            else if (broadcastStandby)
            {
                // An existing standby keeps its warmup clock, which is started here only if it is
                // unset.
                audio.SetVolume(BroadcastPlayer, 0);
                if (broadcastStandbyStartedAt == DateTime.MinValue) broadcastStandbyStartedAt = now;
                broadcastStandbyRetryAt = DateTime.MinValue;
            }

            // This runs before broadcasting is cleared on the next line. Without a schedule,
            // IsBroadcastSpotPriorityWindow reads broadcasting, so a live broadcast still counts
            // as interrupted.
            broadcastInterruptedForSpots = broadcastRequested || IsBroadcastSpotPriorityWindow(now);
            broadcasting = false;
            broadcastFallbackToAuto = false;
            broadcastFadeIn = false;
            broadcastWaitingForAudio = false;
            broadcastBufferAfterSpots = false;
            broadcastFadeOutDeck = string.Empty;
            broadcastNotPlayingSince = DateTime.MinValue;
            broadcastRetryAt = DateTime.MinValue;
            fading = false;
            if (fadeTimer != null) fadeTimer.Stop();
            monitorAudio.Stop();
            audio.Stop("A/B");
            automatic = true;
            // The active deck is cleared and the next deck reset to A before PlayNext, so the spot
            // gets a fresh deck assignment.
            activeDeck = null;
            nextDeck = "A";
            UpdateMode();
            PlayNext(false);
            KeepCurrentSpotAudible();
            UpdateBroadcastButton(now);
            Say("SPOTS PRIORITY - scheduled spots");
            return true;
        }

        /// <summary>
        /// Sets the broadcast button's text and colours from the state, checked in this order:
        /// standby without a request, fallback, requested standby, live, waiting on spots, and
        /// idle. The first matching case wins. The text and colour alternate with a shared blink
        /// phase.
        /// </summary>
        private void UpdateBroadcastButton(DateTime now)
        {
            if (broadcastStartButton == null)
            {
                return;
            }

            // The phase flips on the first call at or after 420 ms since the last flip. Because
            // the timer ticks every 100 ms, that comes to roughly every 500 ms.
            if (now >= nextBroadcastBlink)
            {
                broadcastBlinkOn = !broadcastBlinkOn;
                nextBroadcastBlink = now.AddMilliseconds(420);
            }

            if (broadcastRequested == false && broadcastStandby && broadcasting == false)
            {
                bool ready = IsBroadcastStandbyReady(now);
                broadcastStartButton.Text = ready ? (broadcastBlinkOn ? "STREAM READY" : "HOT STANDBY") : (broadcastBlinkOn ? "STREAM WARMUP" : "HOT STANDBY");
                broadcastStartButton.BackColor = ready ? (broadcastBlinkOn ? Color.FromArgb(0, 132, 120) : Color.FromArgb(0, 96, 80)) : (broadcastBlinkOn ? Color.FromArgb(48, 92, 128) : Color.FromArgb(28, 60, 92));
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            if (broadcastRequested && broadcastFallbackToAuto)
            {
                broadcastStartButton.Text = broadcastBlinkOn ? "BROADCAST RETRY" : "AUTO RELIEF 28";
                broadcastStartButton.BackColor = broadcastBlinkOn ? Color.FromArgb(212, 84, 42) : Color.FromArgb(148, 76, 12);
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            if (broadcastRequested && broadcastStandby && broadcasting == false)
            {
                bool ready = IsBroadcastStandbyReady(now);
                broadcastStartButton.Text = ready ? (broadcastBlinkOn ? "BROADCAST STANDBY" : "STREAM READY") : (broadcastBlinkOn ? "BROADCAST PREP" : "STREAM WARMUP");
                broadcastStartButton.BackColor = broadcastBlinkOn ? Color.FromArgb(0, 132, 120) : Color.FromArgb(48, 92, 128);
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            if (broadcastRequested && broadcasting)
            {
                bool liveAudio = audio.IsPlaying(BroadcastPlayer);
                // While broadcasting, the text depends on whether the player is actually playing.
                // If it is not, the button shows an amber buffer state.
                broadcastStartButton.Text = liveAudio ? (broadcastBlinkOn ? "BROADCAST ON AIR" : "AUDIO LIVE") : "BROADCAST BUFFER";
                broadcastStartButton.BackColor = liveAudio ? (broadcastBlinkOn ? Color.FromArgb(0, 205, 92) : Color.FromArgb(0, 112, 62)) : Color.FromArgb(170, 124, 0);
                broadcastStartButton.ForeColor = liveAudio && broadcastBlinkOn == false ? Color.Gold : Color.White;
                return;
            }

            if (broadcastRequested && IsSpotBreakBlockingBroadcast())
            {
                broadcastStartButton.Text = broadcastBlinkOn ? "SPOTS PRIORITY" : "BROADCAST WAIT";
                broadcastStartButton.BackColor = broadcastBlinkOn ? Color.FromArgb(0, 138, 64) : Color.FromArgb(0, 96, 120);
                broadcastStartButton.ForeColor = Color.White;
                return;
            }

            broadcastStartButton.Text = "BROADCAST START";
            broadcastStartButton.BackColor = Color.FromArgb(0, 132, 120);
            broadcastStartButton.ForeColor = Color.White;
        }

        private bool IsBroadcastRetryAllowed(DateTime now)
        {
            // Without a schedule, retries are always allowed. With one, they are allowed only
            // inside a window that has not ended.
            if (broadcastSettings == null || broadcastSettings.UseSchedule == false) return true;
            return IsBroadcastInSchedule(now) && HasBroadcastScheduleEnded(now) == false;
        }

        private bool IsBroadcastInSchedule(DateTime now)
        {
            DateTime start;
            DateTime end;
            return TryGetBroadcastWindow(now, out start, out end);
        }

        /// <summary>
        /// With active slots, the schedule has ended when now lies in no slot window. With the
        /// date-range window, it has ended once now is past that window's end.
        /// </summary>
        private bool HasBroadcastScheduleEnded(DateTime now)
        {
            DateTime start;
            DateTime end;
            if (HasBroadcastScheduleSlots())
            {
                return TryGetBroadcastWindow(now, out start, out end) == false;
            }
            GetBroadcastWindow(out start, out end);
            return now > end;
        }

        /// <summary>
        /// Active slots are tried in list order, and the first window containing now is returned,
        /// with both bounds inclusive. Without active slots, the single start-date to end-date
        /// window is used. When no slot matches, both outputs are MinValue.
        /// </summary>
        private bool TryGetBroadcastWindow(DateTime now, out DateTime start, out DateTime end)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            if (HasBroadcastScheduleSlots())
            {
                foreach (BroadcastScheduleSlot slot in broadcastSettings.ScheduleSlots.Where(delegate(BroadcastScheduleSlot item) { return item != null && item.Active; }))
                {
                    if (TryGetBroadcastSlotWindow(slot, now, out start, out end)) return true;
                }
                start = DateTime.MinValue;
                end = DateTime.MinValue;
                return false;
            }

            GetBroadcastWindow(out start, out end);
            return now >= start && now <= end;
        }

        private bool TryGetBroadcastSlotWindow(BroadcastScheduleSlot slot, DateTime now, out DateTime start, out DateTime end)
        {
            // Missing or unparsable slot times default to a 00:00 start and a 23:59 end.
            TimeSpan from = ParseBroadcastTime(slot.StartTime, new TimeSpan(0, 0, 0));
            TimeSpan to = ParseBroadcastTime(slot.EndTime, new TimeSpan(23, 59, 0));

            DateTime today = now.Date;
            if (TryBuildBroadcastSlotWindow(slot, today, from, to, now, out start, out end)) return true;

            // Let a night slot that started yesterday keep broadcasting past midnight.
            if (to <= from && TryBuildBroadcastSlotWindow(slot, today.AddDays(-1), from, to, now, out start, out end)) return true;

            start = DateTime.MinValue;
            end = DateTime.MinValue;
            return false;
        }

        /// <summary>
        /// An end at or before the start moves to the next day, so a 22:00–02:00 slot on date D
        /// runs from D 22:00 to D+1 02:00. The weekday test uses the start date, so a Friday
        /// overnight slot still matches at 01:00 on Saturday through the yesterday attempt. Equal
        /// times give a full 24-hour window.
        /// </summary>
        private bool TryBuildBroadcastSlotWindow(BroadcastScheduleSlot slot, DateTime date, TimeSpan from, TimeSpan to, DateTime now, out DateTime start, out DateTime end)
        {
            start = date.Add(from);
            end = date.Add(to);
            if (end <= start) end = end.AddDays(1);
            if (BroadcastScheduleDayMatches(slot.Day, start.DayOfWeek) == false) return false;
            return now >= start && now <= end;
        }

        private bool HasBroadcastScheduleSlots()
        {
            // Only non-null active slots count. A list holding only inactive slots falls back to
            // the date-range window.
            return broadcastSettings != null
                && broadcastSettings.ScheduleSlots != null
                && broadcastSettings.ScheduleSlots.Any(delegate(BroadcastScheduleSlot slot) { return slot != null && slot.Active; });
        }

        private static bool BroadcastScheduleDayMatches(string value, DayOfWeek day)
        {
            string normalized = NormalizeBroadcastScheduleDay(value);
            // Compared against the upper-cased DayOfWeek name, for example Saturday gives
            // "SATURDAY".
            return normalized == "EVERY DAY" || string.Equals(normalized, day.ToString().ToUpperInvariant(), StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeBroadcastScheduleDay(string value)
        {
            // Blank, "ALL", "DAILY" or any unrecognised text becomes EVERY DAY, so a misspelt day
            // matches every day.
            string text = string.IsNullOrWhiteSpace(value) ? "EVERY DAY" : value.Trim().ToUpperInvariant();
            if (text == "ALL" || text == "DAILY") return "EVERY DAY";
            if (text == "MONDAY" || text == "TUESDAY" || text == "WEDNESDAY" || text == "THURSDAY" || text == "FRIDAY" || text == "SATURDAY" || text == "SUNDAY") return text;
            return "EVERY DAY";
        }

        private static string FormatBroadcastScheduleTime(TimeSpan value)
        {
            // Formats the value as HH:mm and drops any days part; for example, 1.02:05 gives
            // "02:05".
            return value.Hours.ToString("00") + ":" + value.Minutes.ToString("00");
        }

        /// <summary>
        /// Builds the window from start date plus start time to end date plus end time. If the end
        /// is not after the start, one day is added. Example: equal dates with 22:00 and 06:00 give
        /// a window ending at 06:00 the next day.
        /// </summary>
        private void GetBroadcastWindow(out DateTime start, out DateTime end)
        {
            broadcastSettings = NormalizeBroadcastSettings(broadcastSettings);
            TimeSpan startTime = ParseBroadcastTime(broadcastSettings.StartTime, new TimeSpan(0, 0, 0));
            TimeSpan endTime = ParseBroadcastTime(broadcastSettings.EndTime, new TimeSpan(23, 59, 0));
            start = broadcastSettings.StartDate.Date.Add(startTime);
            end = broadcastSettings.EndDate.Date.Add(endTime);
            if (end <= start) end = end.AddDays(1);
        }

        private static TimeSpan ParseBroadcastTime(string value, TimeSpan fallback)
        {
            TimeSpan parsed;
            // Seconds and any days part are dropped. TimeSpan.TryParse reads a bare number as
            // days, so "7" parses as 7 days and becomes 00:00 instead of using the fallback.
            if (TimeSpan.TryParse(value, out parsed)) return new TimeSpan(parsed.Hours, parsed.Minutes, 0);
            return fallback;
        }


        private void InstantClick(object sender, EventArgs e)
        {
            // The button's Tag holds the cart index. An unset or missing file opens the assignment
            // dialog instead of playing.
            Button button = (Button)sender;
            int index = (int)button.Tag;
            if (string.IsNullOrWhiteSpace(carts[index].FileName) || File.Exists(carts[index].FileName) == false)
            {
                AssignInstant(index);
                return;
            }
            // Each cart plays through its own player named CART plus the index, loaded with the
            // cart's name and file on every click.
            audio.Load("CART" + index, new Song { Artist = "Instant", Title = carts[index].Name, FileName = carts[index].FileName });
            audio.Play("CART" + index);
        }

        private void InstantMouseUp(object sender, MouseEventArgs e)
        {
            // A right-button release always reassigns the cart, even when a file is already set.
            if (e.Button != MouseButtons.Right) return;
            AssignInstant((int)((Button)sender).Tag);
        }

        private void AssignInstant(int index)
        {
            // The dialog title uses a 1-based number. Cancelling leaves the cart unchanged, while
            // OK stores the path and its file name without extension, saves the library and
            // relabels the buttons.
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Title = "Set Instant " + (index + 1);
                dialog.Filter = "Audio|*.mp3;*.wav;*.flac;*.aac;*.m4a;*.ogg;*.wma";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                carts[index].FileName = dialog.FileName;
                carts[index].Name = Path.GetFileNameWithoutExtension(dialog.FileName);
                SaveLibrary();
                RefreshInstantLabels();
            }
        }

        /// <summary>
        /// Labels buttons by position, reading carts at the same indexes. Unassigned carts show
        /// JINGLE and a 1-based number.
        /// </summary>
        private void RefreshInstantLabels()
        {
            if (instantButtons == null)
            {
                return;
            }
            for (int i = 0; i < instantButtons.Length; i++)
            {
                instantButtons[i].Text = string.IsNullOrWhiteSpace(carts[i].FileName) ? "JINGLE " + (i + 1) : carts[i].Name;
            }
        }

        /// <summary>
        /// Shows the automatic flag on the auto and manual buttons, skipping any button that has
        /// not been created.
        /// </summary>
        private void UpdateMode()
        {
            if (autoButton != null)
            {
                autoButton.Text = automatic ? "AUTO RELIEF 28 ON" : "AUTO RELIEF 28 + PLAY";
                autoButton.BackColor = automatic ? Color.Green : Color.FromArgb(148, 76, 12);
            }
            if (manualButton != null)
            {
                manualButton.BackColor = automatic ? Color.DimGray : Color.Green;
            }
        }

        /// <summary>
        /// The main timer is created and started at 100 ms. The fade timer is only created and
        /// wired here at 200 ms, and it stays stopped until something calls Start.
        /// </summary>
        private void StartTimers()
        {
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += TimerTick;
            timer.Start();
            fadeTimer = new System.Windows.Forms.Timer();
            fadeTimer.Interval = 200;
            fadeTimer.Tick += FadeTick;
        }

        /// <summary>
        /// Advances the trial once per tick and shows the remaining time. On expiry it runs the
        /// shutdown path only once. The flag is set before the modal box, which lets timer ticks
        /// arrive while the box is open. Those ticks then return early through this method and
        /// TimerTick. Other notices are shown as modal messages.
        /// </summary>
        private void UpdateDemoTrial()
        {
            if (demoTrial == null) return;
            DemoNotice notice = demoTrial.Tick();
            if (demoStatusLabel != null)
            {
                demoStatusLabel.Text = VersionTitle + " | LEFT " + demoTrial.RemainingLabel;
            }
            if (notice.IsExpired)
            {
                if (demoExpiredClosing) return;
                demoExpiredClosing = true;
                exitLogoutConfirmed = true;
                ShutdownAudioForExit();
                MessageBox.Show(this, "DEMO TIME EXPIRED\n\nThis demo has ended on this PC.", "AIR PLAY V1.0.6 DEMO", MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
                return;
            }
            if (notice.HasMessage)
            {
                MessageBox.Show(this, notice.Message, notice.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        /// <summary>
        /// Every 100 ms this method updates the clock labels only when their text changes, checks
        /// the trial, then runs a fixed sequence. The sequence goes deck, spot, broadcast standby
        /// and go-live, watchdog, fade, schedule and queue steps, with the broadcast button drawn
        /// last so it reflects the tick's final state.
        /// </summary>
        private void TimerTick(object sender, EventArgs e)
        {
            try
            {
                // One timestamp is shared by all steps, so they agree on the time within a tick.
                DateTime tickNow = DateTime.Now;
                string tickClockText = tickNow.ToString("HH:mm");
                if (clockLabel != null && string.Equals(tickClockText, lastClockText, StringComparison.Ordinal) == false)
                {
                    lastClockText = tickClockText;
                    clockLabel.Text = tickClockText;
                }

                string tickClockSecondsText = ":" + tickNow.ToString("ss");
                if (clockSecondsLabel != null
                    && string.Equals(tickClockSecondsText, lastClockSecondsText, StringComparison.Ordinal) == false)
                {
                    lastClockSecondsText = tickClockSecondsText;
                    clockSecondsLabel.Text = tickClockSecondsText;
                }

                if (libraryDateLabel != null)
                {
                    string tickDateText = FormatEnglishLongDate(tickNow);
                    if (string.Equals(libraryDateLabel.Text, tickDateText, StringComparison.Ordinal) == false) libraryDateLabel.Text = tickDateText;
                }
                UpdateDemoTrial();
                // Once the trial has expired, the rest of the tick is skipped.
                if (demoExpiredClosing) return;
                UpdateDeck("A", timeA, totalTimeA, remainingTimeA, onAirA, posA, meterA);
                UpdateDeck("B", timeB, totalTimeB, remainingTimeB, onAirB, posB, meterB);
                UpdateBroadcastSignalMeter(tickNow);
                CheckScheduledSpots(tickNow);
                CheckPendingScheduledSpotBreak(tickNow);
                CheckDueSpotBreak(tickNow);
                MaintainBroadcastHotStandby(tickNow);
                CheckBroadcastSchedule(tickNow);
                CheckBroadcastGoLiveRequest(tickNow);
                PrepareBroadcastStandbyDuringLastSpot(tickNow);
                KeepCurrentSpotAudible();
                CheckBroadcastWatchdog(tickNow);
                UpdateBroadcastFade(tickNow);
                CheckProgramSchedules(tickNow);
                CheckScheduleCycle(tickNow);
                // The queue is topped up only in automatic mode and only when it holds fewer than
                // QueueTarget items, before auto-advance runs.
                if (automatic && queue.Count < QueueTarget)
                {
                    RefillQueue();
                }
                CheckAutoAdvance();
                EnsureAutoAudioOnAir(tickNow);
                UpdateSpotOnAirBanner(tickNow);
                UpdateBroadcastButton(tickNow);
            }
            catch (Exception ex)
            {
                DateTime now = DateTime.Now;
                // Errors are logged and announced at most once every 5 seconds. Example: an error
                // thrown on every tick from 12:00:00 is reported at 12:00:00, 12:00:05 and so on,
                // while the ticks in between are swallowed.
                if (lastRuntimeErrorAt == DateTime.MinValue || now.Subtract(lastRuntimeErrorAt).TotalSeconds >= 5)
                {
                    lastRuntimeErrorAt = now;
                    WriteRuntimeLog("NortaRex-runtime-error.log", ex);
                    Say("Runtime recovered. Check NortaRex-runtime-error.log");
                }
            }
        }
    }
}
