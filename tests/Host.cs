using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Bootstrap;
using DiscordApp;
using HoldfastExtras;
using HoldfastGame;
using UnityEngine;
using Xunit;

/// <summary>
/// The game with both plug-ins loaded once for the whole run, as in the game: the Discord
/// stand-in, the main menu, then the loader. Every line written is kept, so a test can read what
/// was played, logged or sent since it began.
/// </summary>
public class Host
{
    static readonly Recorder output = new Recorder();
    public static readonly string GameDir = Path.Combine(AppContext.BaseDirectory, "game");

    public Host()
    {
        if (Directory.Exists(GameDir)) Directory.Delete(GameDir, true);
        Console.SetOut(output);
        DiscordDesktop.Start();
        Game.StartMainMenu();
        Chainloader.Start(GameDir, Path.Combine(AppContext.BaseDirectory, "HoldfastDiscordStatus.dll"), Path.Combine(AppContext.BaseDirectory, "HoldfastExtras.dll"));
    }

    public static Extras X => Extras.I;

    /// <summary>Runs frames at 60 a second for this much game time.</summary>
    public static void Step(float seconds = 1f / 60f)
    {
        for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds * 60f)); i++) Frames.Step(1f / 60f);
    }

    public static void Press(KeyCode key, params KeyCode[] mods) { Frames.Press(key, mods); Step(); }

    /// <summary>Clicks the middle of the text that the last frame drew; the nth, when it shows more than once.</summary>
    public static void Click(string text, int nth = 0)
    {
        Rect r = Frames.Texts.Where(t => t.Key == text).Select(t => t.Value).ElementAt(nth);
        Frames.Click(r.x + r.width / 2f, r.y + r.height / 2f);
        Step();
    }

    public static bool Shows(string text) => Frames.Texts.Any(t => t.Key.Contains(text));

    public static int Mark => output.Count;
    public static string[] Since(int mark) => output.Since(mark);
    public static string[] Lines(string start, int mark) => Since(mark).Where(l => l.StartsWith(start)).ToArray();

    /// <summary>A private member of a plug-in, by name.</summary>
    public static object Call(Type t, object target, string method, params object[] args)
        => t.GetMethod(method, BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(target, args);

    public static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    public static void SetField(object target, string name, object value)
        => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    /// <summary>Joins a server and steps through the loading into the round.</summary>
    public static void Battle(GameplayMode mode = GameplayMode.Linebattle)
    {
        Game.Join("<b>EU Linebattle</b> | discord.gg/eu", MapName.GreenHillFarm, mode, 150);
        Step(Game.LoadingSeconds + 0.2f);
    }

    /// <summary>A silent 16-bit mono WAV file of this length.</summary>
    public static void Wav(string path, float seconds)
    {
        int rate = 8000, data = (int)(rate * seconds) * 2;
        using var w = new BinaryWriter(File.Create(path));
        w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + data); w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(rate); w.Write(rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write(Encoding.ASCII.GetBytes("data")); w.Write(data); w.Write(new byte[data]);
    }

    /// <summary>Waits in real time, without frames, for a line that holds the text.</summary>
    public static string Await(string text, int mark, int seconds = 8)
    {
        for (int i = 0; i < seconds * 20; i++, System.Threading.Thread.Sleep(50))
        {
            string l = Since(mark).FirstOrDefault(x => x.Contains(text));
            if (l != null) return l;
        }
        throw new Xunit.Sdk.XunitException("no line with " + text + "\n" + string.Join("\n", Since(0).Where(l => l.StartsWith("[discord]") || l.Contains("Warning") || l.Contains("Error")).TakeLast(12)));
    }

    /// <summary>Back at the main menu with the menu closed and every setting of both plug-ins at its default.</summary>
    public static void Reset()
    {
        Game.Leave();
        X.SetMenu(false);
        X.SetShotMode(false);
        SetField(X, "tab", 0);
        foreach (object plugin in new object[] { X, HoldfastDiscordStatus.DiscordStatusPlugin.I })
            foreach (var f in plugin.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
                if (f.GetValue(plugin) is BepInEx.Configuration.ConfigEntryBase e && f.Name != "listening")
                    e.GetType().GetProperty("Value").SetValue(e, e.DefaultValue);
        Step(0.5f);
    }

    class Recorder : TextWriter
    {
        readonly List<string> lines = new List<string>();
        readonly StringBuilder partial = new StringBuilder();
        public override Encoding Encoding => Encoding.UTF8;
        public int Count { get { lock (lines) return lines.Count; } }
        public string[] Since(int mark) { lock (lines) return lines.Skip(mark).ToArray(); }
        public override void Write(char c)
        {
            lock (lines)
            {
                if (c == '\n') { lines.Add(partial.ToString()); partial.Clear(); }
                else if (c != '\r') partial.Append(c);
            }
        }
    }
}

[CollectionDefinition("game")]
public class GameCollection : ICollectionFixture<Host> { }
