/*
 * The host's part, the way a player runs the mod here: a BepInEx folder, the stand-in game,
 * BepInEx's chainloader loading FortressPlugin, an offline lobby hosted on a save, the local
 * player, and frames. Then the player's input, one command a line, from a script file or from
 * standard input (see README.md). Chat, the plug-in's log and newly shown banners print as they
 * happen. Nothing here is the mod's logic.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BranoVo;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

static class Program
{
    static HashSet<string> _shown = new HashSet<string>();

    static int Main(string[] args)
    {
        var root = Path.GetFullPath(Environment.GetEnvironmentVariable("FORTRESS_BEPINEX") ?? "BepInEx");
        Paths.SetRoot(root);
        SaveSystem.Dir = Path.Combine(root, "..", "game-saves");
        GameHost.Menu();
        Chainloader.Load(typeof(FortressPlugin));
        var player = GameHost.Start("Example");
        // The save's game is already beaten (the island unlocks after the final boss), unless the config says otherwise.
        NPCManager.Instance.FinalBossKilled = true;
        Console.WriteLine($"BepInEx folder: {root}. Hosting save 'Example'; player at {player.transform.position}.");
        Frames(1f);
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            if (args.Length > 0) Console.WriteLine("> " + line.Trim());
            try { if (!Run(w, line.Trim())) break; }
            catch (Exception e) { Console.WriteLine("! " + e.Message); }
        }
        Console.WriteLine($"Done at {Time.time:0.0} s of game time; exceptions: {Host.Exceptions}.");
        return Host.Exceptions == 0 ? 0 : 1;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static bool Run(string[] w, string line)
    {
        var p = Player.LocalPlayer;
        switch (w[0].ToLowerInvariant())
        {
            case "wait": Frames(F(w[1])); break;
            case "press": Key(w, true); Frames(0.05f); Key(w, false); Frames(0.05f); break;
            case "hold": Key(w, true); Frames(0f); break;
            case "release": Key(w, false); Frames(0f); break;
            case "mouse":
                int b = w[1] == "right" ? 1 : w[1] == "middle" ? 2 : 0;
                string how = w.Length > 2 ? w[2] : "click";
                if (how != "up") { Mouse.current.Set(b, true); Frames(how == "click" ? 0.05f : 0f); }
                if (how != "down") { Mouse.current.Set(b, false); Frames(0.05f); }
                break;
            case "goto": p.transform.position = new Vector3(F(w[1]), w.Length > 3 ? F(w[2]) : p.transform.position.y, F(w[w.Length > 3 ? 3 : 2])); Frames(0f); break;
            case "aim":
                var c = Mouse.current.position.ReadValue();
                var cam = p.GetComponentInChildren<PlayerCamera>();
                float s = cam ? cam.Sensitivity : 0.1f;
                Mouse.current.SetPosition(c + new Vector2(F(w[1]) / s, -F(w[2]) / s));
                Frames(0f);
                break;
            case "click":
                string text = line.Substring(5).Trim(), kind = w.Length > 2 && (w[1] == "right" || w[1] == "double") ? w[1] : "left";
                if (kind != "left") text = text.Substring(kind.Length).Trim();
                Console.WriteLine(UiHost.Click(text, kind == "right" ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left, kind == "double") ? "(clicked)" : "(no such button)");
                Frames(0.1f);
                break;
            case "drag":
                var onto = line.IndexOf(" onto ", StringComparison.Ordinal);
                Console.WriteLine(onto > 0 && UiHost.Drag(line.Substring(5, onto - 5).Trim(), line.Substring(onto + 6).Trim()) ? "(dropped)" : "(nothing to drag or drop there)");
                Frames(0.1f);
                break;
            case "screen": foreach (var t in UiHost.VisibleTexts()) Console.WriteLine("| " + t.Replace("\n", "\n| ")); break;
            case "where": Console.WriteLine($"at {p.transform.position}, money {MoneyManager.Money}"); break;
            case "quit": return false;
            default: Console.WriteLine("? commands: wait S | press/hold/release KEY [shift] [ctrl] | mouse left|right [down|up|click] | goto X [Y] Z | aim YAW PITCH | click [right|double] TEXT | drag TEXT onto TEXT | screen | where | quit"); break;
        }
        return true;
    }

    static void Key(string[] w, bool down)
    {
        var k = (Key)Enum.Parse(typeof(Key), w[1], true);
        if (w.Contains("shift")) Keyboard.current.Set(UnityEngine.InputSystem.Key.LeftShift, down);
        if (w.Contains("ctrl")) Keyboard.current.Set(UnityEngine.InputSystem.Key.LeftCtrl, down);
        Keyboard.current.Set(k, down);
    }

    /// Runs frames for the given game seconds (at least one), printing banners and prompts as they appear.
    static void Frames(float seconds)
    {
        float until = Time.time + seconds;
        do
        {
            Host.Frame();
            if (Time.frameCount % 15 != 0) continue;
            // A text counts as new when it differs by more than its numbers, so counters don't print.
            var now = new HashSet<string>();
            foreach (var t in UiHost.VisibleTexts())
            {
                var key = new string(t.Where(ch => !char.IsDigit(ch)).ToArray());
                if (now.Add(key) && !_shown.Contains(key) && t.Length < 200) Console.WriteLine("[screen] " + t.Replace("\n", " / "));
            }
            _shown = now;
        } while (Time.time < until);
    }
}
