// Stand-in for the game's own types (ProjectM, ProjectM.UI, Stunlock.Fmod): the ability bar, its data and its
// mapper, the cursor requests, the game's question whether the UI consumed its input, and the sound systems.
// A game: a plain stand-in, driven by GameStandIn.Game.
using System.Runtime.CompilerServices;
using FMOD;
using FMOD.Studio;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ProjectM
{
    public enum CursorType { Default, Interact, Attack, Build }

    public static class CursorController
    {
        /// <summary>The cursor in force.</summary>
        public static CursorType Current { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Set(CursorType type) => Current = type;
    }

    public static class GameInput
    {
        /// <summary>A window such as the inventory is open and takes the input.</summary>
        public static bool WindowOpen { get; set; }

        /// <summary>Asked before the game acts on gameplay input (attack, camera zoom).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool UIConsumesInput() => WindowOpen;
    }
}

namespace ProjectM.UI
{
    public struct AbilityGuid
    {
        public int GuidHash;
    }

    public sealed class AbilityBarEntry : MonoBehaviour
    {
        public CanvasGroup Alpha;
        public Image CooldownFillImage;
        public TextMeshProUGUI CooldownText;
        public TextMeshProUGUI ChargesText;
        public Image KeybindImage;
        public Image KeybindModifierImage;
        public TextMeshProUGUI KeybindText;
        public TextMeshProUGUI KeybindComboText;

        public sealed class Data
        {
            public AbilityGuid AbilityId;
            public float RemainingCooldown;
            public float MaxCooldown;
            public int? Charges;
            public float? ChargeTimeFill;
        }
    }

    public sealed class AbilityBarParent : MonoBehaviour
    {
        public Il2CppSystem.Collections.Generic.List<AbilityBarEntry> Entries = new();
    }

    public sealed class AbilityBarParentBinderSystem
    {
        public Il2CppSystem.Collections.Generic.List<AbilityBarEntry.Data> Entries = new();
    }

    public sealed class AbilityBarParentMapper
    {
        internal GameStandIn.Game Game;
        public AbilityBarParent _AbilityBarParent;
        public AbilityBarParentBinderSystem _AbilityBarParentBinderSystem;

        /// <summary>The game's own update of its ability bar.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUpdate() => Game.UpdateAbilityBar(this);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnStopRunning() => Game.StopAbilityBar(this);
    }
}

namespace Stunlock.Fmod
{
    public sealed class StudioManager : MonoBehaviour
    {
        public static Il2CppSystem.Collections.Generic.List<StudioManager> Instances { get; set; }

        public bool IsInitialized { get; set; }
        public FMOD.Studio.System StudioSystem { get; set; }

        public GUID PathToGUID(string path) => GUID.FromPath(path);
        public bool HasGUIDInSystem(GUID guid) => StudioSystem.Holds(guid, out _);

        public bool TryCreateInstance(GUID guid, ref EventInstance instance)
        {
            if (!StudioSystem.Holds(guid, out string path)) return false;
            instance = new EventInstance(path);
            return true;
        }
    }
}
