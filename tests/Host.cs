using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Runs a scene through the example host, as the README's start command does.</summary>
internal static class Host
{
    public static string ConfigPath(string game) { return Path.Combine(game, "BepInEx", "config", "branedor.sulfur.deadeyeinstinct.cfg"); }

    public static string NewGame(params string[] settings)
    {
        string game = Path.Combine(Path.GetTempPath(), "deadeye-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(game)));
        // "Section.Key=Value" entries become the settings file a player edited.
        File.WriteAllLines(ConfigPath(game), settings.GroupBy(s => s.Split('.')[0])
            .SelectMany(g => new[] { "[" + g.Key + "]" }.Concat(g.Select(s => s.Substring(g.Key.Length + 1).Replace("=", " = ")))));
        return game;
    }

    public static List<string> Run(string scene, params string[] settings) { return RunIn(NewGame(settings), scene); }

    public static List<string> RunIn(string game, string scene)
    {
        TextWriter previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { new Scene(game).Run(scene.Split('\n')); }
        finally { Console.SetOut(previous); }
        return output.ToString().Split('\n').Select(l => l.TrimEnd('\r')).ToList();
    }

    public static List<string> Status(List<string> output) { return output.Where(l => l.StartsWith("frame ")).ToList(); }

    public static float Yaw(string status) { return Field(status, "yaw"); }
    public static float Pitch(string status) { return Field(status, "pitch"); }
    public static int Shots(string status) { return (int)Field(status, "shots"); }
    public static string Part(string status, string name) { return Regex.Match(status, name + @" ([^|]*)").Groups[1].Value.Trim(); }

    private static float Field(string status, string name) { return float.Parse(Regex.Match(status, name + @" (-?[0-9.]+)").Groups[1].Value, CultureInfo.InvariantCulture); }
}
