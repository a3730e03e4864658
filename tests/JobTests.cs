/*
 * Plays the game end to end through the Play and Host harnesses. Scripted commands such as "click
 * X", "wait N" (seconds of engine time), "cell x y", "key escape", "native ...", "send ...",
 * "pause" and "quit" drive it, and each test then reads the rendered screen text, live state under
 * p.Game, and the save as written to disk through p.Saved. The helpers build on each other: InGame
 * opens a level from the lobby, Blocked and Tap choose and press arrows through the pointer, and
 * ClearBoard repeats Tap until the run ends. Most tests finish with p.NoErrors() so any logged
 * error fails them.
 */
using System;
using System.IO;
using System.Linq;
using DiamondArrow.Example;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace DiamondArrow.Tests
{
    /// <summary>Each job of the game run through the start's scene, player loop and pointer.</summary>
    public class JobTests
    {
        /// <summary>
        /// Builds a game whose save is first adjusted by the given callback, opens the lobby, sends
        /// the play command and waits 0.8 s for the move to the Game screen.
        /// </summary>
        static Play InGame(Action<PlayerSave> save = null, string play = "click Play")
        {
            // A null callback becomes a no-op, so callers can omit it and still get the default
            // save.
            var p = new Play(save ?? (s => { })).ToLobby();
            p.Do(play, "wait 0.8");
            Assert.Equal("Game", p.Game.CurrentScreen);
            return p;
        }

        /// <summary>
        /// Picks the first live arrow that has another arrow in front of it. First throws if there
        /// is none, so callers need a level that still has a blocked arrow.
        /// </summary>
        static int Blocked(Play p) => Enumerable.Range(0, p.Game.Run.Alive.Length).First(i => p.Game.Run.Alive[i] && p.Game.Run.Blocker(i) >= 0);

        /// <summary>Taps the head cell of an arrow through the pointer.</summary>
        static void Tap(Play p, int arrow)
        {
            // The last cell is the head, so the pointer taps the head cell of the chosen arrow.
            var cells = p.Game.Run.Level.arrows[arrow].cells;
            // The pointer must report a hit on the Arrows target. A tap that lands on an overlay
            // or a sheet fails the test here instead of silently doing nothing.
            Assert.Contains("(hit Arrows)", p.Do($"cell {cells[^1].x} {cells[^1].y}"));
        }

        static void ClearBoard(Play p)
        {
            // Taps the first free arrow each round with 0.05 s in between until the run stops
            // playing. This needs a free arrow at every step, which a solvable level provides.
            while (p.Game.Run.Status == RunStatus.Playing) { Tap(p, p.Game.Run.FreeArrows()[0]); p.Do("wait 0.05"); }
            // Two seconds lets the last arrow slide out and the result sheet appear.
            p.Do("wait 2");
        }

        [Fact]
        public void StartUp_LoadsTheVault_MakesAGuestOnce_AndPlayOpensTheLobby()
        {
            // A fresh start: no save callback, so no earlier progress exists.
            using var p = new Play();
            p.Do("wait 0.5");
            // Half a second in, the loading text is on screen. One second later the Start screen
            // has replaced it.
            Assert.Contains("OPENING THE VAULT", p.Screen);
            p.Do("wait 1");
            Assert.Equal("Start", p.Game.CurrentScreen);
            var guest = p.Saved;
            // The first launch creates a guest identity, but the player has not yet been marked as
            // having seen the start.
            Assert.True(guest.hasGuestIdentity && !guest.seen);
            // The new guest's avatar is drawn from 10 to 15.
            Assert.InRange(guest.avatar, 10, 15);
            p.Do("click Start playing", "wait 0.2");
            Assert.Equal("Lobby", p.Game.CurrentScreen);
            Assert.True(p.Saved.seen);
            // The name from first launch survives "Start playing", so entering the lobby does not
            // create a second guest.
            Assert.Equal(guest.name, p.Saved.name);
            p.NoErrors();
        }

        [Fact]
        public void StartUp_BrokenSaveFallsBackToTheBackupWithAToast()
        {
            // The first launch writes a save with 777 gems.
            using var first = new Play(s => s.gems = 777);
            // After the wait, pausing writes the save again, leaving a backup copy of the 777-gem
            // save that recovery later reads.
            first.Do("wait 1.5", "pause");
            // Corrupts the main save file only. The backup is left as it was.
            File.WriteAllText(first.SavePath, "{ broken");
            // Resets the engine loop and loads a new scene on the same save folder, as a relaunch
            // would. Play.Clean is not called, so the files stay.
            EngineLoop.Reset();
            var p = new Host(Scene.Load());
            p.Execute("wait 1.5");
            Assert.Equal(777, p.Game.Save.gems);
            Assert.Contains("Recovered your backup save.", p.Screen());
            // Errors are checked through the first harness, which still owns the logged errors.
            first.NoErrors();
        }

        [Fact]
        public void StartUp_BadLevelDataStopsWithItsProblems()
        {
            // The only level is numbered 2 though it sits first, and its arrow jumps from (0,0) to
            // (2,0), so validation finds two problems.
            using var p = new Play(levels: "{\"levels\":[{\"number\":2,\"size\":5,\"seconds\":0,\"arrows\":[{\"cells\":[{\"x\":0,\"y\":0},{\"x\":2,\"y\":0}]}]}]}");
            p.Do("wait 2");
            // With invalid level data, startup opens no screen at all.
            Assert.Null(p.Game.CurrentScreen);
            // Both problems are reported. The header message ends in 1 while the arrow message
            // ends in the level's own number 2.
            Assert.Contains(UnityEngine.Debug.Errors, e => e.Contains("Invalid level header 1") && e.Contains("Disconnected arrow 2"));
        }

        [Fact]
        public void Lobby_ShowsTheNextLevelPlayerAndBalances()
        {
            // Stars on levels 1 and 2 make level 3 the next level, and "text: 5" is the star total
            // 3 + 2.
            using var p = new Play(s => { s.stars[0] = 3; s.stars[1] = 2; s.gems = 420; s.name = "Nova Spark"; s.avatar = 12; }).ToLobby();
            var level = p.Game.Book.GetLevel(3);
            var screen = p.Screen;
            foreach (var text in new[] { "LEVEL 3", "NEON ALLEY", "text: 5", "text: 420", "Nova Spark", "text: FREE",
                level.arrows.Length + " arrows   ·   " + level.size + "×" + level.size + "   ·   " + level.seconds / 60 + ":" + (level.seconds % 60).ToString("00") })
                Assert.Contains(text, screen);
            foreach (var button in new[] { "Settings", "Diamonds", "Daily chest", "Check-in", "Shop", "Help", "Play" })
                Assert.Contains("button: " + button, screen);
            var portrait = p.Game.GetComponentInChildren<HomeLayoutView>().portrait;
            // The guest portrait comes from the shared Avatars texture, with its UV rect one third
            // of the texture wide.
            Assert.Equal("Avatars", portrait.texture.name);
            Assert.Equal(1 / 3f, portrait.uvRect.width, 3);
            p.NoErrors();
        }

        [Fact]
        public void Play_ClearArrowSlidesOut_BlockedOneCostsAHeart_AndTheClockRunsOnlyWithoutASheet()
        {
            using var p = InGame();
            var run = p.Game.Run;
            // The run starts partway through the 0.8 s entry wait, so 0.1 to 0.2 s of the limit is
            // already used.
            Assert.InRange(run.Level.seconds - run.TimeLeft, .1f, .2f);
            Assert.Contains("1:00", p.Screen);
            int blocked = Blocked(p);
            // A blocked tap leaves the arrow in place, costs a heart (3 to 2, shown as "× 2") and
            // counts one mistake.
            Tap(p, blocked);
            Assert.True(run.Alive[blocked]);
            Assert.Contains("× 2", p.Screen);
            Assert.Contains(run.Remaining + " LEFT     ━     1 mistakes", p.Screen);
            int free = run.FreeArrows()[0];
            Tap(p, free);
            Assert.False(run.Alive[free]);
            Assert.Contains(run.Remaining + " LEFT", p.Screen);
            float left = run.TimeLeft;
            // With no sheet open, two seconds of waiting take two seconds off the clock.
            p.Do("wait 2");
            Assert.Equal(left - 2, run.TimeLeft, 2);
            left = run.TimeLeft;
            // Back opens the leave sheet, and the clock does not move while that sheet is open.
            p.Do("click Back", "wait 2");
            Assert.Equal(left, run.TimeLeft);
            p.NoErrors();
        }

        [Fact]
        public void Clear_ShowsTheRewardSavesIt_NextStartsLevelTwo_HomeOpensTheLobby()
        {
            using var p = InGame();
            // Clearing level 1 opens the Result sheet and plays the Clear cue.
            ClearBoard(p);
            Assert.Equal("Result", p.Game.CurrentModal);
            Assert.Equal(SoundCue.Clear, p.Game.GetComponent<GameAudio>().LastCue);
            var save = p.Saved;
            // A new save starts with 150 gems, so the reward total is whatever the balance gained
            // beyond that.
            int total = save.gems - 150;
            var screen = p.Screen;
            foreach (var text in new[] { "LEVEL 1", "No mistakes", "+" + total, "+5", "button: Next", "button: Home" })
                Assert.Contains(text, screen);
            // Clearing with no mistakes records 3 stars and a nonzero best time for level 1.
            Assert.Equal(3, save.stars[0]);
            Assert.True(save.best[0] > 0);
            Assert.Equal(total, save.earned);
            // Next opens level 2 directly. Leaving from there shows level 2 as the lobby's next
            // level.
            p.Do("click Next", "wait 0.8");
            Assert.Equal(2, p.Game.Run.Level.number);
            p.Do("click Back", "click Leave", "wait 0.1");
            Assert.Equal("Lobby", p.Game.CurrentScreen);
            Assert.Contains("LEVEL 2", p.Screen);
            p.NoErrors();
        }

        [Fact]
        public void Fail_OutOfHearts_ReviveByAdOnce_RetryRestarts()
        {
            using var p = InGame();
            // Three blocked taps, each followed by a short wait, spend all three hearts.
            for (int i = 0; i < 3; i++) { Tap(p, Blocked(p)); p.Do("wait 0.2"); }
            p.Do("wait 1");
            Assert.Contains("OUT OF HEARTS", p.Screen);
            // "native ad 0" reports an unfinished ad, so the run is not revived and the sheet
            // shows a retry message.
            p.Do("click Revive", "native ad 0");
            Assert.Contains("Ad unavailable or unfinished. Please try again.", p.Screen);
            // A finished ad revives the run with one heart.
            p.Do("click Revive", "native ad 1", "wait 0.5");
            Assert.Null(p.Game.CurrentModal);
            Assert.Equal(RunStatus.Playing, p.Game.Run.Status);
            Assert.Contains("× 1", p.Screen);
            // Losing that heart fails the run again, and the Revive button is gone because a run
            // gets one revive.
            Tap(p, Blocked(p));
            p.Do("wait 1");
            Assert.DoesNotContain("button: Revive", p.Screen);
            var failed = p.Game.Run;
            // Retry builds a new session object with full hearts instead of reusing the failed
            // one.
            p.Do("click Retry", "wait 0.8");
            Assert.NotSame(failed, p.Game.Run);
            Assert.Equal(3, p.Game.Run.Hearts);
            p.NoErrors();
        }

        [Fact]
        public void Fail_TimeUp_ReviveGivesAHeartAndThirtySeconds()
        {
            using var p = InGame();
            // Waiting one second past the level's limit ends the run on time.
            p.Do($"wait {p.Game.Run.Level.seconds + 1}");
            Assert.Contains("TIME UP", p.Screen);
            p.Do("click Revive", "native ad 1", "wait 0.5");
            // A time revive adds a heart to the remaining three and gives 30 s. The 0.5 s wait
            // explains the lower bound of 29.5.
            Assert.Equal(4, p.Game.Run.Hearts);
            Assert.InRange(p.Game.Run.TimeLeft, 29.5f, 30f);
            p.Do("click Back", "click Leave", "wait 0.1");
            Assert.Equal("Lobby", p.Game.CurrentScreen);
            p.NoErrors();
        }

        [Fact]
        public void PowerUps_SpotlightHammerAndHeart()
        {
            // The save has 2 hammers. Spotlight and heart keep their starting counts, and each is
            // spent below.
            using var p = InGame(s => { s.hammer = 2; });
            var run = p.Game.Run;
            // Spotlight highlights one of the free arrows, spends the single spotlight and
            // disables its button.
            p.Do("click Spotlight");
            Assert.Contains("Follow the golden glow", p.Screen);
            var board = Host.Board();
            Assert.Contains(board.highlight, run.FreeArrows());
            Assert.Equal(0, p.Saved.spotlight);
            Assert.Contains("button: Spotlight   (not interactable)", p.Screen);
            // A first click arms the hammer ("ON"). A second click cancels it without spending
            // one.
            p.Do("click Hammer");
            Assert.Contains("text: ON", p.Screen);
            p.Do("click Hammer");
            Assert.Contains("Hammer cancelled", p.Screen);
            Assert.Equal(2, p.Saved.hammer);
            // An armed hammer removes a blocked arrow with no mistake and spends one hammer (2 to
            // 1).
            p.Do("click Hammer");
            int blocked = Blocked(p);
            Tap(p, blocked);
            Assert.False(run.Alive[blocked]);
            Assert.Equal(0, run.Mistakes);
            Assert.Equal(1, p.Saved.hammer);
            // The heart item raises hearts from 3 to 4, spends the only heart and disables its
            // button.
            p.Do("click +1 Heart");
            Assert.Equal(4, run.Hearts);
            Assert.Equal(0, p.Saved.heart);
            Assert.Contains("button: +1 Heart   (not interactable)", p.Screen);
            p.NoErrors();
        }

        [Fact]
        public void Tutorial_GoldArrowThenTwoSteps_DoneIsSaved()
        {
            // A fresh save has the tutorial not done, so the first level starts with the tutorial.
            using var p = new Play().ToLobby();
            p.Do("click Play", "wait 0.8");
            var run = p.Game.Run;
            // The gold tutorial arrow is the first free arrow.
            int gold = Host.Board().TutorialArrow;
            Assert.Equal(run.FreeArrows()[0], gold);
            Assert.Contains("TAP THE GOLD ARROW", p.Screen);
            // Tapping any other arrow only shows a hint. Remaining still equals the full arrow
            // count, so nothing was removed.
            Tap(p, Enumerable.Range(0, run.Alive.Length).First(i => i != gold));
            Assert.Contains("Tap the gold arrow inside the ring", p.Screen);
            Assert.Equal(run.Alive.Length, run.Remaining);
            // Tapping the gold arrow moves to the first of two explanation steps. The tutorial
            // flag is saved only after the second "Tutorial next".
            Tap(p, gold);
            Assert.Contains("BLOCKED ARROWS COST A HEART", p.Screen);
            p.Do("click Tutorial next");
            Assert.Contains("CLEAR THE WHOLE BOARD", p.Screen);
            Assert.False(p.Saved.tutorial);
            p.Do("click Tutorial next", "wait 0.3");
            Assert.True(p.Saved.tutorial);
            Assert.DoesNotContain("button: Tutorial next", p.Screen);
            p.NoErrors();
        }

        [Fact]
        public void Leave_BackOrEscapeAsks_StayGoesOn_LeaveOpensTheLobby()
        {
            using var p = InGame();
            // Back and Escape open the same leave prompt. Stay closes it and the level goes on.
            p.Do("click Back");
            Assert.Contains("LEAVE THIS LEVEL?", p.Screen);
            p.Do("click Stay");
            Assert.Null(p.Game.CurrentModal);
            p.Do("key escape");
            Assert.Contains("LEAVE THIS LEVEL?", p.Screen);
            p.Do("click Leave", "wait 0.1");
            Assert.Equal("Lobby", p.Game.CurrentScreen);
            p.NoErrors();
        }

        [Fact]
        public void Shop_PricesOwnedCountsAndBuying()
        {
            // With 400 gems the shop lists four prices, and "Owned 1" shows a starting item count.
            using var p = new Play(s => s.gems = 400).ToLobby();
            p.Do("click Shop");
            var screen = p.Screen;
            foreach (var text in new[] { "SHOP", "text: 90", "text: 120", "text: 160", "text: 320", "Owned 1" })
                Assert.Contains(text, screen);
            // Buying the 160-gem hammer leaves 240 gems and raises hammers from 1 to 2.
            p.Do("click Buy Hammer");
            Assert.Equal(240, p.Saved.gems);
            Assert.Equal(2, p.Saved.hammer);
            Assert.Contains("Added to your inventory", p.Screen);
            // The 320-gem bundle costs more than the 240 left, so it is refused and the balance
            // stays the same.
            p.Do("click Buy Power bundle");
            Assert.Contains("Not enough diamonds", p.Screen);
            Assert.Equal(240, p.Saved.gems);
            p.NoErrors();
        }

        [Fact]
        public void CheckIn_ClaimsOnceADay_AndWrapsAfterDaySeven()
        {
            // A claim dated yesterday makes today's claim available. Day 7 is the last day of the
            // cycle.
            string yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            using var p = new Play(s => { s.checkinDay = 7; s.checkinDate = yesterday; }).ToLobby();
            p.Do("click Check-in");
            Assert.Contains("TODAY  ·  DAY 7", p.Screen);
            // Day 7 pays 120 gems (150 to 270) and one hammer, then wraps the cycle back to day 1.
            p.Do("click Claim");
            var save = p.Saved;
            Assert.Equal((1, 270, 2), (save.checkinDay, save.gems, save.hammer));
            Assert.Contains("button: Claim   (not interactable)", p.Screen);
            Assert.Contains("DAY 7  ·  CLAIMED", p.Screen);
            // A second claim on the same date pays nothing.
            p.Do("click Claim");
            Assert.Equal(270, p.Saved.gems);
            p.NoErrors();
        }

        [Fact]
        public void DailyChest_FreeFirst_ThenAnAdOpensItAndStartsTheWait()
        {
            // An empty save callback keeps the new-guest save, whose first chest is free.
            using var p = new Play(s => { }).ToLobby();
            p.Do("click Daily chest");
            Assert.Contains("OPEN FREE", p.Screen);
            // Opening plays the open cue and disables the button while the chest opens. The prize
            // appears 0.6 s later.
            p.Do("click Open chest", "wait 0.5");
            Assert.Equal(SoundCue.ChestOpen, p.Game.GetComponent<GameAudio>().LastCue);
            Assert.Contains("button: Open chest   (not interactable)", p.Screen);
            p.Do("wait 0.6");
            Assert.Contains("VAULT UNLOCKED", p.Screen);
            Assert.Equal(SoundCue.Reward, p.Game.GetComponent<GameAudio>().LastCue);
            // The prize is random, so the check accepts either more gems or a spotlight added to
            // the starting one.
            Assert.True(p.Saved.gems > 150 || p.Saved.spotlight == 2);
            p.Do("click Collect");
            // The daily free chest is used, so the next open needs an ad, and an unfinished ad is
            // refused.
            Assert.Contains("WATCH AD TO OPEN", p.Screen);
            p.Do("click Open chest", "native ad 0");
            Assert.Contains("Ad unavailable or unfinished. Please try again.", p.Screen);
            p.Do("click Open chest", "native ad 1", "wait 1");
            Assert.Contains("VAULT UNLOCKED", p.Screen);
            // A finished ad opens the chest and records when it was opened, which starts the wait.
            Assert.True(p.Saved.lastRewardedChestUnixMs > 0);
            p.Do("click Collect");
            Assert.Contains("READY IN  0", p.Screen);
            p.Do("click Close", "wait 0.1");
            // Back in the lobby, the chest countdown shows 04:xx or 05:xx.
            Assert.Matches("text: 0[45]:[0-9][0-9]", p.Screen);
            p.NoErrors();
        }

        [Fact]
        public void DiamondsSheet_ShowsTheBalance_AndVisitShopOpensTheShop()
        {
            // The Diamonds sheet shows the balance, and its button switches to the shop sheet.
            using var p = new Play(s => s.gems = 321).ToLobby();
            p.Do("click Diamonds");
            Assert.Contains("DIAMONDS", p.Screen);
            Assert.Contains("text: 321", p.Screen);
            p.Do("click Open shop");
            Assert.Equal("SHOP", p.Game.CurrentModal);
            p.NoErrors();
        }

        [Fact]
        public void Profile_ReachedBySendMessage_ShowsTheStats()
        {
            using var p = new Play(s => { s.stars[0] = 3; s.stars[1] = 1; s.earned = 99; s.checkinTotal = 4; s.name = "Ruby Ace"; }).ToLobby();
            // The profile sheet is opened by a sent message, not by a button.
            p.Do("send ShowProfile");
            var screen = p.Screen;
            Assert.Contains("PLAYER PROFILE", screen);
            Assert.Contains("Ruby Ace", screen);
            // Two levels have stars, so two are cleared, and 3 + 1 gives four stars. Earned gems
            // and check-ins are the save's own values.
            Assert.Contains("LEVELS CLEARED     2 / STARS COLLECTED     4 / DIAMONDS EARNED     99 / CHECK-INS     4", screen);
            p.Do("click Done");
            Assert.Null(p.Game.CurrentModal);
            p.NoErrors();
        }

        [Fact]
        public void Settings_TogglesAreSaved_ResetAsksThenErasesAndMakesANewGuest()
        {
            using var p = new Play(s => s.gems = 999).ToLobby();
            // The result (music off, haptics on, effects off) after one flip each means new saves
            // start with music on, haptics off and effects on.
            p.Do("click Settings", "click Toggle Music", "click Toggle Haptics", "click Toggle Sound effects");
            var save = p.Saved;
            Assert.Equal((false, true, false), (save.music, save.haptics, save.sfx));
            p.Do("click Reset progress");
            Assert.Contains("RESET PROGRESS?", p.Screen);
            // Cancelling the reset returns to Settings and keeps the 999 gems.
            p.Do("click Cancel reset");
            Assert.Equal("SETTINGS", p.Game.CurrentModal);
            Assert.Equal(999, p.Saved.gems);
            // Confirming wipes progress and returns to Start with a new guest, 150 gems and no
            // backup file left.
            p.Do("click Reset progress", "click Confirm reset", "wait 0.1");
            Assert.Equal("Start", p.Game.CurrentScreen);
            save = p.Saved;
            Assert.Equal((150, true, false), (save.gems, save.hasGuestIdentity, File.Exists(p.SavePath + ".bak")));
            p.NoErrors();
        }

        [Fact]
        public void HowToPlay_PracticeBoardTakesTaps()
        {
            using var p = new Play(s => { }).ToLobby();
            // The practice board's arrow at (1,2) is blocked at first. Clearing (4,1) and (3,2)
            // frees it.
            p.Do("click Help", "cell 1 2");
            Assert.Contains("Blocked. Clear the arrow in front first.", p.Screen);
            p.Do("cell 4 1", "cell 3 2");
            Assert.Contains("Clear the next arrow.", p.Screen);
            p.Do("cell 1 2");
            Assert.Contains("Board cleared!", p.Screen);
            // Reset demo puts all three practice arrows back.
            p.Do("click Reset demo");
            Assert.Equal(3, Host.Board().session.Remaining);
            p.Do("click Got it");
            Assert.Null(p.Game.CurrentModal);
            p.NoErrors();
        }

        [Fact]
        public void Endless_AfterTheLastLevel_SameBoardEveryTime()
        {
            // All 30 levels have a star, so the next level is 31, past the configured ones, and it
            // is an endless level.
            using var p = InGame(s => { for (int i = 0; i < 30; i++) s.stars[i] = 1; });
            Assert.Equal(31, p.Game.Run.Level.number);
            Assert.Contains("Endless Vault", p.Screen);
            // The rendered grid is kept as a string so the board from the second start can be
            // compared to it.
            string board = Host.Grid(Host.Board());
            p.Do("click Back", "click Leave", "wait 0.1");
            Assert.Contains("ENDLESS VAULT", p.Screen);
            p.Do("click Play", "wait 0.8");
            Assert.Equal(board, Host.Grid(Host.Board()));
            p.NoErrors();
        }

        [Fact]
        public void Saving_OnEveryChangePauseAndQuit_AndAFailedWriteOnlyToasts()
        {
            using (var p = new Play(s => { }).ToLobby())
            {
                // The gem change is made in memory only. The pause and the quit are what write it
                // to disk.
                p.Game.Save.gems = 500;
                p.Do("pause");
                Assert.Equal(500, p.Saved.gems);
                p.Game.Save.gems = 600;
                p.Do("quit");
                Assert.Equal(600, p.Saved.gems);
                // After several writes, a backup file exists next to the save.
                Assert.True(File.Exists(p.SavePath + ".bak"));
            }
            // A temporary file is used as the data folder, so every save write fails.
            string blocked = Path.GetTempFileName();
            try
            {
                Play.Clean();
                // PERSISTENT_DATA_PATH points the game's storage at that file.
                Environment.SetEnvironmentVariable("PERSISTENT_DATA_PATH", blocked);
                var host = new Host(Scene.Load());
                // The failed save shows as a toast on launch, yet the game reaches the lobby and
                // logs no error.
                Assert.Contains("Unable to save progress on this device", host.Screen());
                host.Execute("wait 1.5"); host.Execute("click Start playing"); host.Execute("wait 0.1");
                Assert.Equal("Lobby", host.Game.CurrentScreen);
                Assert.Empty(UnityEngine.Debug.Errors);
            }
            finally { Play.Clean(); File.Delete(blocked); }
        }

        [Fact]
        public void Sound_CuesForEvents_MusicFollowsSettingsDucksAndPauses()
        {
            // Haptics are on so the blocked tap below can be counted as exactly one vibration.
            using var p = InGame(s => { s.haptics = true; });
            var audio = p.Game.GetComponent<GameAudio>();
            p.Do("wait 1");
            Assert.True(audio.MusicSource.isPlaying);
            Tap(p, Blocked(p));
            Assert.Equal(SoundCue.Blocked, audio.LastCue);
            Assert.Equal(1, Handheld.VibrateCount);
            // Clicking the hammer button plays the generic Tap cue. The smash itself plays the
            // Hammer cue.
            p.Do("wait 0.2", "click Hammer");
            Assert.Equal(SoundCue.Tap, audio.LastCue);
            Tap(p, Blocked(p));
            Assert.Equal(SoundCue.Hammer, audio.LastCue);
            p.Do("wait 0.2", "click +1 Heart");
            Assert.Equal(SoundCue.Heart, audio.LastCue);
            p.Do("wait 0.2", "click Spotlight");
            Assert.Equal(SoundCue.Hint, audio.LastCue);
            // Waiting until 4.5 s remain starts the countdown cue.
            p.Do($"wait {p.Game.Run.TimeLeft - 4.5f}");
            Assert.Equal(SoundCue.Countdown, audio.LastCue);
            while (p.Game.CurrentModal != "Fail") p.Do("wait 0.05");
            Assert.Equal(SoundCue.Fail, audio.LastCue);
            p.Do("wait 0.2");
            // Under the fail cue, music drops below 0.42 × 0.8 × 0.5 = 0.168.
            Assert.True(audio.MusicSource.volume < .42f * .8f * .5f, "music is ducked under the fail cue");
            // Pausing stops the music and resuming starts it again.
            p.Do("pause");
            Assert.False(audio.MusicSource.isPlaying);
            p.Do("resume", "wait 0.1");
            Assert.True(audio.MusicSource.isPlaying);
            // Turning music off in Settings stops it. Turning it back on restarts it.
            p.Do("click Lobby", "wait 0.1", "click Settings", "click Toggle Music", "wait 1");
            Assert.False(audio.MusicSource.isPlaying);
            p.Do("click Toggle Music", "wait 0.1");
            Assert.True(audio.MusicSource.isPlaying);
            p.NoErrors();
        }

        [Fact]
        public void Escape_ClosesClosableSheetsOnly()
        {
            using var p = InGame();
            // The Result sheet stays open after Escape.
            ClearBoard(p);
            p.Do("key escape");
            Assert.Equal("Result", p.Game.CurrentModal);
            // A chest that is still opening ignores Escape. Once the opening has finished, Escape
            // closes it.
            p.Do("click Home", "wait 0.1", "click Daily chest", "click Open chest", "key escape");
            Assert.Equal("DAILY CHEST", p.Game.CurrentModal);
            p.Do("wait 1", "key escape");
            Assert.Null(p.Game.CurrentModal);
            // The Settings sheet closes on Escape.
            p.Do("click Settings", "key escape");
            Assert.Null(p.Game.CurrentModal);
            p.NoErrors();
        }

        [Fact]
        public void HostProfile_NameAndPhotoReplaceTheGuest_ANewNameDropsThePhoto()
        {
            // A guest name and avatar that the host profile will replace.
            using var p = new Play(s => { s.name = "Jade Sky"; s.avatar = 11; }).ToLobby();
            string photo = Path.Combine(p.Folder, "me.png"), junk = Path.Combine(p.Folder, "junk.png");
            File.WriteAllBytes(photo, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNkYPhfDwAChwGA60e6kgAAAABJRU5ErkJggg=="));
            File.WriteAllText(junk, "not an image");
            var lobby = p.Game.GetComponentInChildren<HomeLayoutView>();
            // A valid photo and then a file that is not an image are offered. The name and the
            // valid photo stay.
            p.Do("native name Zed", "native photo " + photo, "native photo " + junk);
            Assert.Equal("Zed", lobby.nickname.text);
            // The portrait now shows the host photo at 1 by 1 pixels, not the Avatars sheet.
            Assert.Equal((1, 1), (lobby.portrait.texture.width, lobby.portrait.texture.height));
            p.Do("send ShowProfile");
            Assert.Contains("text: Zed", p.Screen);
            // The profile sheet's avatar uses the same photo.
            Assert.Equal(1, p.Game.GetComponentsInTree<Image>().Last(i => i.name == "Avatar portrait").sprite.texture.width);
            // A blank host name restores the guest name and the Avatars portrait, dropping the
            // photo.
            p.Do("native name  ");
            Assert.Equal("Jade Sky", lobby.nickname.text);
            Assert.Equal("Avatars", lobby.portrait.texture.name);
            p.Do("native name Zed", "click Done", "wait 0.1", "click Play", "wait 0.8");
            ClearBoard(p);
            // The victory screen shows the host name given before the level.
            Assert.Equal("Zed", p.Game.GetComponentInChildren<VictoryView>().playerName.text);
            p.NoErrors();
        }

        [Fact]
        public void PlatformOpen_StopsTheMusic_SavesIt_AndTheOpenSettingsSheetShowsOff()
        {
            using var p = new Play(s => { }).ToLobby();
            var audio = p.Game.GetComponent<GameAudio>();
            p.Do("wait 0.5", "click Settings");
            Assert.True(audio.MusicSource.isPlaying);
            // The platform-open message stops the music, saves music as off, and updates the open
            // Settings toggle to "OFF".
            p.Do("native open");
            Assert.False(audio.MusicSource.isPlaying);
            Assert.False(p.Saved.music);
            var toggle = p.Game.GetComponentsInTree<Button>().Last(b => b.name == "Toggle Music");
            Assert.Equal("OFF", toggle.GetComponentInChildren<Text>().text);
            p.NoErrors();
        }
    }
}
