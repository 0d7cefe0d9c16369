/*
 * Resolves an FMOD event path on the game's initialized StudioManagers and starts it as a
 * one-shot, and can also write every loaded event path to a text file. Play gets its managers from
 * a cache that is rebuilt every ten seconds, or sooner when a cached manager is gone. The rebuild
 * ranks systems holding the UI or SFX bank first, then by bank count. After a success, Play
 * remembers the path, manager pointer and GUID, so a repeat of the same path can skip resolution.
 * Warnings go through LogOnce, so a repeating problem is reported a single time per key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using FMOD;
using FMOD.Studio;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Stunlock.Fmod;
using UnityEngine;

namespace VampireAuras;

/// <summary>
/// Plays a custom sound when scripted auras turn to "Ready" by starting a one shot through the
/// game's own FMOD sound systems: the event path is resolved on a system that holds it, the result
/// is cached, and the started instance is released right away, so the sound plays on by itself.
/// </summary>
internal static class ReadySound
{
    /// <summary>
    /// Returns a new list, so the caller can sort it freely; null entries and managers not yet
    /// initialized are skipped, and a null Instances list gives an empty list.
    /// </summary>
    private static System.Collections.Generic.List<Stunlock.Fmod.StudioManager> InitializedManagers()
    {
        var list = new System.Collections.Generic.List<Stunlock.Fmod.StudioManager>();
        Il2CppSystem.Collections.Generic.List<Stunlock.Fmod.StudioManager>? instances = Stunlock.Fmod.StudioManager.Instances;
        if (instances == null) return list;
        for (int i = 0; i < instances.Count; i++)
        {
            Stunlock.Fmod.StudioManager? manager = instances[i];
            if (manager != null && manager.IsInitialized)
                list.Add(manager);
        }

        return list;
    }

    /// <summary>
    /// The same path variable is passed to every getPath call, and a null result is stored as an
    /// empty string. If reading fails partway, the paths gathered so far are returned and the
    /// failure is logged once under the shared key "banks".
    /// </summary>
    private static System.Collections.Generic.List<string> BankPaths(Stunlock.Fmod.StudioManager manager)
    {
        var paths = new System.Collections.Generic.List<string>();
        string? path = null;
        try
        {
            manager.StudioSystem.getBankList(out Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<FMOD.Studio.Bank> banks);
            int count = banks != null ? banks.Length : 0;
            for (int i = 0; i < count; i++)
            {
                banks![i].getPath(ref path);
                paths.Add(path ?? "");
            }
        }
        catch (Exception ex)
        {
            LogOnce("banks", $"Ready sound: could not read the loaded banks ({ex.GetType().Name}: {ex.Message}).");
        }

        return paths;
    }

    /// <summary>
    /// The match is exact but ignores case: "bank:/ui" counts, while "bank:/UI_extra" does not.
    /// </summary>
    private static bool IsAudioManager(System.Collections.Generic.List<string> bankPaths)
    {
        // A system holding the UI or SFX bank is the game's audio system.
        foreach (string path in bankPaths)
            if (path.Equals("bank:/UI", StringComparison.OrdinalIgnoreCase)
                || path.Equals("bank:/SFX", StringComparison.OrdinalIgnoreCase))
                return true;
        return false;
    }

    /// <summary>
    /// Each manager's bank list is read once and kept by native pointer, so the sort comparer below
    /// reuses it instead of querying FMOD again. Example: A (audio, 2 banks), B (not audio, 10
    /// banks) and C (audio, 5 banks) sort as C, A, B. The sort is not stable, so managers tied on
    /// both keys may come out in any order.
    /// </summary>
    private static System.Collections.Generic.List<Stunlock.Fmod.StudioManager> ManagersAudioFirst(out bool audioFound)
    {
        System.Collections.Generic.List<Stunlock.Fmod.StudioManager> all = InitializedManagers();
        var banks = new System.Collections.Generic.Dictionary<nint, System.Collections.Generic.List<string>>();
        foreach (Stunlock.Fmod.StudioManager manager in all)
            banks[manager.Pointer] = BankPaths(manager);
        audioFound = false;
        foreach (Stunlock.Fmod.StudioManager manager in all)
            if (IsAudioManager(banks[manager.Pointer]))
            {
                audioFound = true;
                break;
            }

        // Audio systems go first, then the ones with the most banks.
        all.Sort((a, b) =>
        {
            // The operands are swapped (b before a) so that true sorts before false, and a larger
            // bank count sorts first.
            int audio = IsAudioManager(banks[b.Pointer]).CompareTo(IsAudioManager(banks[a.Pointer]));
            return audio != 0 ? audio : banks[b.Pointer].Count.CompareTo(banks[a.Pointer].Count);
        });

        // The chosen system's banks are logged only on the first call that finds any manager.
        if (!_loggedAudioSelection && all.Count > 0)
        {
            _loggedAudioSelection = true;
            VampireAurasPlugin.Log.LogInfo(
                $"Ready sound: {all.Count} sound system(s); preferred one has banks: " +
                $"{string.Join(", ", banks[all[0].Pointer])}{(audioFound ? "" : " (no UI/SFX bank found)")}.");
        }

        return all;
    }

    /// <summary>
    /// The cached ranking and the unscaled time until which it is trusted.
    /// </summary>
    private static System.Collections.Generic.List<Stunlock.Fmod.StudioManager>? _cachedManagers;
    private static float _cachedManagersUntil;
    private const float ManagerCacheSeconds = 10f;

    /// <summary>
    /// A refresh happens when there is no cache, it has expired, or any cached manager is null, has
    /// a zero pointer or is no longer initialized. An empty result expires immediately, so the next
    /// call retries. Example: a non-empty list built at 5 s stays valid until 15 s.
    /// </summary>
    private static System.Collections.Generic.List<Stunlock.Fmod.StudioManager> CachedManagersAudioFirst()
    {
        float now = UnityEngine.Time.unscaledTime;
        bool refresh = _cachedManagers == null || now >= _cachedManagersUntil;
        if (!refresh)
            foreach (Stunlock.Fmod.StudioManager? manager in _cachedManagers!)
                if (manager == null || manager.Pointer == IntPtr.Zero || !manager.IsInitialized)
                {
                    refresh = true;
                    break;
                }

        if (refresh)
        {
            _cachedManagers = ManagersAudioFirst(out _);
            _cachedManagersUntil = _cachedManagers!.Count > 0 ? now + ManagerCacheSeconds : now;
        }

        return _cachedManagers!;
    }

    /// <summary>
    /// Remember the last successful path, its manager's pointer and its GUID, and whether the
    /// system choice has been logged.
    /// </summary>
    private static string? _cachedPath;
    private static nint _cachedManager = IntPtr.Zero;
    private static FMOD.GUID _cachedGuid;
    private static bool _loggedAudioSelection;

    /// <summary>
    /// Returns true only when an instance was started. The path is trimmed first, so surrounding
    /// spaces do not defeat the cached-path match. If the cached manager cannot start the cached
    /// GUID, the full search below still runs.
    /// </summary>
    internal static bool Play(string path, float volume)
    {
        if (string.IsNullOrWhiteSpace(path)) return false;
        path = path.Trim();
        try
        {
            System.Collections.Generic.List<Stunlock.Fmod.StudioManager> managers = CachedManagersAudioFirst();
            if (managers.Count == 0)
            {
                LogOnce("fmod", "Ready sound: the game's sound system is not ready.");
                return false;
            }

            // Try the system that played this path last time first.
            if (path == _cachedPath && _cachedManager != IntPtr.Zero)
                foreach (Stunlock.Fmod.StudioManager manager in managers)
                    if (manager.Pointer == _cachedManager && TryStart(manager, _cachedGuid, volume))
                        return true;

            foreach (Stunlock.Fmod.StudioManager manager in managers)
            {
                FMOD.GUID guid;
                try
                {
                    // A lookup that throws or yields a GUID this system does not hold just moves
                    // on to the next manager.
                    guid = manager.PathToGUID(path);
                    if (!manager.HasGUIDInSystem(guid))
                        continue;
                }
                catch (Exception)
                {
                    continue;
                }

                if (TryStart(manager, guid, volume))
                {
                    _cachedPath = path;
                    _cachedManager = manager.Pointer;
                    _cachedGuid = guid;
                    return true;
                }
            }

            // The key includes the path, so each missing path is warned about once.
            LogOnce("notfound:" + path,
                $"Ready sound: '{path}' was not found in any sound system. Check [3.4 Ready Sound] (a CustomEvent must start with event:/).");
            return false;
        }
        catch (Exception ex)
        {
            LogOnce("play:" + path, $"Ready sound: '{path}' could not be played ({ex.GetType().Name}: {ex.Message}).");
            return false;
        }
    }

    /// <summary>
    /// Returns false only when no instance can be created. Volume is clamped to 0..1, so 1.5 plays
    /// at 1 and -0.2 at 0.
    /// </summary>
    private static bool TryStart(Stunlock.Fmod.StudioManager manager, FMOD.GUID guid, float volume)
    {
        FMOD.Studio.EventInstance instance = default;
        if (!manager.TryCreateInstance(guid, ref instance))
            return false;
        instance.setVolume(Math.Max(0f, Math.Min(1f, volume)));
        instance.start();
        instance.release(); // the sound keeps playing; FMOD frees the instance when it is done
        return true;
    }

    private const string DumpFileName = "VampireAuras_SoundEvents.txt";
    private const float DumpWaitForAudioSeconds = 60f;

    /// <summary>
    /// A negative value means no sound system has been seen yet; the minute of waiting counts from
    /// the first call that finds one.
    /// </summary>
    private static float _dumpFirstTry = -1f;

    private static bool _dumped;
    private static float _nextDumpCheck;

    /// <summary>
    /// Writes every event of every loaded sound system, once, to BepInEx/VampireAuras_SoundEvents.txt,
    /// for writing custom event paths. It checks at most once per second and waits up to a minute
    /// for the audio system (UI/SFX banks) before dumping without it.
    /// </summary>
    internal static bool TryDumpEvents()
    {
        // Returns true once the work is finished, failed or disabled; false means the caller
        // should try again later. Example: systems first seen at 3 s with no UI/SFX bank delay the
        // dump until 63 s unless one appears sooner.
        if (_dumped || !AuraConfig.DumpSoundEvents.Value) return true;
        float now = UnityEngine.Time.unscaledTime;
        if (now < _nextDumpCheck) return false;
        _nextDumpCheck = now + 1f;
        try
        {
            System.Collections.Generic.List<Stunlock.Fmod.StudioManager> managers = ManagersAudioFirst(out bool audioFound);
            if (managers.Count == 0) return false;
            if (_dumpFirstTry < 0f) _dumpFirstTry = now;
            if (!audioFound && now - _dumpFirstTry < DumpWaitForAudioSeconds) return false;

            var lines = new System.Collections.Generic.List<string>();
            int eventCount = 0;
            // These buffers are reused by ref across every bank and event in the loop.
            string? bankPath = null;
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<FMOD.Studio.EventDescription>? eventDescriptions = null;
            string? eventPath = null;
            for (int m = 0; m < managers.Count; m++)
            {
                Stunlock.Fmod.StudioManager manager = managers[m];
                System.Collections.Generic.List<string> banks = BankPaths(manager);
                var events = new System.Collections.Generic.List<string>();
                // The bank list is fetched again here to enumerate events. The paths from
                // BankPaths are used only for the header line.
                manager.StudioSystem.getBankList(out Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<FMOD.Studio.Bank> allBanks);
                int bankCount = allBanks != null ? allBanks.Length : 0;
                for (int b = 0; b < bankCount; b++)
                {
                    FMOD.Studio.Bank bank = allBanks![b];
                    bank.getPath(ref bankPath);
                    bank.getEventList(ref eventDescriptions);
                    int count = eventDescriptions != null ? eventDescriptions.Length : 0;
                    for (int i = 0; i < count; i++)
                    {
                        eventDescriptions![i].getPath(ref eventPath);
                        if (!string.IsNullOrEmpty(eventPath))
                            events.Add(eventPath + "    [" + bankPath + "]");
                    }
                }

                // Each system's lines read "path    [bank]", sorted ignoring case, under a header
                // with the system's rank, event count and banks.
                events.Sort(StringComparer.OrdinalIgnoreCase);
                eventCount += events.Count;
                lines.Add($"===== Sound system {m + 1} of {managers.Count}{(IsAudioManager(banks) ? " (audio: UI/SFX banks)" : "")}: {events.Count} events, banks: {string.Join(", ", banks)}");
                lines.AddRange(events);
                lines.Add("");
            }

            string file = Path.Combine(Paths.BepInExRootPath, DumpFileName);
            File.WriteAllLines(file, lines);
            _dumped = true;
            VampireAurasPlugin.Log.LogInfo($"Sound events dumped: {eventCount} events from {managers.Count} sound system(s){(audioFound ? "" : ", audio system not found")} to {file}");
            return true;
        }
        catch (Exception ex)
        {
            // A failure also counts as done, so the dump is never retried and the warning appears
            // once.
            _dumped = true;
            VampireAurasPlugin.Log.LogWarning($"Sound event dump failed: {ex.GetType().Name}: {ex.Message}");
            return true;
        }
    }

    /// <summary>
    /// Warnings are deduplicated by key in a static set that is never cleared, so each key is
    /// logged at most once.
    /// </summary>
    private static void LogOnce(string key, string message)
    {
        if (LoggedProblems.Add(key))
            VampireAurasPlugin.Log.LogWarning(message);
    }

    private static readonly System.Collections.Generic.HashSet<string> LoggedProblems =
        new System.Collections.Generic.HashSet<string>();
}
