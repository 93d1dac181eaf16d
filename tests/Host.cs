/*
 * Builds a throwaway game folder holding a settings file, runs the example host as a separate
 * dotnet process on a scene script, and parses what it prints to standard output. NewGame writes
 * the config, Run wraps RunIn and then deletes the folder, and the status helpers keep the "frame
 * " lines and read named fields out of them. Test parallelization is off for the whole assembly,
 * so xUnit runs every test one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs a scene through the example host, as the README's start command does.</summary>
internal static class Host
{
    /// <summary>
    /// The settings file always sits at this fixed place under the game folder, so NewGame and any
    /// test that rereads or edits the file agree on one path.
    /// </summary>
    public static string ConfigPath(string game) { return Path.Combine(game, "BepInEx", "config", "branedor.sulfur.deadeyeinstinct.cfg"); }

    public static string NewGame(params string[] settings)
    {
        // A new GUID on each call gives every test its own folder, so no run sees another run's
        // settings.
        string game = Path.Combine(Path.GetTempPath(), "deadeye-" + Guid.NewGuid().ToString("N"));
        // Entries are grouped by the text before the first dot. For example "Aim.Mode=HardLock"
        // and "Aim.MagnetPreset=Low" become one "[Aim]" header followed by "Mode = HardLock" and
        // "MagnetPreset = Low". An empty entry would throw in Substring, so callers drop blank
        // entries first.
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(game)));
        // "Section.Key=Value" entries become the settings file a player edited.
        File.WriteAllLines(ConfigPath(game), settings.GroupBy(s => s.Split('.')[0])
            .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Substring(g.Key.Length + 1).Replace("=", " = ")))));
        return game;
    }

    public static List<string> Run(string scene, params string[] settings)
    {
        string game = NewGame(settings);
        // The folder is deleted in finally, so it is removed even when the run throws. Tests that
        // must read the config afterwards call NewGame and RunIn themselves.
        try { return RunIn(game, scene); }
        finally { Directory.Delete(game, true); }
    }

    /// <summary>Each run is a fresh start of the example, so no state outlives it.</summary>
    public static List<string> RunIn(string game, string scene)
    {
        string file = Path.Combine(game, "test.scene");
        File.WriteAllText(file, scene);
        // Only standard output is redirected. The DLL, the scene file and the game folder go in as
        // separate ArgumentList items, so paths that contain spaces stay whole.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string argument in new[] { Path.Combine(AppContext.BaseDirectory, "Example.dll"), file, game }) start.ArgumentList.Add(argument);
        using (Process process = Process.Start(start))
        {
            // Reading to the end before WaitForExit keeps the child from stalling on a full output
            // pipe while the parent waits.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Lines are split on '\n' and any trailing '\r' is trimmed, so the same lines come
            // back whatever line endings the host wrote.
            return output.Split('\n').Select(l => l.TrimEnd('\r')).ToList();
        }
    }

    /// <summary>
    /// The tests index these lines as one status line per frames command in the scene.
    /// </summary>
    public static List<string> Status(List<string> output) { return output.Where(l => l.StartsWith("frame ")).ToList(); }

    public static float Yaw(string status) { return Field(status, "yaw"); }
    public static float Pitch(string status) { return Field(status, "pitch"); }
    public static int Shots(string status) { return (int)Field(status, "shots"); }
    /// <summary>
    /// Part returns the text after the name up to the next '|', trimmed. When the name is absent it
    /// returns an empty string.
    /// </summary>
    public static string Part(string status, string name) { return Regex.Match(status, name + @" ([^|]*)").Groups[1].Value.Trim(); }

    /// <summary>
    /// Takes the first number after the name and parses it with the invariant culture, so '.' is
    /// the decimal point on every machine. A missing field gives an empty string, which float.Parse
    /// rejects with an exception.
    /// </summary>
    private static float Field(string status, string name) { return float.Parse(Regex.Match(status, name + @" (-?[0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture); }
}
