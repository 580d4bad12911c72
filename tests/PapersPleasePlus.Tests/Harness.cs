using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using app.ent;
using app.vis;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using PapersPleasePlus.Core;
using PapersPleasePlus.Interface;
using play;
using play.day;
using play.day.booth;
using UnityEngine;
using Xunit;

// The tests share the plug-in's static state: one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PapersPleasePlus.Tests;

/// <summary>Starts the plug-in once per run, as the loader does, under a BepInEx folder of its own.</summary>
internal static class Loader
{
    public static readonly string Root;

    static Loader()
    {
        CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("en-US");
        Root = Path.Combine(Path.GetTempPath(), "ppp-tests-" + Guid.NewGuid().ToString("N"), "BepInEx");
        var plugins = Path.Combine(Root, "plugins");
        Directory.CreateDirectory(plugins);
        var dll = typeof(Plugin).Assembly.Location;
        File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)));
        IL2CPPChainloader.Run(Root);
    }

    public static string Log => File.ReadAllText(Path.Combine(Root, "LogOutput.log"));
    public static string Config => File.ReadAllText(Path.Combine(Root, "config", Plugin.Guid + ".cfg"));
    public static string Journal => File.ReadAllText(Path.Combine(Root, "PapersPleasePlus-journal.log"));

    public static IEnumerable<ConfigEntryBase> Settings =>
        typeof(ModConfig).GetFields(BindingFlags.Public | BindingFlags.Static).Select(f => (ConfigEntryBase)f.GetValue(null));
}

/// <summary>Every test starts from the plug-in loaded, its settings at their defaults and the panel closed.</summary>
public abstract class GameTest
{
    protected GameTest()
    {
        foreach (var entry in Loader.Settings) entry.BoxedValue = entry.DefaultValue;
        ModMenu.Visible = false;
        UnityEngine.Input.Held.Clear();
    }

    protected static void Tap(KeyCode key, Action frame)
    {
        UnityEngine.Input.Press(key);
        frame();
        UnityEngine.Input.Release(key);
    }

    /// <summary>
    /// Presses and releases a mouse button over (x, y), after a frame that shows the layout found;
    /// tells whether the game saw the press.
    /// </summary>
    protected static bool Click((double x, double y) at, app.ent.Input game, Action frame, int button = 0)
    {
        frame();
        UnityEngine.Input.mousePosition = new Vector2((float)at.x + 1, (float)at.y + 1);
        UnityEngine.Input.MouseDown.Add(button);
        UnityEngine.Input.MouseHeld.Add(button);
        frame();
        bool seen = game.getMainPointer().justDown;
        UnityEngine.Input.MouseHeld.Remove(button);
        frame();
        return seen;
    }

    protected static IEnumerable<(PointData at, string text)> Texts(Drawer drawer) =>
        drawer.items.Where(i => i.item is Text).Select(i => (i.at, ((Text)i.item).text));

    /// <summary>Where a text was drawn, the first one after another text when given.</summary>
    protected static (double x, double y) Find(Drawer drawer, string text, string after = null)
    {
        var texts = Texts(drawer).ToList();
        int start = after == null ? 0 : texts.FindIndex(t => t.text == after);
        var found = texts.Skip(start).First(t => t.text == text);
        return (found.at.x, found.at.y);
    }
}

/// <summary>A booth day of the story, played frame by frame as the game does.</summary>
internal sealed class Desk
{
    private static int _nextDay = 1;
    public readonly StoryState Story = new("partie");
    public readonly Day Day;
    public readonly Booth Booth;
    public readonly Trunk Trunk = new();
    public readonly app.ent.Input GameInput = new();
    public readonly Drawer Drawer = new();

    public Desk(int minTravelers = 8)
    {
        Day = new Day(_nextDay++, Story, minTravelers);
        Booth = new Booth(Day, Trunk);
        Frame();
    }

    public void Frame() => Frame(1f / 60f);

    public void Frame(float seconds) => UnityEngine.Frame.Step(() =>
    {
        GameInput.update();
        Booth.update();
        Trunk.draw(Drawer);
    }, seconds);

    public void Entrant() => Booth.boothEnv.makeNewTraveler();

    public void Serve(int count = 1, bool paid = true)
    {
        for (int i = 0; i < count; i++)
        {
            Entrant();
            Booth.engine.travelerLeaves(paid);
            Frame();
        }
    }

    public IEnumerable<string> Papers => Booth.boothEnv.papers;
    public int Counter => GameState.CitationCounter();
}
