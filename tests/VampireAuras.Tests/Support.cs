using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameStandIn;
using ProjectM.UI;
using UnityEngine;
using Xunit;

// The mod keeps its state in statics, as a plug-in loaded once per game does: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VampireAuras.Tests;

/// <summary>The host example, started as a player starts it, with a script; returns what it printed.</summary>
internal static class HostRun
{
    internal static string Run(string dir, string script, params string[] flags)
    {
        string scriptFile = Path.Combine(dir, "script.txt");
        File.WriteAllText(scriptFile, script);
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        foreach (string flag in flags) start.ArgumentList.Add(flag);
        start.ArgumentList.Add("--dir");
        start.ArgumentList.Add(dir);
        start.ArgumentList.Add(scriptFile);
        using Process host = Process.Start(start)!;
        string output = host.StandardOutput.ReadToEnd() + host.StandardError.ReadToEnd();
        host.WaitForExit();
        Assert.True(host.ExitCode == 0, output);
        return output;
    }
}

/// <summary>
/// The game stand-in in this process with the plug-in loaded through the chainloader stand-in, in a
/// game folder of its own whose config files may be written first; the log is captured.
/// </summary>
internal sealed class World : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new();

    internal World(string config = "", string layout = "", string product = "VRising")
    {
        Dir = Directory.CreateTempSubdirectory("vampireauras").FullName;
        Paths.SetGameRoot(Dir);
        if (config != "") File.WriteAllText(ConfigPath, config);
        if (layout != "") File.WriteAllText(Path.Combine(Paths.ConfigPath, AuraConfig.LayoutFileName), layout);
        Console.SetOut(_log);
        Application.productName = product;
        Game = new Game();
        Plugin = new IL2CPPChainloader().LoadPlugin(typeof(VampireAurasPlugin).Assembly);
    }

    internal string Dir { get; }
    internal Game Game { get; }
    internal BasePlugin Plugin { get; }
    internal string ConfigPath => Path.Combine(Paths.ConfigPath, VampireAurasPlugin.PluginGUID + ".cfg");
    internal string Log => _log.ToString();

    /// <summary>The Aura of a slot on the HUD, null when there is none.</summary>
    internal AbilityBarEntry Aura(string key)
        => Game.Hud.GetComponentsInChildren<AbilityBarEntry>(true).SingleOrDefault(e => e.name == "VampireAura_" + key);

    internal static T Part<T>(Component aura, string name) where T : Component
        => aura.GetComponentsInChildren<T>(true).Single(c => c.name == name);

    /// <summary>The keys go down together for one frame.</summary>
    internal void Press(params KeyCode[] keys)
    {
        foreach (KeyCode key in keys) UnityEngine.Input.SetKey(key, true);
        Game.Frame();
        foreach (KeyCode key in keys) UnityEngine.Input.SetKey(key, false);
    }

    public void Dispose()
    {
        Plugin.Unload();
        Application.productName = "VRising";
        Console.SetOut(_console);
        Directory.Delete(Dir, true);
    }
}
