// The host's part, as the game and its loader would do it: starts the Discord stand-in and the
// game at the main menu, loads both plug-ins through the loader, and runs frames at 60 a second.
// Each line read from standard input is one command (see README); it ends at "quit" or at the end
// of the input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx.Bootstrap;
using DiscordApp;
using HoldfastGame;
using UnityEngine;

string dir = AppContext.BaseDirectory, game = Path.Combine(dir, "game");
Directory.CreateDirectory(game);
DiscordDesktop.Start();
Game.StartMainMenu();
Chainloader.Start(game, Path.Combine(dir, "HoldfastDiscordStatus.dll"), Path.Combine(dir, "HoldfastExtras.dll"));

var lines = new BlockingCollection<string>();
new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.Add("quit"); }) { IsBackground = true }.Start();
var clock = Stopwatch.StartNew();
float waitUntil = 0f;
bool scoreboard = false;
for (long frame = 0; ; frame++)
{
    // One command a frame, so a key typed before "screen" has been drawn by then.
    if (Time.unscaledTime >= waitUntil && lines.TryTake(out string line))
    {
        string[] w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string cmd = w.Length > 0 ? w[0].ToLowerInvariant() : "";
        try
        {
            if (cmd == "quit") break;
            else if (cmd == "") { }
            else if (cmd == "wait") waitUntil = Time.unscaledTime + float.Parse(w[1]);
            else if (cmd == "click") Frames.Click(float.Parse(w[1]), float.Parse(w[2]));
            else if (cmd == "screen") PrintScreen();
            else if (cmd == "join") Game.Join("<color=#d4a017><b>EU Linebattle</b></color> | discord.gg/eulinebattle", MapName.GreenHillFarm, GameplayMode.Linebattle, 150);
            else if (cmd == "kill" || cmd == "headshot") Game.Kill(cmd == "headshot");
            else if (cmd == "die") Game.Die();
            else if (cmd == "scoreboard") Game.Scoreboard(scoreboard = !scoreboard);
            else if (cmd == "leave") Game.Leave();
            else Press(line.Trim());
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is InvalidOperationException)
        {
            Console.WriteLine("[host] can't run \"" + line + "\": " + e.Message);
        }
    }
    Frames.Step(1f / 60f);
    int ahead = (int)((frame + 1) * 1000 / 60 - clock.ElapsedMilliseconds);
    if (ahead > 0) Thread.Sleep(ahead);
}
Frames.Shutdown();
Thread.Sleep(300);

// "F7", "Ctrl+F7", "Shift+Alt+F9": the key, held with its modifiers.
static void Press(string text)
{
    string[] parts = text.Split('+');
    KeyCode Key(string n) => n.ToLowerInvariant() switch
    {
        "ctrl" => KeyCode.LeftControl, "shift" => KeyCode.LeftShift, "alt" => KeyCode.LeftAlt,
        _ => Enum.Parse<KeyCode>(n, true),
    };
    Frames.Press(Key(parts[^1]), parts[..^1].Select(Key).ToArray());
}

static void PrintScreen()
{
    Console.WriteLine("[screen] texts of the last frame:");
    foreach (var t in Frames.Texts) Console.WriteLine("  \"" + t.Key + "\" at " + t.Value);
    foreach (var c in UnityEngine.Object.FindObjectsOfType<Canvas>().Where(c => c.enabled).OrderBy(c => c.sortingOrder))
        Console.WriteLine("[screen] canvas " + c.gameObject.name + " (order " + c.sortingOrder + "): "
            + string.Join(", ", c.Graphics.Where(g => g.enabled).Select(g => g.gameObject.name + " " + g.QuadCount + " quads")));
}
