// Stand-in for the TaleSpire game: dice URLs (LocalConnectionManager) and the dice tray that throws them.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

public static class LocalConnectionManager
{
    // talespire://dice/<escaped name>:<roll>, e.g. talespire://dice/Attack:1d20+5; loads the dice into the tray.
    public static void ProcessTaleSpireUrl(string url)
    {
        const string prefix = "talespire://dice/";
        int colon = url.LastIndexOf(':');
        if (!url.StartsWith(prefix) || colon < prefix.Length) throw new ArgumentException("not a dice URL: " + url);
        string roll = url.Substring(colon + 1).ToLowerInvariant();
        if (!UIDiceTray.Valid.IsMatch(roll)) throw new FormatException("not a dice roll: " + roll);
        GUIManager.DiceTray.Loaded = (Uri.UnescapeDataString(url.Substring(prefix.Length, colon - prefix.Length)), roll);
    }
}

public static class GUIManager { public static UIDiceTray DiceTray { get; internal set; } }

public class UIDiceTray
{
    internal static readonly Regex Valid = new Regex(@"^(\d*d\d+|\d+)([+-](\d*d\d+|\d+))*$");
    static readonly Regex Term = new Regex(@"([+-]?)(?:(\d*)d(\d+)|(\d+))");
    static readonly Random Rng = new Random();

    // The dice waiting in the tray (null: none) and every throw so far.
    public (string Name, string Roll)? Loaded;
    public readonly List<(string Name, string Roll, int Total, bool GmOnly)> Rolls = new List<(string, string, int, bool)>();

    public void SpawnDice() => Throw(false);
    public void SpawnGMDice() => Throw(true);

    /// <summary>
    /// The total is drawn at once from System.Random, while in TaleSpire the tray spawns dice that
    /// roll on the table and give their result later.
    /// </summary>
    void Throw(bool gmOnly)
    {
        if (Loaded == null) throw new InvalidOperationException("no dice in the tray");
        int total = 0;
        foreach (Match m in Term.Matches(Loaded.Value.Roll))
        {
            int v = 0;
            if (m.Groups[3].Success)
                for (int i = 0, n = m.Groups[2].Length > 0 ? int.Parse(m.Groups[2].Value) : 1; i < n; i++)
                    v += Rng.Next(1, int.Parse(m.Groups[3].Value) + 1);
            else v = int.Parse(m.Groups[4].Value);
            total += m.Groups[1].Value == "-" ? -v : v;
        }
        Rolls.Add((Loaded.Value.Name, Loaded.Value.Roll, total, gmOnly));
        Loaded = null;
    }
}
