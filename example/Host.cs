/*
 * Turns text commands into actions on the one static EngineLoop world. Execute splits each line
 * into a command word and the rest, then does one of four things: advances frames, taps a button
 * or board cell at its screen position, delivers a host-side native message, or reports the screen
 * as text. Every command acts on the same shared world, so earlier commands carry into later ones:
 * the open screen, a pending reward ad or a paused app. Board and Grid find the live playable
 * board and draw it as letters, and Screen reuses them to append the board to its report.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace DiamondArrow.Example
{
    /// <summary>The host's part: runs frames and carries out the typed commands on the game.</summary>
    public sealed class Host
    {
        public readonly DiamondArrowGame Game;
        /// <summary>
        /// Becomes true only through the quit command, and the reading loop stops once it is set,
        /// so no command runs after the world is torn down.
        /// </summary>
        public bool Quit { get; private set; }

        public Host(DiamondArrowGame game) { Game = game; }

        public string Execute(string line)
        {
            // The count of 2 keeps spaces inside the argument: "native name Blue Fox" gives the
            // command native and the argument "name Blue Fox". A blank line yields no parts and
            // falls through to unknown command.
            var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string command = parts.Length > 0 ? parts[0] : "", argument = parts.Length > 1 ? parts[1].Trim() : "";
            switch (command)
            {
                case "wait":
                    // Runs whole frames, rounded from the seconds at 1/60 s each: wait 1 gives 60
                    // frames, and wait 0.005 rounds to none but still reports that it ran. An
                    // argument that is not a number makes float.Parse throw out of Execute.
                    EngineLoop.Run(float.Parse(argument, CultureInfo.InvariantCulture));
                    return "ran " + argument + " s";
                case "click": return Click(argument);
                case "cell":
                    // Expects the column, then the row. Fewer than two numbers, or values that are
                    // not integers, throw instead of returning a message.
                    var xy = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
                    return Cell(xy[0], xy[1]);
                case "key":
                    if (argument != "escape") return "unknown key " + argument;
                    Input.PressKey(KeyCode.Escape);
                    // One frame is run so that this frame's behaviours see the pressed key.
                    EngineLoop.Frame();
                    return "pressed Escape";
                case "screen": return Screen();
                case "native": return Native(argument);
                case "send":
                    // Reports sent whether or not any component on the game's object has a method
                    // of that name.
                    Game.gameObject.SendMessage(argument);
                    return "sent " + argument;
                case "pause": EngineLoop.Pause(true); return "app paused";
                case "resume": EngineLoop.Pause(false); return "app resumed";
                case "quit": EngineLoop.Quit(); Quit = true; return "app quit";
                default: return "unknown command";
            }
        }

        /// <summary>Taps the centre of the topmost active button named so, through the pointer.</summary>
        public string Click(string name)
        {
            // Behaviours come in hierarchy order, so the last match is the latest-built, topmost
            // one. An inactive or disabled button is never chosen, even when it shares the name.
            var button = EngineLoop.Behaviours().OfType<Button>().LastOrDefault(b => b.isActiveAndEnabled && b.name == name);
            if (button == null) return "no button " + name;
            var rect = (RectTransform)button.transform;
            // The tap goes through the engine's pointer at the button's screen centre, so another
            // element covering it can take the hit, and the reply then names that element.
            var hit = EngineLoop.Click(rect.LocalToScreen(rect.rect.center));
            return "tapped " + name + (hit != null ? " (hit " + hit.name + ")" : " (nothing hit)");
        }

        /// <summary>The topmost active board that takes play.</summary>
        public static ArrowBoard Board() =>
            EngineLoop.Behaviours().OfType<ArrowBoard>().LastOrDefault(b => b.isActiveAndEnabled && b.interactive && b.session != null);

        public string Cell(int x, int y)
        {
            var board = Board();
            if (board == null) return "no board in play";
            var rect = board.rectTransform.rect;
            int size = board.level.size;
            // The board is a square of the shorter side less a 44-unit margin, split into size
            // steps, with cell centres offset from the middle. For a 520×520 rect and size 6: step
            // = 476 / 6 ≈ 79.3 and middle = 2.5, so cell 0 0 lands at (-198.3, +198.3) from the
            // centre, the top-left, because rows count downward while local y points up.
            float step = (Mathf.Min(rect.width, rect.height) - 44) / size, middle = (size - 1) * .5f;
            var local = rect.center + new Vector2((x - middle) * step, (middle - y) * step);
            var hit = EngineLoop.Click(board.rectTransform.LocalToScreen(local));
            return "tapped cell " + x + " " + y + (hit != null ? " (hit " + hit.name + ")" : " (nothing hit)");
        }

        string Native(string argument)
        {
            // The argument is split once more so that a name or file path may hold spaces; with no
            // value, the message carries an empty string.
            var parts = argument.Split(' ', 2);
            string value = parts.Length > 1 ? parts[1] : "";
            switch (parts[0])
            {
                case "name": DiamondIosNative.SendName(value); return "host sent name " + value;
                case "photo": DiamondIosNative.SendPhoto(File.ReadAllBytes(value)); return "host sent photo " + value;
                case "ad":
                    // Only the value 1 counts as watched, and anything else reports the ad as not
                    // finished. A false return from SendAdResult means no ad was pending.
                    return DiamondIosNative.SendAdResult(value == "1")
                        ? "host reported the ad " + (value == "1" ? "watched" : "not finished") : "no reward ad pending";
                case "open": AppRuntimesEvents.PlatformOpened(); return "host opened its platform";
                default: return "unknown native message";
            }
        }

        public string Screen()
        {
            var output = new StringBuilder();
            output.AppendLine("screen: " + Game.CurrentScreen + "   sheet: " + (Game.CurrentModal ?? "-"));
            // Newlines inside a text are shown as " / " so that each text stays on one report
            // line.
            foreach (var graphic in Game.GetComponentsInTree<Text>())
                if (graphic.isActiveAndEnabled && !string.IsNullOrEmpty(graphic.text))
                    output.AppendLine("  text: " + graphic.text.Replace("\n", " / "));
            // A button is listed only when a Graphic sits on its own object.
            foreach (var button in Game.GetComponentsInTree<Button>())
                if (button.isActiveAndEnabled && button.GetComponent<Graphic>() != null)
                    output.AppendLine("  button: " + button.name + (button.IsInteractable() ? "" : "   (not interactable)"));
            var board = Board();
            if (board != null) output.Append(Grid(board));
            return output.ToString().TrimEnd();
        }

        /// <summary>The board as a grid: each cell shows its arrow's letter, and the head its direction.</summary>
        public static string Grid(ArrowBoard board)
        {
            var level = board.level;
            var cells = new string[level.size, level.size];
            for (int a = 0; a < level.arrows.Length; a++)
            {
                // Arrows no longer alive in the session are skipped, so their cells print as dots.
                if (!board.session.Alive[a]) continue;
                var arrow = level.arrows[a].cells;
                // Arrows 0 to 25 take a to z, and 26 onward take A, B and so on: arrow 27 gives
                // 'A' - 26 + 27 = 'B'.
                char letter = (char)((a < 26 ? 'a' : 'A' - 26) + a);
                for (int c = 0; c < arrow.Length; c++) cells[arrow[c].x, arrow[c].y] = letter + " ";
                // The head is the arrow's last cell and the neck the one before it, so each arrow
                // needs at least two cells. The symbol points from neck to head, with v for a
                // larger y because rows print downward.
                Cell head = arrow[arrow.Length - 1], neck = arrow[arrow.Length - 2];
                cells[head.x, head.y] = letter + (head.x > neck.x ? ">" : head.x < neck.x ? "<" : head.y > neck.y ? "v" : "^");
            }
            var grid = new StringBuilder("  board " + level.size + "x" + level.size + "\n");
            for (int y = 0; y < level.size; y++)
            {
                grid.Append("  ");
                for (int x = 0; x < level.size; x++) grid.Append(cells[x, y] ?? ". ");
                grid.AppendLine();
            }
            return grid.ToString();
        }
    }

    /// <summary>
    /// Only behaviours are found, since the search runs over EngineLoop.Behaviours. The root's own
    /// components are included because IsChildOf counts a transform as its own child, and inactive
    /// ones are kept for callers to filter.
    /// </summary>
    public static class TreeExtensions
    {
        /// <summary>The components of a type under an object, in hierarchy order.</summary>
        public static IEnumerable<T> GetComponentsInTree<T>(this Component root) =>
            EngineLoop.Behaviours().OfType<T>().Where(c => ((Component)(object)c).transform.IsChildOf(root.transform));
    }
}
