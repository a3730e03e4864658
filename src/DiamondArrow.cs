/*
 * Holds the rules of an arrow-clearing puzzle, the player's progress and economy, and their
 * storage on disk. LevelBook parses configured levels from JSON and checks them by simulating a
 * solve with GameSession. Past the last configured level, it hands out boards that EndlessLevels
 * builds from a seed tied to the level number. GameSession tracks one run: an arrow can be removed
 * once no living arrow lies on the ray beyond its head, and wrong taps, time and tools change its
 * status. Economy turns a cleared session into rewards on PlayerSave and runs the shop, check-in
 * and chests, while SaveStore writes that save through a temporary file and a backup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
namespace DiamondArrow
{
    public static class AvatarCatalog
    {
		/// <summary>
		/// Ids below LegacyCount or at Count and above get a numbered label, e.g. id 3 gives
		/// "Crystal 4"; ids 10 to 15 index PortraitNames, so id 12 gives "Nova Bot".
		/// </summary>
		public static string Name(int id) =>
			id < LegacyCount || id >= Count
				? "Crystal " + (id + 1)
				: PortraitNames[id - LegacyCount];
        /// <summary>
        /// Name relies on Count being LegacyCount + NewCount and on NewCount matching the length of
        /// PortraitNames.
        /// </summary>
        public const int LegacyCount = 10, NewCount = 6, Count = 16;
        public static readonly string[] PortraitNames = {
            "Neon Cat", "Crystal Fox", "Nova Bot", "Orbit", "Moon Owl", "Lucky Bunny" };
    }

    static class EndlessLevels
    {
        static readonly Vector2Int[] Directions = { Vector2Int.right, Vector2Int.up, Vector2Int.left, Vector2Int.down };

        public static LevelData Generate(int number, LevelData lastConfigured)
        {
            // The seed depends only on the level number, so the same number always yields the same
            // board for a given last configured level.
            var random = new System.Random(number * 16777619);
            int size = lastConfigured.size;
            ArrowData[] arrows = BuildBoard(size, random);
            // A sparse board, with fewer arrows than a quarter of the cell count (16 for size 8),
            // gets one more attempt from the same random stream, and the fuller of the two is
            // kept.
            if (arrows.Length < size * size / 4)
            {
                ArrowData[] retry = BuildBoard(size, random);
                if (retry.Length > arrows.Length) arrows = retry;
            }

            // The time limit scales with arrow count from the last configured level, e.g. 120
            // seconds for 40 arrows gives 90 for 30, and is raised to 30 if lower.
            int seconds = Mathf.RoundToInt(lastConfigured.seconds * (float)arrows.Length / lastConfigured.arrows.Length);
            return new LevelData
            {
                number = number,
                size = size,
                seconds = Math.Max(30, seconds),
                arrows = arrows
            };
        }

        static ArrowData[] BuildBoard(int size, System.Random random)
        {
            bool[,] occupied = new bool[size, size];
            var result = new List<ArrowData>();
            // Each candidate encodes a head cell and a direction as cellIndex * 4 +
            // directionIndex, so every pairing is tried exactly once, in random order.
            int[] candidates = new int[size * size * Directions.Length];
            for (int i = 0; i < candidates.Length; i++) candidates[i] = i;

            // Partial Fisher–Yates draw: the picked slot is overwritten with the last live
            // candidate and the range shrinks by one. For size 5, encoded 37 gives cell 9, head
            // (4,1), direction index 1 (up) and tail (4,0).
            for (int remaining = candidates.Length; remaining > 0; remaining--)
            {
                int selected = random.Next(remaining);
                int encoded = candidates[selected];
                candidates[selected] = candidates[remaining - 1];

                int headIndex = encoded / Directions.Length;
                Vector2Int head = new Vector2Int(headIndex % size, headIndex / size);
                Vector2Int direction = Directions[encoded % Directions.Length];
                Vector2Int tail = head - direction;
                // An arrow is placed only if its head and first tail cell are free and nothing
                // already placed lies on the ray from the head to the edge. Later arrows are never
                // checked against earlier exits, so removing arrows in reverse placement order
                // always works, which makes each generated board solvable.
                if (occupied[head.x, head.y] || !Inside(tail, size) || occupied[tail.x, tail.y]
                    || !ClearExit(head, direction, size, occupied))
                    continue;

                var cells = new List<Cell> { new Cell(head.x, head.y), new Cell(tail.x, tail.y) };
                occupied[head.x, head.y] = occupied[tail.x, tail.y] = true;
                // Target length is 2 to 5 cells, since Next's upper bound is exclusive; growth
                // stops early when the tail has no usable neighbour.
                int length = random.Next(2, 6);
                while (cells.Count < length)
                {
                    int turn = random.Next(4);
                    bool grown = false;
                    for (int step = 0; step < 4; step++)
                    {
                        Vector2Int next = tail + Directions[(turn + step) % 4];
                        // backDot > 0 means the cell lies ahead of the head along its direction;
                        // rejecting it keeps the arrow's own body out of the half-plane that holds
                        // its exit ray.
                        float backDot = (next.x - head.x) * direction.x + (next.y - head.y) * direction.y;
                        if (!Inside(next, size) || occupied[next.x, next.y] || backDot > 0f) continue;
                        occupied[next.x, next.y] = true;
                        cells.Add(new Cell(next.x, next.y));
                        tail = next;
                        grown = true;
                        break;
                    }
                    if (!grown) break;
                }
                // Cells were collected head first; reversing puts the head last and the first tail
                // cell second to last, the order GameSession.Blocker reads the direction from.
                cells.Reverse();
                result.Add(new ArrowData { cells = cells.ToArray() });
            }
            return result.ToArray();
        }

        static bool Inside(Vector2Int p, int size) => p.x >= 0 && p.x < size && p.y >= 0 && p.y < size;
        static bool ClearExit(Vector2Int head, Vector2Int direction, int size, bool[,] occupied)
        {
            for (Vector2Int p = head + direction; Inside(p, size); p += direction)
                if (occupied[p.x, p.y]) return false;
            return true;
        }
    }

    [Serializable] public struct Cell { public int x, y; public Cell(int x, int y) { this.x = x; this.y = y; } }
    [Serializable] public sealed class ArrowData { public Cell[] cells; }
    [Serializable] public sealed class LevelData { public int number, size, seconds; public ArrowData[] arrows; }
    [Serializable] public sealed class LevelBook
    {
        public LevelData[] levels;
        /// <summary>
        /// Holds only the most recent endless level; it is not serialized, so it starts empty after
        /// parsing.
        /// </summary>
        [NonSerialized] LevelData generated;
        public static readonly string[] Chapters = {
            "Neon Alley", "Chrome Vault", "Cherry Circuit", "Jackpot Row", "Midnight Hall", "Diamond Crown" };
        /// <summary>
        /// Five levels per chapter, clamped to the last chapter, e.g. level 12 gives 11 / 5 = 2,
        /// Cherry Circuit; numbers past the configured levels all report Endless Vault.
        /// </summary>
        public string Chapter(int number) => number <= levels.Length
            ? Chapters[Mathf.Clamp((number - 1) / 5, 0, Chapters.Length - 1)] : "Endless Vault";
        public LevelData GetLevel(int number)
        {
            if (number < 1) throw new ArgumentOutOfRangeException(nameof(number));
            // Numbers above the configured count are generated from the last configured level;
            // asking again for the same number returns the cached instance, while a different
            // number replaces it.
            if (number <= levels.Length) return levels[number - 1];
            if (generated == null || generated.number != number)
                generated = EndlessLevels.Generate(number, levels[levels.Length - 1]);
            return generated;
        }

        /// <summary>
        /// A leading byte order mark is stripped before JsonUtility parses the text.
        /// </summary>
        public static LevelBook Parse(string json) => JsonUtility.FromJson<LevelBook>(json.TrimStart('\uFEFF'));

        public List<string> Validate()
        {
            var issues = new List<string>();
            if (levels == null || levels.Length == 0) { issues.Add("No configured levels"); return issues; }
            for (int i = 0; i < levels.Length; i++)
            {
                var level = levels[i];
                int found = issues.Count;
                var cells = new HashSet<int>();
                // Header rules: numbers must run 1, 2, 3 in order, size must be 5 to 11, the time
                // must be positive and there must be at least one arrow.
                if (level.number != i + 1 || level.size < 5 || level.size > 11
                    || level.seconds <= 0 || level.arrows.Length == 0)
                    issues.Add("Invalid level header " + (i + 1));
                foreach (var arrow in level.arrows)
                {
                    if (arrow.cells.Length < 2) { issues.Add("Short arrow " + level.number); continue; }
                    for (int c = 0; c < arrow.cells.Length; c++)
                    {
                        Cell cell = arrow.cells[c];
                        // Cells are keyed as y * size + x, so a cell repeated anywhere in the
                        // level counts as an overlap; consecutive cells of an arrow must be
                        // exactly one step apart.
                        if (cell.x < 0 || cell.y < 0 || cell.x >= level.size || cell.y >= level.size
                            || !cells.Add(cell.y * level.size + cell.x)) issues.Add("Overlapping/outside cell " + level.number);
                        if (c > 0 && Math.Abs(cell.x - arrow.cells[c - 1].x) + Math.Abs(cell.y - arrow.cells[c - 1].y) != 1)
                            issues.Add("Disconnected arrow " + level.number);
                    }
                }
                // The solve below needs well-formed arrows, so a level with findings is not solved.
                if (issues.Count > found) continue;
                var run = new GameSession(level);
                // Tapping the first free arrow each time is enough: removing an arrow can only
                // clear rays, never block one, so a moment with no free arrow proves the level
                // unsolvable. No time passes because Tick is never called.
                while (run.Status == RunStatus.Playing)
                {
                    var free = run.FreeArrows();
                    if (free.Count == 0) { issues.Add("Unsolvable level " + level.number); break; }
                    run.Tap(free[0]);
                }
            }
            return issues;
        }
    }

    public sealed class GameSession
    {
        public readonly LevelData Level;
        /// <summary>
        /// One flag per arrow of the level; Remaining counts the true ones, and Status becomes
        /// Cleared when it reaches 0.
        /// </summary>
        public readonly bool[] Alive;
        public int Hearts = 3, Mistakes, Remaining;
        public float TimeLeft, Elapsed;
        public bool HammerArmed, RewardClaimed;
        public RunStatus Status = RunStatus.Playing;
        public GameSession(LevelData level) { Level = level; Alive = Enumerable.Repeat(true, level.arrows.Length).ToArray(); Remaining = Alive.Length; TimeLeft = level.seconds; }
        /// <summary>
        /// Direction comes from the last two cells, the head and the cell behind it. The walk steps
        /// from the head to the board edge and returns the index of the first living arrow on that
        /// ray, or -1 if the exit is clear.
        /// </summary>
        public int Blocker(int index)
        {
            var arrow = Level.arrows[index].cells;
            Cell head = arrow[arrow.Length - 1], neck = arrow[arrow.Length - 2];
            int dx = head.x - neck.x, dy = head.y - neck.y;
            int x = head.x + dx, y = head.y + dy;
            while (x >= 0 && y >= 0 && x < Level.size && y < Level.size)
            {
                for (int other = 0; other < Alive.Length; other++)
                    if (other != index && Alive[other])
                        foreach (var c in Level.arrows[other].cells) if (c.x == x && c.y == y) return other;
                x += dx; y += dy;
            }
            return -1;
        }
        public List<int> FreeArrows()
        {
            var free = new List<int>();
            for (int i = 0; i < Alive.Length; i++) if (Alive[i] && Blocker(i) < 0) free.Add(i);
            return free;
        }
        public TapResult Tap(int index)
        {
            // Taps after the run ends, out-of-range indices and already removed arrows change
            // nothing.
            if (Status != RunStatus.Playing || index < 0 || index >= Alive.Length || !Alive[index])
                return TapResult.Ignored;
            // An armed hammer removes the arrow even when blocked, and it is spent on any removal,
            // including that of a free arrow, which then reports Smashed. A blocked tap without it
            // costs one heart and adds one mistake, and reaching 0 hearts ends the run as
            // FailedHearts.
            bool smash = HammerArmed;
            if (!smash && Blocker(index) >= 0)
            {
                Mistakes++; Hearts--;
                if (Hearts <= 0) Status = RunStatus.FailedHearts;
                return TapResult.Blocked;
            }
            HammerArmed = false; Alive[index] = false; Remaining--;
            if (Remaining == 0) Status = RunStatus.Cleared;
            return smash ? TapResult.Smashed : TapResult.Removed;
        }
        public void Tick(float seconds)
        {
            if (Status != RunStatus.Playing) return;
            seconds = Mathf.Max(0, seconds);
            // Elapsed grows by no more than the time that was left, e.g. with 2 seconds left a
            // 5-second tick adds 2 to Elapsed, sets TimeLeft to 0 and fails the run.
            Elapsed += Mathf.Min(seconds, TimeLeft);
            TimeLeft = Mathf.Max(0, TimeLeft - seconds);
            if (TimeLeft <= 0) Status = RunStatus.FailedTime;
        }
        /// <summary>
        /// Hearts are capped at 5 and added only while playing.
        /// </summary>
        public bool RefillHeart() { if (Status != RunStatus.Playing || Hearts >= 5) return false; Hearts++; return true; }
        public bool ReviveUsed { get; private set; }
        public bool CanRevive => !ReviveUsed && (Status == RunStatus.FailedTime || Status == RunStatus.FailedHearts);
        /// <summary>
        /// Allowed once per session after either failure; a time failure also restores 30 seconds,
        /// and both kinds add one heart, so a hearts failure resumes at 1.
        /// </summary>
        public bool Revive()
        {
            if (!CanRevive) return false;
            if (Status == RunStatus.FailedTime) TimeLeft = 30;
            Hearts++; ReviveUsed = true; Status = RunStatus.Playing;
            return true;
        }
        /// <summary>
        /// 0 mistakes give 3 stars, 1 gives 2, and any more give 1.
        /// </summary>
        public int Stars { get { return Mistakes == 0 ? 3 : (Mistakes == 1 ? 2 : 1); } }
    }

    [Serializable] public sealed class PlayerSave
    {
        public int version = 1;
        public string name = "Lucky Vega";
        public int avatar;
        public int gems = 150, keys, spotlight = 1, hammer = 1, heart = 1, earned;
        /// <summary>
        /// Per-level arrays indexed by level number minus one; zero stars means not cleared and a
        /// zero best time means no record.
        /// </summary>
        public int[] stars = new int[30];
        public float[] best = new float[30];
        public int checkinDay = 1, checkinTotal;
        public string checkinDate = "", chestDate = "";
        public bool sfx = true, music = true, seen, tutorial;
        public bool haptics;
        public long lastRewardedChestUnixMs;
        public bool hasGuestIdentity;

        public bool InitializeGuest(System.Random random)
        {
            if (hasGuestIdentity) return false;
            string[] names = {
                "Lucky Vega", "Nova Spark", "Ruby Ace", "Neon Iris", "Crystal Kai",
                "Aqua Juno", "Violet Ray", "Diamond Nyx", "Jade Sky", "Amber Star"
            };
            name = names[random.Next(names.Length)];
            // Guest avatars come only from the newer portraits, ids 10 to 15.
            avatar = AvatarCatalog.LegacyCount + random.Next(AvatarCatalog.NewCount);
            hasGuestIdentity = true;
            return true;
        }
        public int TotalStars => stars.Sum();
        public int Cleared => stars.Count(x => x > 0);
        /// <summary>
        /// The first level with no stars is the next to play; when every slot has stars it is one
        /// past the array, e.g. 30 cleared slots give 31.
        /// </summary>
        public int NextLevel { get { int first = Array.IndexOf(stars, 0); return first >= 0 ? first + 1 : stars.Length + 1; } }
        public bool Unlocked(int number) => number > 0 && number <= NextLevel;
        /// <summary>
        /// Only grows the arrays and keeps existing entries; a null array becomes a new zeroed one.
        /// </summary>
        internal void EnsureLevelCapacity(int count)
        {
            if (stars == null || stars.Length < count) Array.Resize(ref stars, count);
            if (best == null || best.Length < count) Array.Resize(ref best, count);
        }

		public void Normalize()
		{
			// Both arrays are brought to the same length, at least 30 and at least the longer of
			// the two, before the clamps below index them.
			int levelSlots = Math.Max(30, Math.Max(stars?.Length ?? 0, best?.Length ?? 0));
			EnsureLevelCapacity(levelSlots);
            for (int i = 0; i < levelSlots; i++)
            {
                stars[i] = Mathf.Clamp(stars[i], 0, 3);
                if (float.IsNaN(best[i]) || float.IsInfinity(best[i]) || best[i] < 0) best[i] = 0;
            }
            gems = Mathf.Max(0, gems); keys = Mathf.Max(0, keys);
            spotlight = Mathf.Max(0, spotlight); hammer = Mathf.Max(0, hammer); heart = Mathf.Max(0, heart);
            checkinDay = Mathf.Clamp(checkinDay, 1, 7);
            avatar = Mathf.Clamp(avatar, 0, AvatarCatalog.Count - 1);
            if (string.IsNullOrWhiteSpace(name)) name = "Lucky Vega";
            // Names longer than 18 characters are cut to their first 18.
            if (name.Length > 18) name = name.Substring(0, 18);
        }
    }

    public struct ClearReward { public int stars, basic, first, time; public bool newBest; public int Total { get { return basic + first + time; } } }
    public static class Economy
    {
        public static readonly string[] Products = { "Spotlight", "Heart refill", "Hammer", "Power bundle" };
        public static readonly int[] Prices = { 90, 120, 160, 320 };
        public static readonly string[] CheckinLabels = {
            "30 diamonds", "40 diamonds", "60 diamonds", "1 Spotlight",
            "80 diamonds", "100 diamonds", "120 diamonds + Hammer" };

        public static ClearReward Clear(GameSession run, PlayerSave save)
        {
            // Rewards are paid once per cleared session; any other call returns a default reward
            // and changes nothing.
            if (run.Status != RunStatus.Cleared || run.RewardClaimed) return default(ClearReward);
            save.EnsureLevelCapacity(run.Level.number);
            run.RewardClaimed = true;
            int i = run.Level.number - 1;
            bool first = save.stars[i] == 0;
            // Example: level 12 with no mistakes, 50 seconds left and a first clear gives basic 6
            // + 9 + 4 = 19, first 5 and time floor(50 / 8) = 6, for a total of 30. The level bonus
            // stops at 10 and the time bonus at 15.
            var r = new ClearReward {
                stars = run.Stars,
                basic = 6 + run.Stars * 3 + Math.Min(10, run.Level.number / 3),
                first = first ? 5 : 0,
                time = Mathf.Min(15, Mathf.FloorToInt(run.TimeLeft / 8))
            };
            // Elapsed is rounded to tenths with a 0.1 floor, so a recorded best is always positive
            // and 0 can mean no record.
            float seconds = Mathf.Max(0.1f, Mathf.Round(run.Elapsed * 10f) / 10f);
            r.newBest = save.best[i] <= 0 || seconds < save.best[i];
            if (r.newBest) save.best[i] = seconds;
            // Stars keep the best result; whether this is a first clear was judged before this
            // write.
            save.stars[i] = Math.Max(save.stars[i], r.stars);
            save.gems += r.Total; save.earned += r.Total;
            return r;
        }

        public static bool Buy(PlayerSave s, int product)
        {
            // Product indices follow Prices and Products; an unknown index or too few gems buys
            // nothing. Index 3 grants one of each tool for 320.
            if (product < 0 || product >= Prices.Length || s.gems < Prices[product]) return false;
            s.gems -= Prices[product];
            if (product == 0) s.spotlight++;
            if (product == 1) s.heart++;
            if (product == 2) s.hammer++;
            if (product == 3) { s.spotlight++; s.heart++; s.hammer++; }
            return true;
        }

        public static bool CheckIn(PlayerSave s, string today)
        {
            // Dates are compared as strings, so one claim per distinct value of today. The day
            // counter advances by one per claim and wraps from 7 to 1, however many days passed in
            // between.
            if (s.checkinDate == today) return false;
            int gems = 0;
            switch (s.checkinDay)
            {
                case 1: gems = 30; break;
                case 2: gems = 40; break;
                case 3: gems = 60; break;
                case 4: s.spotlight++; break;
                case 5: gems = 80; break;
                case 6: gems = 100; break;
                case 7: gems = 120; s.hammer++; break;
            }
            s.gems += gems; s.earned += gems; s.checkinDate = today;
            s.checkinTotal++; s.checkinDay = s.checkinDay % 7 + 1;
            return true;
        }

        public static int ChestWaitSeconds(PlayerSave save, DateTimeOffset now)
        {
            // After an ad chest there is a 300-second wait, e.g. 120.4 seconds since then leaves
            // 179.6, reported as 180. A clock earlier than the stored time gives at most 300.
            if (save.lastRewardedChestUnixMs <= 0) return 0;
            double elapsed = (now.ToUnixTimeMilliseconds() - save.lastRewardedChestUnixMs) / 1000d;
            return (int)Math.Ceiling(Math.Max(0, Math.Min(300, 300 - elapsed)));
        }

        /// <summary>
        /// One free chest per calendar day in now's offset, tracked by the invariant yyyy-MM-dd
        /// date of the last free open.
        /// </summary>
        public static bool IsFreeChest(PlayerSave save, DateTimeOffset now) =>
            save.chestDate != now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        public static string OpenChest(PlayerSave s, DateTimeOffset now, bool earnedAd, double roll)
        {
            // An ad chest ignores the date but needs the cooldown over; a free chest needs both
            // the cooldown over and a new date. The matching timestamp or date is stored before
            // the prize is paid.
            if (ChestWaitSeconds(s, now) > 0 || (!earnedAd && !IsFreeChest(s, now))) return null;
            if (earnedAd) s.lastRewardedChestUnixMs = now.ToUnixTimeMilliseconds();
            else s.chestDate = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            double[] c = { .26, .46, .58, .70, .78, .86, .96, 1.00 };
            int[] g = { 20, 40, 70, 100, 150, 70, 0, 300 };
            // roll is matched against cumulative thresholds, e.g. 0.5 passes 0.26 and 0.46 and
            // stops at 0.58, paying 70. A roll from 0.86 to below 0.96 gives the tool prize with
            // no gems, and 0.96 or more gives the 300 jackpot.
            int i = 0; while (i < 7 && roll >= c[i]) i++;
            s.gems += g[i]; s.earned += g[i];
            if (i == 6) { s.spotlight++; s.hammer++; return "SPOTLIGHT + HAMMER"; }
            return (i == 7 ? "JACKPOT!  " : "") + g[i] + " DIAMONDS";
        }
    }

    public sealed class SaveStore
    {
        public readonly string Path;
        public SaveStore(string folder) { Path = System.IO.Path.Combine(folder, "diamond_arrow_v1.json"); }
        public string Warning { get; private set; }
        public PlayerSave Load()
        {
            // The main file is tried first, then the backup. A file that is missing, unreadable or
            // parses to null falls through to the next, and if none works a fresh default save is
            // returned with Warning holding the last error.
            foreach (string file in new[] { Path, Path + ".bak" })
            {
                if (!File.Exists(file)) continue;
                try
                {
                    var save = JsonUtility.FromJson<PlayerSave>(File.ReadAllText(file));
                    if (save == null) throw new IOException("Empty save");
                    save.Normalize();
                    if (file != Path) Warning = "Recovered your backup save.";
                    return save;
                }
                catch (Exception ex) { Warning = "Save could not be read: " + ex.Message; }
            }
            return new PlayerSave();
        }
        public bool Save(PlayerSave s)
        {
            try
            {
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path));
                // New data is written completely to a .tmp file first, then the current main file
                // is copied to the backup, and only then is the main file replaced, so Load has
                // the previous copy to fall back on.
                File.WriteAllText(Path + ".tmp", JsonUtility.ToJson(s, true));
                if (File.Exists(Path)) File.Copy(Path, Path + ".bak", true);
                File.Copy(Path + ".tmp", Path, true); File.Delete(Path + ".tmp");
                return true;
            }
            catch (Exception ex)
            {
                Warning = "Progress could not be saved: " + ex.Message;
                Debug.LogWarning(Warning); return false;
            }
        }
        public void Reset()
        {
            // Removes the main, backup and temporary files alike, so the next Load returns a fresh
            // save.
            foreach (string file in new[] { Path, Path + ".bak", Path + ".tmp" })
                if (File.Exists(file)) File.Delete(file);
        }
    }
}
