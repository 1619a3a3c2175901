/*
 * Runs a command loop over standard input that drives ExampleGame. Main starts the game, which
 * loads the plug-ins, builds the world and runs one frame, then prints the command list. It passes
 * each non-blank line, split on spaces, to Run until input ends or "quit" is read, and then
 * unloads everything through Quit. Run acts on the first word, calls one ExampleGame action that
 * lets frames pass, and prints what changed, reading placed patches through
 * FlowerPaintRegistry.All and the player's ghost. A missing or malformed argument raises a
 * FormatException, which Main reports without leaving the loop.
 */
using System;
using System.Globalization;
using System.Linq;
using FlowerPainter.Components;
using FlowerPainter.Managers;
using UnityEngine;
using Out = System.Console;

namespace CalriVia.Example
{
    /// <summary>Starts the game with the add-on and takes the player's commands, one a line.</summary>
    public static class Program
    {
        private const string Help = "commands: pieces | select N|none | move X Z | wheel D [ctrl|shift] | place | frames N | patches | ghost | reload | quit";

        public static void Main()
        {
            ExampleGame game = ExampleGame.Start();
            Out.WriteLine(Help);
            string line;
            // ReadLine gives null at end of input, which ends the loop the same way "quit" does,
            // so Quit still runs.
            while ((line = Out.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                // Echoes each command when input is piped, so the output shows which command
                // produced each answer.
                if (Out.IsInputRedirected) Out.WriteLine("> " + line.Trim());
                // Breaks before Run, so Quit runs exactly once, after the loop.
                if (words[0] == "quit") break;
                try
                {
                    Run(game, words);
                }
                catch (FormatException)
                {
                    Out.WriteLine("bad number in: " + line.Trim());
                }
            }
            game.Quit();
        }

        /// <summary>
        /// A missing word throws the same FormatException as bad text, so "move 5" (index 2, Length
        /// 2) prints "bad number". NumberStyles.Float allows a decimal point but no thousands
        /// separator, so "1,5" is rejected as well.
        /// </summary>
        private static float Number(string[] words, int index) =>
            index < words.Length ? float.Parse(words[index], NumberStyles.Float, CultureInfo.InvariantCulture) : throw new FormatException();

        private static void Run(ExampleGame game, string[] words)
        {
            switch (words[0])
            {
                case "pieces":
                    for (int i = 0; i < game.CultivatorTable.m_pieces.Count; i++)
                    {
                        GameObject piece = game.CultivatorTable.m_pieces[i];
                        Out.WriteLine($"{i,2}  {piece.name,-48} {piece.GetComponent<Piece>().m_name}");
                    }
                    // Counts only the add-on's pieces in the Hoe's table, found by name prefix;
                    // null entries are skipped.
                    Out.WriteLine("add-on pieces in the Hoe's table: " + game.HoeTable.m_pieces.Count(p => p != null && p.name.StartsWith("FlowerPainter_", StringComparison.Ordinal)));
                    break;
                case "select":
                    // "none" becomes -1; any other number is truncated toward zero, so "select
                    // 2.7" picks 2 and "select -0.5" picks 0.
                    int index = words.Length > 1 && words[1] == "none" ? -1 : (int)Number(words, 1);
                    if (index >= game.CultivatorTable.m_pieces.Count || index < -1)
                    {
                        Out.WriteLine("no menu piece " + index);
                        break;
                    }
                    game.Select(index);
                    Out.WriteLine(index < 0 ? "tool put away" : "selected " + game.CultivatorTable.m_pieces[index].name);
                    break;
                case "move":
                    float x = Number(words, 1), z = Number(words, 2);
                    // The printed height is computed from GroundHeight, not read from the player:
                    // "move 10 0" prints (10, 30.5, 0).
                    Out.WriteLine(game.Move(x, z) ? $"aiming at ({x}, {ExampleGame.GroundHeight(x, z)}, {z})" : "no ground there");
                    break;
                case "wheel":
                    float delta = Number(words, 1);
                    // A third word other than ctrl or shift throws a FormatException and is
                    // reported as a bad number; any words after the third are ignored.
                    KeyCode? key = words.Length < 3 ? null : words[2] == "ctrl" ? KeyCode.LeftControl : words[2] == "shift" ? KeyCode.LeftShift : throw new FormatException();
                    Out.WriteLine("the game reads the wheel as " + game.Wheel(delta, key).ToString(CultureInfo.InvariantCulture));
                    // Wheel clears the player's messages before its frame, so only that frame's
                    // messages are listed.
                    foreach ((MessageHud.MessageType type, string text) in game.Player.m_messages) Out.WriteLine($"message ({type}): {text}");
                    break;
                case "place":
                    game.Place();
                    Out.WriteLine("patches: " + FlowerPaintRegistry.All.Count);
                    break;
                case "frames":
                    // The count is truncated, so a negative or fractional count below one runs no
                    // frames.
                    game.Frames((int)Number(words, 1));
                    Out.WriteLine($"time {Time.time:0.0} s");
                    break;
                case "patches":
                    foreach (FlowerPaintMarker m in FlowerPaintRegistry.All)
                    {
                        // GetZDO can be null, in which case the erase text prints as empty.
                        ZDO zdo = m.GetComponent<ZNetView>().GetZDO();
                        Out.WriteLine($"{m.transform.position} {m.ClutterId} radius {m.Radius} density {m.DensityMultiplier} seed {m.Seed} target {m.TargetCount} " +
                                      $"erase '{zdo?.GetString("fp_erase")}' plants {ExampleGame.PlantsShown(m)}");
                    }
                    Out.WriteLine(FlowerPaintRegistry.All.Count + " patch(es)");
                    break;
                case "ghost":
                    GameObject ghost = game.Player.GetPlacementGhost();
                    if (ghost == null)
                    {
                        Out.WriteLine("no ghost");
                    }
                    else
                    {
                        FlowerPaintBrush brush = ghost.GetComponent<FlowerPaintBrush>();
                        Transform ghostOnly = ghost.transform.Find("_GhostOnly");
                        LineRenderer ring = ghost.transform.Find("FP_RangeRing")?.GetComponent<LineRenderer>();
                        Out.WriteLine(brush == null ? "not a brush" : $"radius {brush.Radius} density {brush.DensityMultiplier}");
                        Out.WriteLine("_GhostOnly scale " + (ghostOnly == null ? "-" : ghostOnly.localScale.ToString()));
                        Out.WriteLine(ring == null ? "no ring" : $"ring {ring.positionCount} points, first {ring.GetPosition(0)}, colour {ring.startColor}");
                        // Passing true includes inactive children; only lines with this name that
                        // are enabled are counted.
                        Out.WriteLine("remove-preview lines on: " + ghost.GetComponentsInChildren<LineRenderer>(true).Count(l => l.name == "FP_RemovePreview" && l.enabled));
                    }
                    // All is true for an empty registry, so with no patches placed this prints
                    // "on".
                    Out.WriteLine("placed patches' colliders: " + (FlowerPaintRegistry.All.All(m => m.GetComponent<Collider>().enabled) ? "on" : "off"));
                    break;
                case "reload":
                    game.Reload();
                    Out.WriteLine("reloaded " + FlowerPaintRegistry.All.Count + " patch(es)");
                    break;
                default:
                    Out.WriteLine("unknown command: " + words[0] + " (" + Help + ")");
                    break;
            }
        }
    }
}
