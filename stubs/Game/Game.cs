// Stand-in for the game's running part: its HUD (a canvas with the ability bar of seven entries), its own
// update of cooldowns and charges behind the mapper, its gameplay input, leaving and entering the world, and
// its two sound systems. The host example and the tests drive this same game.
using System.Collections.Generic;
using System.Globalization;
using ProjectM;
using ProjectM.UI;
using Stunlock.Fmod;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace GameStandIn
{
    public sealed class Game
    {
        public const float FrameSeconds = 1f / 60f;
        public const float EntrySize = 64f;
        public static readonly string[] SlotNames = { "Primary", "WeaponSkill1", "WeaponSkill2", "Travel", "Spell1", "Spell2", "Ultimate" };
        private static readonly string[] Keybinds = { "LMB", "Q", "E", "Space", "R", "C", "T" };

        /// <summary>The ten UI sounds the mod offers, held by the audio system's UI bank.</summary>
        public static readonly string[] UiEvents =
        {
            "event:/UI/Spellbook/UI_Spellbook_Unlock_Spell_Unlocked_CS_OPTIMIZED_STEREO",
            "event:/UI/Spell_Jewel/UI_Spell_Jewel_Equip_OPTIMIZED",
            "event:/UI/Workstation_Lightning_Mega_Rod_Electric/UI_Workstation_Lightning_Mega_Rod_Charging_Light_Increment",
            "event:/UI/Generic/UI_Generic_Important_Select",
            "event:/UI/Trader/UI_Trader_Purchase",
            "event:/UI/Workstation_Jewelcrafting_Table/UI_Workstation_Jewelcrafting_Table_Crafting_Complete_Receive",
            "event:/UI/Workstation_Fusion_Forge/UI_Workstation_Fusion_Forge_Complete_Button",
            "event:/UI/Spell_Jewel/UI_Spell_Jewel_Unequip_OPTIMIZED",
            "event:/UI/Social/UI_Social_Message_Private_Whisper",
            "event:/UI/Social/UI_Social_Clan_Member_Comes_Online",
        };

        private readonly Ability[] _abilities = new Ability[SlotNames.Length];
        /// <summary>Each vanilla entry's icon, kept when the bar is built.</summary>
        private readonly Image[] _iconImages = new Image[SlotNames.Length];
        private readonly Dictionary<int, Sprite> _icons = new();
        private GameObject _bar;

        public Game()
        {
            GameInput.WindowOpen = false;
            CursorController.Set(CursorType.Default);
            Hud = new GameObject("HUDCanvas");
            var canvas = Hud.AddComponent<RectTransform>();
            canvas.pivot = Vector2.zero;
            canvas.sizeDelta = new Vector2(Screen.width, Screen.height);
            float[] cooldowns = { 0.3f, 8f, 12f, 4f, 9f, 7f, 60f };
            int[] charges = { 0, 0, 0, 2, 0, 2, 0 };
            for (int i = 0; i < SlotNames.Length; i++) _abilities[i] = new Ability(1000 + i, cooldowns[i], charges[i]);
            StartSoundSystems();
            Enter();
        }

        public GameObject Hud { get; }
        public AbilityBarParentMapper Mapper { get; private set; }
        /// <summary>What the game's input asked this frame: was it consumed by the UI.</summary>
        public bool InputConsumed { get; private set; }

        public AbilityBarEntry Entry(string slot) => Mapper?._AbilityBarParent.Entries[Index(slot)];

        /// <summary>One frame of game time: the game's update (and every patch on it), then the input frame ends.</summary>
        public void Frame(float seconds = FrameSeconds)
        {
            // Game time moves only through this call here; in Unity the engine advances Time
            // itself each frame.
            Time.Advance(seconds);
            Mapper?.OnUpdate();
            Input.EndFrame();
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++) Frame();
        }

        /// <summary>The player uses the ability in a slot; nothing happens while it is not ready.</summary>
        public void Cast(string slot) => _abilities[Index(slot)].Cast();

        /// <summary>Puts an ability in a slot (hash 0 empties it), ready, with its charges full.</summary>
        public void SetAbility(string slot, int hash, float cooldown, int charges = 0)
            => _abilities[Index(slot)] = new Ability(hash, cooldown, charges);

        public void SetHudVisible(bool visible) => Hud.SetActive(visible);

        /// <summary>Leaving the world stops the mapper, then the bar is gone.</summary>
        public void Leave()
        {
            if (Mapper == null) return;
            Mapper.OnStopRunning();
            Object.Destroy(_bar);
            Mapper = null;
        }

        /// <summary>Entering the world builds a new ability bar and its mapper.</summary>
        public void Enter()
        {
            if (Mapper != null) return;
            _bar = new GameObject("AbilityBarParent");
            var rt = _bar.AddComponent<RectTransform>();
            rt.SetParent(Hud.transform, false);
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0f);
            rt.sizeDelta = new Vector2(SlotNames.Length * (EntrySize + 8f) - 8f, EntrySize);
            rt.anchoredPosition = new Vector2(0f, 20f);
            var parent = _bar.AddComponent<AbilityBarParent>();
            for (int i = 0; i < SlotNames.Length; i++) parent.Entries.Add(BuildEntry(i, rt));
            Mapper = new AbilityBarParentMapper { Game = this, _AbilityBarParent = parent, _AbilityBarParentBinderSystem = new AbilityBarParentBinderSystem() };
        }

        private AbilityBarEntry BuildEntry(int index, RectTransform bar)
        {
            GameObject go = Child("AbilityBarEntry_" + SlotNames[index], bar, EntrySize);
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.anchoredPosition = new Vector2(EntrySize / 2f + index * (EntrySize + 8f), 0f);
            var entry = go.AddComponent<AbilityBarEntry>();
            entry.Alpha = go.AddComponent<CanvasGroup>();
            _iconImages[index] = Child("Icon", rt, EntrySize).AddComponent<Image>();
            entry.CooldownFillImage = Child("CooldownFill", rt, EntrySize).AddComponent<Image>();
            entry.CooldownText = Child("CooldownText", rt, 40f).AddComponent<TextMeshProUGUI>();
            entry.ChargesText = Child("ChargesText", rt, 20f).AddComponent<TextMeshProUGUI>();
            GameObject keybind = Child("KeybindBackground", rt, 24f);
            keybind.AddComponent<Image>();
            var keybindRt = (RectTransform)keybind.transform;
            entry.KeybindImage = Child("KeybindImage", keybindRt, 24f).AddComponent<Image>();
            entry.KeybindModifierImage = Child("KeybindModifierImage", keybindRt, 24f).AddComponent<Image>();
            entry.KeybindModifierImage.enabled = false;
            entry.KeybindText = Child("KeybindText", keybindRt, 24f).AddComponent<TextMeshProUGUI>();
            entry.KeybindText.text = Keybinds[index];
            entry.KeybindText.font = new TMP_FontAsset { name = "HudFont" };
            entry.KeybindComboText = Child("KeybindComboText", keybindRt, 24f).AddComponent<TextMeshProUGUI>();
            return entry;
        }

        private static GameObject Child(string name, RectTransform parent, float size)
        {
            var go = new GameObject(name);
            var rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.sizeDelta = new Vector2(size, size);
            return go;
        }

        /// <summary>The game's own update behind the mapper: input, cooldowns and charges, the binder's data, the vanilla entries.</summary>
        internal void UpdateAbilityBar(AbilityBarParentMapper mapper)
        {
            InputConsumed = GameInput.UIConsumesInput();
            if (!InputConsumed && Input.GetMouseButtonDown(0)) Cast("Primary");

            var data = mapper._AbilityBarParentBinderSystem.Entries;
            for (int i = 0; i < SlotNames.Length; i++)
            {
                if (data.Count <= i) data.Add(new AbilityBarEntry.Data());
                Ability a = _abilities[i];
                a.Tick(Time.unscaledDeltaTime);
                a.Fill(data[i]);
                AbilityBarEntry entry = mapper._AbilityBarParent.Entries[i];
                Image icon = _iconImages[i];
                icon.sprite = a.Hash == 0 ? null : Icon(a.Hash);
                icon.enabled = a.Hash != 0;
                entry.CooldownFillImage.fillAmount = a.Remaining > 0f ? a.Remaining / a.Cooldown : 0f;
                entry.CooldownText.text = a.Remaining > 0f ? Mathf.Ceil(a.Remaining).ToString(CultureInfo.InvariantCulture) : "";
                entry.ChargesText.text = a.MaxCharges > 0 ? a.Charges.ToString(CultureInfo.InvariantCulture) : "";
            }
        }

        internal void StopAbilityBar(AbilityBarParentMapper mapper) => mapper._AbilityBarParentBinderSystem = null;

        private Sprite Icon(int hash)
        {
            if (!_icons.TryGetValue(hash, out Sprite sprite))
                _icons[hash] = sprite = Sprite.Create(new Texture2D(64, 64, TextureFormat.RGBA32, false), new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f));
            sprite.name = "Ability_" + hash;
            return sprite;
        }

        private static int Index(string slot)
        {
            int i = System.Array.IndexOf(SlotNames, slot);
            return i >= 0 ? i : throw new System.ArgumentException($"No slot '{slot}'; slots: {string.Join(", ", SlotNames)}.");
        }

        /// <summary>Two sound systems: music without the UI/SFX banks first, then the audio system with them.</summary>
        private static void StartSoundSystems()
        {
            if (StudioManager.Instances != null)
                for (int i = 0; i < StudioManager.Instances.Count; i++) Object.Destroy(StudioManager.Instances[i].gameObject);
            StudioManager.Instances = new Il2CppSystem.Collections.Generic.List<StudioManager>();
            AddSoundSystem("MusicSystem", new()
            {
                ["bank:/Master"] = new[] { "event:/Master/Snapshot_Menu" },
                ["bank:/Music"] = new[] { "event:/Music/Castle_Theme", "event:/Music/Combat_Theme" },
                ["bank:/Ambience"] = new[] { "event:/Ambience/Forest_Night" },
                ["bank:/Dialogue"] = new[] { "event:/Dialogue/Servant_Greeting" },
            });
            AddSoundSystem("AudioSystem", new()
            {
                ["bank:/Master"] = new[] { "event:/Master/Snapshot_Game" },
                ["bank:/UI"] = UiEvents,
                ["bank:/SFX"] = new[] { "event:/SFX/Abilities/Blood_Rite_Cast", "event:/SFX/Abilities/Veil_Of_Blood_Dash" },
            });
        }

        private static void AddSoundSystem(string name, Dictionary<string, string[]> banks)
        {
            var manager = new GameObject(name).AddComponent<StudioManager>();
            manager.StudioSystem = new FMOD.Studio.System(banks);
            manager.IsInitialized = true;
            StudioManager.Instances.Add(manager);
        }

        /// <summary>A plain cooldown (no charges), or charges that recharge one after another.</summary>
        private sealed class Ability
        {
            public readonly int Hash, MaxCharges;
            public readonly float Cooldown;
            public float Remaining;
            public int Charges;

            public Ability(int hash, float cooldown, int charges)
            {
                Hash = hash;
                Cooldown = cooldown;
                MaxCharges = Charges = charges;
            }

            public void Cast()
            {
                if (Hash == 0) return;
                if (MaxCharges == 0)
                {
                    if (Remaining <= 0f) Remaining = Cooldown;
                    return;
                }
                if (Charges == 0) return;
                if (Charges == MaxCharges) Remaining = Cooldown;
                Charges--;
            }

            /// <summary>A restored charge starts the next recharge with the time left over.</summary>
            public void Tick(float dt)
            {
                if (Remaining <= 0f) return;
                Remaining -= dt;
                if (Remaining > 0f || MaxCharges == 0)
                {
                    Remaining = Mathf.Max(Remaining, 0f);
                    return;
                }
                Charges++;
                Remaining = Charges < MaxCharges ? Remaining + Cooldown : 0f;
            }

            public void Fill(AbilityBarEntry.Data data)
            {
                data.AbilityId.GuidHash = Hash;
                data.RemainingCooldown = Hash == 0 ? 0f : Remaining;
                data.MaxCooldown = Cooldown;
                data.Charges = MaxCharges > 0 ? Charges : null;
                data.ChargeTimeFill = MaxCharges > 0 && Charges < MaxCharges ? 1f - Remaining / Cooldown : null;
            }
        }
    }
}
