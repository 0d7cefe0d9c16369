// Stand-in for FMOD Studio, the game's sound library (a sound device: nothing is heard). A system holds banks,
// a bank holds event paths, a GUID is derived from its path, and starting an instance prints
// "[sound] <path> volume <v>" and counts the play.
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace FMOD
{
    public struct GUID
    {
        public int Data1, Data2, Data3, Data4;

        /// <summary>The same path gives the same GUID in every system.</summary>
        public static GUID FromPath(string path)
        {
            byte[] hash = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(path));
            return new GUID
            {
                Data1 = System.BitConverter.ToInt32(hash, 0), Data2 = System.BitConverter.ToInt32(hash, 4),
                Data3 = System.BitConverter.ToInt32(hash, 8), Data4 = System.BitConverter.ToInt32(hash, 12),
            };
        }
    }
}

namespace FMOD.Studio
{
    public struct System
    {
        private readonly List<Bank> _banks;

        /// <summary>A system with its banks: bank path, then the event paths it holds.</summary>
        public System(Dictionary<string, string[]> banks)
            => _banks = banks.Select(b => new Bank(b.Key, b.Value)).ToList();

        /// <summary>Every play started through any system, in order.</summary>
        public static List<(string Path, float Volume)> Plays { get; } = new();

        public void getBankList(out Il2CppStructArray<Bank> array) => array = new Il2CppStructArray<Bank>(_banks.ToArray());

        internal bool Holds(GUID guid, out string path)
        {
            path = _banks.SelectMany(b => b.Events).FirstOrDefault(e => GUID.FromPath(e).Equals(guid));
            return path != null;
        }
    }

    public struct Bank
    {
        private readonly string _path;
        internal readonly string[] Events;

        internal Bank(string path, string[] events)
        {
            _path = path;
            Events = events;
        }

        public void getPath(ref string path) => path = _path;

        public void getEventList(ref Il2CppStructArray<EventDescription> array)
            => array = new Il2CppStructArray<EventDescription>(Events.Select(e => new EventDescription(e)).ToArray());
    }

    public struct EventDescription
    {
        private readonly string _path;

        internal EventDescription(string path) => _path = path;

        public void getPath(ref string path) => path = _path;
    }

    public struct EventInstance
    {
        private readonly Handle _handle;

        internal EventInstance(string path) => _handle = new Handle { Path = path, Volume = 1f };

        public void setVolume(float volume) => _handle.Volume = volume;

        public void start()
        {
            if (_handle.Released) throw new global::System.InvalidOperationException("FMOD: invalid handle (instance released).");
            System.Plays.Add((_handle.Path, _handle.Volume));
            global::System.Console.WriteLine($"[sound] {_handle.Path} volume {_handle.Volume.ToString("0.###", global::System.Globalization.CultureInfo.InvariantCulture)}");
        }

        /// <summary>A started one-shot plays on by itself; the handle is no longer valid.</summary>
        public void release() => _handle.Released = true;

        private sealed class Handle
        {
            public string Path;
            public float Volume;
            public bool Released;
        }
    }
}
