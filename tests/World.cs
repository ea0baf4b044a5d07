using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

// The game and the mod hold static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives the example host as the tests' player, and reads what it prints.</summary>
internal static class World
{
    internal const string ConfigPath = "BepInEx/config/brileza.valheim.portalselector.cfg";

    // Written before BepInEx loads the plugin (once per process): the ancient portal is left out.
    static World()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
        File.WriteAllText(ConfigPath, "[General]\nPortalPrefabs = portal_wood,portal_stone\n");
    }

    public static Host New(bool client = false) => New(out _, client);

    // The player closes the window before leaving the world.
    public static Host New(out string printed, bool client = false)
    {
        if (PortalSelector.PortalSelectorUI.IsOpen) PortalSelector.PortalSelectorUI.Instance.Close();
        return Capture(() => new Host(client), out printed);
    }

    /// <summary>Runs the commands (one a line) and returns what was printed.</summary>
    public static string Do(this Host host, string commands)
    {
        // Each line runs as its own command, and all of their output is returned together.
        Capture(() => { foreach (string line in commands.Split('\n')) host.Run(line); return host; }, out string printed);
        return printed;
    }

    /// <summary>
    /// Console.Out is restored and the output collected even when run throws.
    /// </summary>
    private static T Capture<T>(Func<T> run, out string printed)
    {
        var writer = new StringWriter();
        TextWriter old = Console.Out;
        Console.SetOut(writer);
        try { return run(); }
        finally
        {
            Console.SetOut(old);
            printed = writer.ToString();
        }
    }

    /// <summary>The texts drawn last frame (tags left out).</summary>
    public static string[] Screen => StandInLoop.Drawn.Where(r => r.Kind != "Texture").Select(r => Host.Plain(r.Text)).ToArray();

    /// <summary>
    /// Tags are stripped before comparing. First throws when no drawn text matches.
    /// </summary>
    public static DrawnControl Control(string text) => StandInLoop.Drawn.First(r => Host.Plain(r.Text) == text);

    /// <summary>The rows of the list, label then distance.</summary>
    public static string[] List => StandInLoop.Drawn.Where(r => r.Kind == "Label" && r.Rect.x < 700f && r.Rect.y > 260f && r.Rect.y < 800f)
        .Select(r => r.Text).ToArray();

    /// <summary>The screen point of the map pin labelled so (its icon is drawn just before the label).</summary>
    public static Vector2 Pin(string label)
    {
        // Labels right of x 720 are map pins, while list rows lie left of x 700. A missing label
        // gives -1, which leaves nothing to take, so Last throws.
        int i = StandInLoop.Drawn.FindIndex(r => r.Kind == "Label" && r.Rect.x > 720f && Host.Plain(r.Text) == label);
        return StandInLoop.Drawn.Take(i).Last(r => r.Kind == "Texture").Rect.center;
    }

    /// <summary>
    /// Only the first printed line of "show" is kept.
    /// </summary>
    public static string Hover(this Host host) => host.Do("show").Split('\n')[0];
}
