using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Xunit;

// Harmony patches are process-wide, so the plugins load once, as the host loads them, and tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

internal static class Loaded
{
    private static readonly StringWriter Log = new StringWriter();

    static Loaded()
    {
        // Output is redirected before the plugins load, so their load messages land in Log and are
        // kept in LoadLog.
        Console.SetOut(Log);
        Host.LoadPlugins();
        LoadLog = TakeLog();
    }

    internal static string LoadLog { get; }

    internal static Daldevo.SonicThumperCompat.Plugin Compat => Host.Manager.GetComponent<Daldevo.SonicThumperCompat.Plugin>();

    internal static string TakeLog()
    {
        var text = Log.ToString();
        // Clearing after each read means every call returns only what was written since the
        // previous one, so tests call it first to drop earlier output.
        Log.GetStringBuilder().Clear();
        return text;
    }

    // Loads the compatibility plugin again after a test destroyed it.
    internal static void Reload()
    {
        // Unity's == null is also true for a destroyed component, so a plugin that an earlier test
        // destroyed counts as absent and a fresh one is added.
        if (Compat == null) Host.Manager.AddComponent<Daldevo.SonicThumperCompat.Plugin>();
    }

    internal static IEnumerable<string> PatchOwners() => Harmony.GetAllPatchedMethods().SelectMany(method => Harmony.GetPatchInfo(method).Owners);
}
