/*
 * Tests the game's rule classes directly, with no scene: GameSession taps, hearts, clock, revives
 * and stars; LevelBook validation, chapters and endless generation; Economy rewards, shop,
 * check-in and chest; PlayerSave normalization and guest setup; SaveStore files and recovery; and
 * ArrowMotionPath geometry and timing. The helpers build arrows and levels from plain numbers, and
 * the fixed board makes each tap's outcome known in advance. The SaveStore tests run in a
 * throwaway folder that InTempFolder deletes afterwards, whether it ended up a folder or a file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace DiamondArrow.Tests
{
    /// <summary>The rules the game's jobs rest on, tested on the game's own classes.</summary>
    public class RulesTests
    {
        // helpers

        /// <summary>An arrow from x,y pairs, tail first; the last two cells set the head's direction.</summary>
        static ArrowData A(params int[] xy) =>
            new ArrowData { cells = Enumerable.Range(0, xy.Length / 2).Select(i => new Cell(xy[2 * i], xy[2 * i + 1])).ToArray() };

        /// <summary>
        /// Builds a level from its header values and arrows without any validation.
        /// </summary>
        static LevelData L(int number, int size, int seconds, params ArrowData[] arrows) =>
            new LevelData { number = number, size = size, seconds = seconds, arrows = arrows };

        /// <summary>Arrow 0 points right into arrow 1; arrows 1 and 2 are free.</summary>
        static GameSession Board() => new GameSession(L(1, 5, 60, A(0, 0, 1, 0), A(3, 1, 3, 0), A(0, 4, 1, 4)));

        /// <summary>A cleared run of a one-arrow level.</summary>
        static GameSession ClearedRun(int number, float timeLeft, float elapsed, int mistakes)
        {
            // A single arrow from (0,0) to (1,0) points right along an empty row, so one tap
            // clears the run.
            var run = new GameSession(L(number, 5, 60, A(0, 0, 1, 0)));
            Assert.Equal(TapResult.Removed, run.Tap(0));
            Assert.Equal(RunStatus.Cleared, run.Status);
            // Clock and mistake values are overwritten after clearing, so Economy reads exactly
            // the numbers each test passes.
            run.TimeLeft = timeLeft; run.Elapsed = elapsed; run.Mistakes = mistakes;
            return run;
        }

        static List<string> Issues(params LevelData[] levels) => new LevelBook { levels = levels }.Validate();

        /// <summary>
        /// Compares points within 1e-4, to allow for float rounding in path sampling.
        /// </summary>
        static void Near(Vector2 expected, Vector2 actual) =>
            Assert.True((expected - actual).magnitude < 1e-4f, $"({expected.x}, {expected.y}) != ({actual.x}, {actual.y})");

        /// <summary>
        /// Each call gets a unique folder name. The cleanup removes a directory or a plain file at
        /// that path, since one test puts a file there.
        /// </summary>
        static void InTempFolder(Action<string> test)
        {
            Play.Clean();
            string folder = Path.Combine(Path.GetTempPath(), "diamond-rules-" + Guid.NewGuid().ToString("N"));
            try { test(folder); }
            finally
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                if (File.Exists(folder)) File.Delete(folder);
            }
        }

        // GameSession

        [Fact]
        public void Tap_RemovesFreeArrows_BlocksBlockedOnes_SmashesWithHammer_IgnoresInvalidTaps()
        {
            // Arrow 0's head at (1,0) points right, and the first occupied cell ahead is (3,0),
            // arrow 1's head, so its blocker is 1.
            var run = Board();
            Assert.Equal(1, run.Blocker(0));

            // A blocked tap costs a heart (3 to 2) and counts a mistake, while Remaining stays 3.
            Assert.Equal(TapResult.Blocked, run.Tap(0));
            Assert.True(run.Alive[0]);
            Assert.Equal((2, 1, 3), (run.Hearts, run.Mistakes, run.Remaining));

            run.HammerArmed = true;
            // Out-of-range indices are ignored on both sides.
            Assert.Equal(TapResult.Ignored, run.Tap(99));
            Assert.Equal(TapResult.Ignored, run.Tap(-1));
            Assert.True(run.HammerArmed); // ignored taps keep the hammer armed
            // The armed hammer removes the blocked arrow without a mistake and disarms.
            Assert.Equal(TapResult.Smashed, run.Tap(0));
            Assert.False(run.Alive[0]);
            Assert.False(run.HammerArmed);
            Assert.Equal((2, 1, 2), (run.Hearts, run.Mistakes, run.Remaining));
            Assert.Equal(TapResult.Ignored, run.Tap(0)); // already removed

            // Arrow 1 points down off the board from (3,0) and arrow 2 points right along an empty
            // row, so both are free and the board clears.
            Assert.Equal(TapResult.Removed, run.Tap(1));
            Assert.Equal(TapResult.Removed, run.Tap(2));
            Assert.Equal(RunStatus.Cleared, run.Status);
            Assert.Equal(0, run.Remaining);
        }

        [Fact]
        public void Hearts_RunOut_FailTheRun_AndOnlyOneReviveResumesWithOneHeart()
        {
            var run = Board();
            // Three blocked taps spend the three starting hearts.
            for (int i = 0; i < 3; i++) Assert.Equal(TapResult.Blocked, run.Tap(0));
            Assert.Equal(RunStatus.FailedHearts, run.Status);
            Assert.Equal((0, 3), (run.Hearts, run.Mistakes));
            Assert.Equal(TapResult.Ignored, run.Tap(1)); // not playing: a free arrow stays
            Assert.True(run.Alive[1]);

            // A revive after running out of hearts gives one heart and leaves the clock at 60.
            Assert.True(run.Revive());
            Assert.Equal(RunStatus.Playing, run.Status);
            Assert.Equal(1, run.Hearts);
            Assert.Equal(60, run.TimeLeft); // a heart failure does not change the clock

            // One more blocked tap empties that single heart, and the used revive cannot be
            // repeated.
            run.Tap(0);
            Assert.Equal(RunStatus.FailedHearts, run.Status);
            Assert.False(run.CanRevive);
            Assert.False(run.Revive());
            Assert.Equal(RunStatus.FailedHearts, run.Status);
        }

        [Fact]
        public void Tick_CountsDown_CapsElapsed_IgnoresNegative_TimesOut_AndReviveAddsThirtySeconds()
        {
            var run = Board();
            // 10 s moves 60 to 50 left and 10 elapsed.
            run.Tick(10);
            Assert.Equal((50f, 10f), (run.TimeLeft, run.Elapsed));
            // A negative step changes nothing.
            run.Tick(-5);
            Assert.Equal((50f, 10f), (run.TimeLeft, run.Elapsed));
            // A 100 s step stops at zero: elapsed grows by the 50 s that were left, to 60.
            run.Tick(100);
            Assert.Equal((0f, 60f), (run.TimeLeft, run.Elapsed)); // only the 50 s left count
            Assert.Equal(RunStatus.FailedTime, run.Status);
            run.Tick(5);
            Assert.Equal(60f, run.Elapsed); // a finished run stops counting

            // A time revive gives 30 s and raises hearts from 3 to 4.
            Assert.True(run.Revive());
            Assert.Equal(RunStatus.Playing, run.Status);
            Assert.Equal((30f, 4), (run.TimeLeft, run.Hearts));
            // Exactly 30 s ends it again, and the one revive is already spent.
            run.Tick(30);
            Assert.Equal(RunStatus.FailedTime, run.Status);
            Assert.False(run.Revive());
        }

        [Fact]
        public void Stars_FollowMistakes_AndRefillHeart_CapsAtFive()
        {
            var run = Board();
            // Stars are 3 minus mistakes for 0 to 2 mistakes.
            foreach (var (mistakes, stars) in new[] { (0, 3), (1, 2), (2, 1) })
            {
                run.Mistakes = mistakes;
                Assert.Equal(stars, run.Stars);
            }
            // Hearts start at 3, so two refills reach the cap of 5 and a third is refused.
            Assert.True(run.RefillHeart());
            Assert.True(run.RefillHeart());
            Assert.Equal(5, run.Hearts);
            Assert.False(run.RefillHeart());
            Assert.Equal(5, run.Hearts);
        }

        // LevelBook

        [Fact]
        public void Validate_ReportsEachBrokenRule()
        {
            // A book with no array and a book with an empty array give the same single message.
            Assert.Equal(new[] { "No configured levels" }, new LevelBook().Validate());
            Assert.Equal(new[] { "No configured levels" }, Issues());
            Assert.Empty(Issues(L(1, 5, 60, A(0, 0, 1, 0))));
            // The first level must be numbered 1, so number 2 fails the header check.
            Assert.Equal(new[] { "Invalid level header 1" }, Issues(L(2, 5, 60, A(0, 0, 1, 0))));
            // The second arrow starts on (1,0), which arrow one already holds. The message still
            // ends in 1, the level, not the second arrow.
            Assert.Equal(new[] { "Overlapping/outside cell 1" }, Issues(L(1, 5, 60, A(0, 0, 1, 0), A(1, 0, 1, 1))));
            // x = 5 lies outside a board of size 5, whose cells run from 0 to 4.
            Assert.Equal(new[] { "Overlapping/outside cell 1" }, Issues(L(1, 5, 60, A(4, 0, 5, 0))));
            // From (0,0) to (2,0) is a jump of two cells, not a step to a neighbour.
            Assert.Equal(new[] { "Disconnected arrow 1" }, Issues(L(1, 5, 60, A(0, 0, 2, 0))));
            // Two arrows pointing at each other: neither can ever leave.
            Assert.Equal(new[] { "Unsolvable level 1" }, Issues(L(1, 5, 60, A(0, 0, 1, 0), A(3, 0, 2, 0))));
        }

        // Kept apart so the findings above still run if the solvability pass ever reaches a broken
        // arrow: GameSession.Blocker reads cells[Length - 2] and steps from the neck to the head.
        [Fact]
        public void Validate_ReportsShortArrowAndRepeatedHead_WithoutSolving()
        {
            // A one-cell arrow is reported as short, and no solvability message follows.
            Assert.Equal(new[] { "Short arrow 1" }, Issues(L(1, 5, 60, A(0, 0, 1, 0), A(3, 3))));
            // Repeating the head cell is both an overlap and a step of zero length.
            Assert.Equal(new[] { "Overlapping/outside cell 1", "Disconnected arrow 1" }, Issues(L(1, 5, 60, A(0, 0, 1, 0, 1, 0))));
        }

        [Fact]
        public void RealLevelData_ParsesAfterByteOrderMark_AndValidates()
        {
            // levels.json is read from the test binaries' folder.
            string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "levels.json"));
            // A byte order mark is prepended, so Parse must skip it before reading the JSON.
            var book = LevelBook.Parse("\uFEFF" + json);
            Assert.NotEmpty(book.levels);
            Assert.Empty(book.Validate());
        }

        [Fact]
        public void Chapter_FiveLevelsEach_ClampsToLast_ThenEndlessVault()
        {
            // Forty empty slots are enough because Chapter reads only the level count. Each
            // chapter covers five levels, so level 12 is in the third chapter.
            var book = new LevelBook { levels = new LevelData[40] };
            Assert.Equal("Neon Alley", book.Chapter(1));
            Assert.Equal("Cherry Circuit", book.Chapter(12));
            // Numbers past the named chapters keep the last name up to the level count. Level 41
            // is beyond the 40 levels and gets the endless name.
            Assert.Equal("Diamond Crown", book.Chapter(31));
            Assert.Equal("Diamond Crown", book.Chapter(40));
            Assert.Equal("Endless Vault", book.Chapter(41));
        }

        [Fact]
        public void EndlessLevels_AreRepeatable_Solvable_AndSizedFromTheLastLevel()
        {
            // The book is built twice so the second generation cannot reuse anything from the
            // first.
            LevelBook Book() => new LevelBook { levels = new[] {
                L(1, 6, 40, A(0, 0, 1, 0)),
                L(2, 9, 60, A(0, 0, 1, 0), A(0, 2, 1, 2), A(0, 4, 1, 4), A(0, 6, 1, 6)) } };
            var first = Book();
            foreach (int number in new[] { 3, 17, 250 })
            {
                var level = first.GetLevel(number);
                // Endless levels keep their own number and take their size, 9, from the last
                // configured level.
                Assert.Equal((number, 9), (level.number, level.size));
                // The last level has 60 s for 4 arrows, 15 s per arrow, with a floor of 30. For
                // example, 10 arrows give 150 s and 1 arrow gives 30 s.
                Assert.Equal(Math.Max(30, Mathf.RoundToInt(60f * level.arrows.Length / 4)), level.seconds);

                // The same number from a fresh book yields the same cells in the same order.
                var again = Book().GetLevel(number);
                Assert.Equal(
                    level.arrows.Select(a => string.Join(" ", a.cells.Select(c => c.x + "," + c.y))),
                    again.arrows.Select(a => string.Join(" ", a.cells.Select(c => c.x + "," + c.y))));

                // Greedily tapping the first free arrow must clear the board, with a free arrow
                // found at every step.
                var run = new GameSession(level);
                while (run.Status == RunStatus.Playing)
                {
                    var free = run.FreeArrows();
                    Assert.NotEmpty(free);
                    Assert.Equal(TapResult.Removed, run.Tap(free[0]));
                }
                Assert.Equal(RunStatus.Cleared, run.Status);
            }
        }

        // Economy

        [Fact]
        public void Clear_PaysOncePerRun_FirstBonusOnce_CapsTimeBonus_KeepsBestStarsAndTime()
        {
            // Level 12, 50 s left, 12.34 s taken and no mistakes pay 19 + 5 + 6 = 30. The starting
            // 150 gems become 180, and the best time is stored rounded to 12.3.
            var save = new PlayerSave();
            var run = ClearedRun(12, timeLeft: 50, elapsed: 12.34f, mistakes: 0);
            var r = Economy.Clear(run, save);
            Assert.Equal((3, 19, 5, 6, 30, true), (r.stars, r.basic, r.first, r.time, r.Total, r.newBest));
            Assert.Equal((3, 12.3f, 180, 30), (save.stars[11], save.best[11], save.gems, save.earned));
            Assert.Equal(0, Economy.Clear(run, save).Total); // paid once per run
            Assert.Equal(180, save.gems);

            // With 500 s left the time bonus stops at 15. The first bonus is gone, and 13 + 15 =
            // 28 makes 208 gems. The earlier 3 stars and 12.3 s best are kept.
            r = Economy.Clear(ClearedRun(12, timeLeft: 500, elapsed: 20, mistakes: 2), save);
            Assert.Equal((1, 13, 0, 15, false), (r.stars, r.basic, r.first, r.time, r.newBest));
            Assert.Equal((3, 12.3f, 208, 58), (save.stars[11], save.best[11], save.gems, save.earned));

            // 0.02 s rounds to 0.0, which is stored as 0.1 instead.
            r = Economy.Clear(ClearedRun(12, timeLeft: 0, elapsed: 0.02f, mistakes: 1), save);
            Assert.True(r.newBest);
            Assert.Equal(0.1f, save.best[11]); // a time never rounds to 0, which means "no record"

            // An uncleared run pays nothing.
            Assert.Equal(0, Economy.Clear(Board(), save).Total); // not cleared: nothing paid

            // Level 45 lies beyond the default 30 entries, so both arrays grow to 45 before level
            // 45's stars are stored.
            Economy.Clear(ClearedRun(45, 10, 10, 0), save); // endless numbers grow the arrays
            Assert.Equal((45, 45, 3), (save.stars.Length, save.best.Length, save.stars[44]));
        }

        [Fact]
        public void Buy_ChargesPriceAndGivesItems_RefusesPoorPlayersAndBadIds()
        {
            // Each row lists product id, price and how many spotlights, hearts and hammers it
            // adds. A new save starts with one of each item.
            foreach (var (product, price, spotlight, heart, hammer) in new[] {
                (0, 90, 1, 0, 0), (1, 120, 0, 1, 0), (2, 160, 0, 0, 1), (3, 320, 1, 1, 1) })
            {
                var s = new PlayerSave { gems = 1000 };
                Assert.True(Economy.Buy(s, product));
                Assert.Equal((1000 - price, 1 + spotlight, 1 + heart, 1 + hammer), (s.gems, s.spotlight, s.heart, s.hammer));

                // One gem short is refused, and the JSON comparison shows the save is left
                // unchanged.
                var poor = new PlayerSave { gems = price - 1 };
                string before = JsonUtility.ToJson(poor);
                Assert.False(Economy.Buy(poor, product));
                Assert.Equal(before, JsonUtility.ToJson(poor));
            }
            var rich = new PlayerSave { gems = 1000 };
            // Ids outside 0 to 3 are refused without charging.
            Assert.False(Economy.Buy(rich, -1));
            Assert.False(Economy.Buy(rich, 4));
            Assert.Equal(1000, rich.gems);
        }

        [Fact]
        public void CheckIn_PaysSevenDayCycle_OncePerDate_ThenWraps()
        {
            var s = new PlayerSave { gems = 0 };
            // Gems paid on days 1 to 7. Day 4 also gives a spotlight and day 7 a hammer, and the
            // week sums to 430.
            int[] gems = { 30, 40, 60, 0, 80, 100, 120 };
            for (int day = 1; day <= 7; day++)
            {
                int before = s.gems, spotlight = s.spotlight, hammer = s.hammer;
                Assert.True(Economy.CheckIn(s, "2024-05-0" + day));
                // A second claim with the same date is refused.
                Assert.False(Economy.CheckIn(s, "2024-05-0" + day));
                Assert.Equal(gems[day - 1], s.gems - before);
                Assert.Equal(day == 4 ? 1 : 0, s.spotlight - spotlight);
                Assert.Equal(day == 7 ? 1 : 0, s.hammer - hammer);
            }
            // After day 7 the cycle wraps to day 1, while the claim total keeps counting to 7.
            Assert.Equal((1, 7, 430, 430), (s.checkinDay, s.checkinTotal, s.gems, s.earned));
            // The next date pays day 1's 30 gems again (430 to 460) and moves on to day 2.
            Assert.True(Economy.CheckIn(s, "2024-05-08"));
            Assert.Equal((2, 8, 460), (s.checkinDay, s.checkinTotal, s.gems));
        }

        [Fact]
        public void Chest_FreeOncePerDay_AdChestHasFiveMinuteCooldown()
        {
            // A fixed UTC time keeps the daily and cooldown checks independent of the machine
            // clock.
            var now = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.Zero);
            var s = new PlayerSave { gems = 0 };
            Assert.True(Economy.IsFreeChest(s, now));
            // A roll of 0 gives the smallest prize, 20 gems.
            Assert.Equal("20 DIAMONDS", Economy.OpenChest(s, now, false, 0));
            // Thirteen hours later is still the same day in UTC, so the free chest is used up
            // until the next day.
            Assert.False(Economy.IsFreeChest(s, now.AddHours(13)));
            // A non-ad open that is not free returns null.
            Assert.Null(Economy.OpenChest(s, now.AddHours(1), false, 0));
            Assert.True(Economy.IsFreeChest(s, now.AddDays(1)));

            // No ad chest has been opened, so there is no wait.
            Assert.Equal(0, Economy.ChestWaitSeconds(s, now));
            // An ad chest is allowed on the same day the free chest was used, and 20 + 70 = 90
            // gems.
            Assert.Equal("70 DIAMONDS", Economy.OpenChest(s, now, true, 0.5)); // ads skip the daily limit
            Assert.Equal(90, s.gems);
            // The cooldown is 300 s, and partial seconds round up: 400 ms in still reads 300 and
            // 299.6 s in reads 1.
            Assert.Equal(300, Economy.ChestWaitSeconds(s, now));
            Assert.Equal(300, Economy.ChestWaitSeconds(s, now.AddMilliseconds(400)));
            Assert.Equal(1, Economy.ChestWaitSeconds(s, now.AddMilliseconds(299_600)));
            Assert.Equal(0, Economy.ChestWaitSeconds(s, now.AddSeconds(300)));
            // A clock set one minute back reads 300, not 360.
            Assert.Equal(300, Economy.ChestWaitSeconds(s, now.AddMinutes(-1))); // clock moved back
            // During the cooldown an ad open returns null and pays nothing.
            Assert.Null(Economy.OpenChest(s, now.AddSeconds(100), true, 0.5));
            Assert.Equal(90, s.gems);
            Assert.NotNull(Economy.OpenChest(s, now.AddSeconds(300), true, 0.5));
        }

        [Theory]
        [InlineData(0.0, "20 DIAMONDS", 20, 0)]
        [InlineData(0.26, "40 DIAMONDS", 40, 0)]
        [InlineData(0.5, "70 DIAMONDS", 70, 0)]
        [InlineData(0.9, "SPOTLIGHT + HAMMER", 0, 1)]
        [InlineData(0.99, "JACKPOT!  300 DIAMONDS", 300, 0)]
        [InlineData(1.0, "JACKPOT!  300 DIAMONDS", 300, 0)]
        public void Chest_RollPicksPrizeByThreshold(double roll, string label, int gems, int items)
        {
            var s = new PlayerSave { gems = 0 };
            // A fresh save on an arbitrary day makes the free chest available, so only the roll
            // decides the prize.
            Assert.Equal(label, Economy.OpenChest(s, DateTimeOffset.UnixEpoch.AddDays(20000), false, roll));
            // Earned gems match the gems paid. The item prize adds one spotlight and one hammer to
            // the starting single items.
            Assert.Equal((gems, gems, 1 + items, 1 + items), (s.gems, s.earned, s.spotlight, s.hammer));
        }

        // PlayerSave

        [Fact]
        public void NextLevel_IsFirstUnclearedLevel_OrOnePastAFullArray()
        {
            // Level 3 is the first with no stars.
            var s = new PlayerSave();
            s.stars[0] = 3; s.stars[1] = 2;
            Assert.Equal(3, s.NextLevel);
            // With all 30 levels starred, the next level is 31.
            s.stars = Enumerable.Repeat(1, 30).ToArray();
            Assert.Equal(31, s.NextLevel);
        }

        [Fact]
        public void Normalize_ClampsEveryFieldIntoRange()
        {
            // Negative counts, day 0, avatar -1, a blank name, out-of-range stars and non-finite
            // or negative times, with short arrays.
            var s = new PlayerSave
            {
                gems = -5, keys = -1, spotlight = -2, hammer = -3, heart = -4,
                checkinDay = 0, avatar = -1, name = "   ",
                stars = new[] { -1, 5, 2 }, best = new[] { float.NaN, float.PositiveInfinity, -3f, 12.5f }
            };
            s.Normalize();
            // Counts clamp to 0, the check-in day to 1 and the avatar to 0, and a blank name
            // becomes "Lucky Vega".
            Assert.Equal((0, 0, 0, 0, 0), (s.gems, s.keys, s.spotlight, s.hammer, s.heart));
            Assert.Equal((1, 0, "Lucky Vega"), (s.checkinDay, s.avatar, s.name));
            Assert.Equal((30, 30), (s.stars.Length, s.best.Length));
            // Stars clamp into 0 to 3 and both arrays are padded to 30. NaN, infinity and negative
            // times become 0.
            Assert.Equal(new[] { 0, 3, 2, 0 }, s.stars.Take(4));
            Assert.Equal(new[] { 0f, 0f, 0f, 12.5f }, s.best.Take(4));

            // Day 9 clamps to 7, avatar 99 to the last index, and a 25-character name is cut to
            // 18. The null stars array is rebuilt at best's length of 40.
            s = new PlayerSave { checkinDay = 9, avatar = 99, name = new string('x', 25), stars = null, best = new float[40] };
            s.Normalize();
            Assert.Equal((7, AvatarCatalog.Count - 1, 18), (s.checkinDay, s.avatar, s.name.Length));
            Assert.Equal((40, 40), (s.stars.Length, s.best.Length));

            // When both arrays are null, each defaults to 30 entries.
            s = new PlayerSave { stars = null, best = null };
            s.Normalize();
            Assert.Equal((30, 30), (s.stars.Length, s.best.Length));
        }

        [Fact]
        public void InitializeGuest_PicksANewAvatarOnlyOnce()
        {
            var s = new PlayerSave();
            // The first call returns true and picks an avatar from LegacyCount up to the last
            // index.
            Assert.True(s.InitializeGuest(new System.Random(7)));
            Assert.True(s.hasGuestIdentity);
            Assert.InRange(s.avatar, AvatarCatalog.LegacyCount, AvatarCatalog.Count - 1);
            var (name, avatar) = (s.name, s.avatar);
            // A second call returns false and leaves the name and avatar unchanged.
            Assert.False(s.InitializeGuest(new System.Random(8)));
            Assert.Equal((name, avatar), (s.name, s.avatar));
        }

        // SaveStore

        [Fact]
        public void SaveStore_RoundTrips_AndResetDeletesTheFiles() => InTempFolder(folder =>
        {
            // Saving twice lets the second write keep a backup of the first.
            var store = new SaveStore(folder);
            var save = new PlayerSave { name = "Ruby Ace", gems = 999, checkinDay = 4 };
            save.stars[3] = 2; save.best[3] = 41.5f;
            Assert.True(store.Save(save));
            Assert.True(store.Save(save));
            // Loading returns the same JSON that was saved, with no warning.
            Assert.Equal(JsonUtility.ToJson(save), JsonUtility.ToJson(store.Load()));
            Assert.Null(store.Warning);
            Assert.True(File.Exists(store.Path + ".bak"));

            // A leftover temporary file is deleted by Reset as well, leaving the folder empty.
            File.WriteAllText(store.Path + ".tmp", "leftover");
            store.Reset();
            Assert.Empty(Directory.GetFiles(folder));
        });

        [Fact]
        public void SaveStore_Load_FallsBackToBackup_ThenToAFreshSave() => InTempFolder(folder =>
        {
            var store = new SaveStore(folder);
            // The second save moves the 100-gem save into the backup.
            store.Save(new PlayerSave { gems = 100 });
            store.Save(new PlayerSave { gems = 200 });
            File.WriteAllText(store.Path, "{ broken");

            // A new store on the corrupted file loads the 100-gem backup and reports a recovery
            // warning.
            var recovering = new SaveStore(folder);
            Assert.Equal(100, recovering.Load().gems);
            Assert.Equal("Recovered your backup save.", recovering.Warning);

            // With the backup empty too, Load returns a default save and warns that the save could
            // not be read.
            File.WriteAllText(store.Path + ".bak", "");
            var lost = new SaveStore(folder);
            Assert.Equal(JsonUtility.ToJson(new PlayerSave()), JsonUtility.ToJson(lost.Load()));
            Assert.StartsWith("Save could not be read", lost.Warning);
        });

        [Fact]
        public void SaveStore_Save_ReportsAFailedWrite() => InTempFolder(folder =>
        {
            // A plain file sits where the save folder should be, so Save returns false and sets a
            // warning.
            File.WriteAllText(folder, "a file where the save folder should be");
            var store = new SaveStore(folder);
            Assert.False(store.Save(new PlayerSave()));
            Assert.StartsWith("Progress could not be saved", store.Warning);
        });

        // ArrowMotionPath

        [Fact]
        public void MotionPath_MeasuresSamplesAndExtrapolates_WindowKeepsBodyLength()
        {
            // The path runs 3 units right and then 4 up, so the distances are 0, 3 and 7.
            var path = new ArrowMotionPath(new[] { new Vector2(0, 0), new Vector2(3, 0), new Vector2(3, 4) });
            Assert.Equal(new[] { 0f, 3f, 7f }, path.Distances);
            Assert.Equal(7f, path.Length);
            Near(new Vector2(1.5f, 0), path.Sample(1.5f));
            // At distance 5 the sample is 2 units along the second segment.
            Near(new Vector2(3, 2), path.Sample(5));
            // Distances before the start extend the first segment backwards, and distances past
            // the end extend the last one.
            Near(new Vector2(-2, 0), path.Sample(-2));
            Near(new Vector2(3, 6), path.Sample(9));

            // Window fills the list from Sample(travel) to Sample(travel + 7), so the body always
            // spans the path's length of 7.
            var window = new List<Vector2>();
            foreach (float travel in new[] { -1f, 2f, 9f })
            {
                path.Window(travel, window);
                Near(path.Sample(travel), window[0]);
                Near(path.Sample(travel + 7), window[window.Count - 1]);
                float length = 0;
                for (int i = 1; i < window.Count; i++) length += Vector2.Distance(window[i - 1], window[i]);
                Assert.Equal(7f, length, 3);
            }
            path.Window(2, window);
            // At travel 2 the window runs from (2,0) through both corners to the extended end
            // (3,6), four points.
            Assert.Equal(4, window.Count); // (2,0) (3,0) (3,4) (3,6)
        }

        [Fact]
        public void MotionPath_TravelEasesOut_BumpHoldsThenReturnsToZero()
        {
            // Travel returns 30 of 100 at half the duration and all 100 from the full duration on.
            // A negative time gives 0.
            Assert.Equal(30f, ArrowMotionPath.Travel(0.5f, 1, 100), 3);
            Assert.Equal(100f, ArrowMotionPath.Travel(1, 1, 100), 3);
            Assert.Equal(100f, ArrowMotionPath.Travel(5, 1, 100), 3);
            Assert.Equal(0f, ArrowMotionPath.Travel(-1, 1, 100), 3);

            // Bump is 0 before time 0 and reaches the full 10 at 0.16. It is back to 0 by 0.38,
            // with values between 0 and 10 on either side of the peak.
            Assert.Equal(0f, ArrowMotionPath.Bump(-0.01f, 10));
            Assert.InRange(ArrowMotionPath.Bump(0.05f, 10), 0.1f, 9.9f);
            Assert.Equal(10f, ArrowMotionPath.Bump(0.16f, 10));
            Assert.InRange(ArrowMotionPath.Bump(0.27f, 10), 0.1f, 9.9f);
            Assert.Equal(0f, ArrowMotionPath.Bump(0.3799f, 10), 2);
            Assert.Equal(0f, ArrowMotionPath.Bump(0.38f, 10), 4);
        }
    }
}
