// The host example: does the loader's part (roots BepInEx's paths, loads the plug-in through the chainloader
// stand-in) and the player's part (keys, mouse, casts, HUD, windows) on the game stand-in, one command a line
// from a script or standard input, and prints what the screen shows.
// Usage: [--server] [--dir DIR] [--plugin NAME]... [SCRIPT]
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using GameStandIn;
using ProjectM;
using ProjectM.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VampireAuras;

string dir = "game", script = null;
bool server = false;
var otherPlugins = new System.Collections.Generic.List<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] == "--server") server = true;
    else if (args[i] == "--dir") dir = args[++i];
    else if (args[i] == "--plugin") otherPlugins.Add(args[++i]);
    else script = args[i];
}

// Unity's Application.productName can only be read; this stub lets the host set it to the client
// or server name.
Application.productName = server ? "VRisingServer" : "VRising";
Paths.SetGameRoot(dir);
var game = new Game();
var chainloader = new IL2CPPChainloader();
// Other plug-ins the loader has loaded before this one: only their place in its list.
foreach (string name in otherPlugins) chainloader.Plugins[name] = new PluginInfo { Metadata = new BepInPlugin(name, name, "1.0.0") };
BasePlugin plugin = chainloader.LoadPlugin(typeof(VampireAurasPlugin).Assembly);

TextReader input = script != null ? File.OpenText(script) : Console.In;
string line;
while ((line = input.ReadLine()) != null)
{
    string[] words = line.Split('#')[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    Console.WriteLine("> " + string.Join(' ', words));
    if (words[0] == "quit") break;
    try
    {
        Run(words);
    }
    catch (Exception ex) when (ex is FormatException or ArgumentException or IndexOutOfRangeException)
    {
        Console.WriteLine($"! {ex.Message}");
    }
}
plugin.Unload();

void Run(string[] w)
{
    float F(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    switch (w[0])
    {
        case "frames": game.Frames(w.Length > 1 ? int.Parse(w[1]) : 1); break;
        case "press":
            KeyCode[] keys = w.Skip(1).Select(Enum.Parse<KeyCode>).ToArray();
            // Unity's Input cannot set keys, buttons, mouse position or wheel; these stub setters
            // let the script act as the player.
            foreach (KeyCode k in keys) UnityEngine.Input.SetKey(k, true);
            game.Frame();
            foreach (KeyCode k in keys) UnityEngine.Input.SetKey(k, false);
            break;
        case "hold": UnityEngine.Input.SetKey(Enum.Parse<KeyCode>(w[1]), true); break;
        case "release": UnityEngine.Input.SetKey(Enum.Parse<KeyCode>(w[1]), false); break;
        case "mouse": UnityEngine.Input.mousePosition = new Vector3(F(1), F(2)); break;
        case "button": UnityEngine.Input.SetMouseButton(int.Parse(w[1]), w[2] == "down"); break;
        case "wheel": UnityEngine.Input.mouseScrollDelta = new Vector2(0f, F(1)); break;
        case "cast": game.Cast(w[1]); break;
        case "ability": game.SetAbility(w[1], int.Parse(w[2]), F(3), w.Length > 4 ? int.Parse(w[4]) : 0); break;
        case "hud": game.SetHudVisible(w[1] == "show"); break;
        case "inventory": GameInput.WindowOpen = w[1] == "open"; break;
        case "cursor": CursorController.Set(Enum.Parse<CursorType>(w[1])); break;
        case "leave": game.Leave(); break;
        case "enter": game.Enter(); break;
        case "screen": PrintScreen(); break;
        default: throw new ArgumentException($"unknown command '{w[0]}'");
    }
}

void PrintScreen()
{
    Console.WriteLine($"--- screen at {UnityEngine.Time.unscaledTime:F2} s ---");
    foreach (AbilityBarEntry aura in game.Hud.GetComponentsInChildren<AbilityBarEntry>(true).Where(e => e.name.StartsWith("VampireAura_")))
    {
        float alpha = aura.gameObject.activeInHierarchy ? aura.Alpha.alpha : 0f;
        Image icon = Find<Image>(aura, "Icon");
        Console.WriteLine($"aura {aura.name["VampireAura_".Length..]}: alpha {alpha:F2} at {aura.transform.position} scale {aura.transform.localScale.x:F2}"
            + $" | icon {(icon.enabled && icon.sprite != null ? icon.sprite.name : "-")}"
            + $" | cooldown {Text(aura.CooldownText)} fill {(aura.CooldownFillImage.enabled ? aura.CooldownFillImage.fillAmount.ToString("F2") : "hidden")}"
            + $" | charges {Text(aura.ChargesText)} | keybind {Text(aura.KeybindText)}{(Find<Image>(aura, "KeybindBackground").enabled ? "" : " (no background)")}"
            + $" | glow {Effect(Find<Image>(aura, "VampireAura_Glow"))}"
            + $" | flash {(Find<Image>(aura, "Ray0").enabled ? "star " + Effect(Find<Image>(aura, "Ray0")) : Effect(Find<Image>(aura, "VampireAura_Flash")))}"
            + $" | overlay {Effect(Find<Image>(aura, "VampireAura_EditOverlay"))}"
            + $" | label {(Find<TextMeshProUGUI>(aura, "VampireAura_Label") is { } label && label.gameObject.activeInHierarchy ? label.text : "off")}");
    }
    TextMeshProUGUI help = game.Hud.GetComponentsInChildren<TextMeshProUGUI>(false).FirstOrDefault(t => t.transform.parent?.name == "VampireAuras_EditHelp");
    if (help != null) Console.WriteLine($"help: {help.text.Replace("\n", " / ")}");
    Console.WriteLine($"cursor: {CursorController.Current} ({(UnityEngine.Cursor.visible ? "visible" : "hidden")}, lock {UnityEngine.Cursor.lockState})");
    Console.WriteLine($"game input: {(game.InputConsumed ? "consumed" : "free")}");
}

static T Find<T>(Component root, string name) where T : Component
    => root.GetComponentsInChildren<T>(true).FirstOrDefault(c => c.name == name);

static string Text(TextMeshProUGUI text) => text.enabled ? $"\"{text.text}\"" : "hidden";

static string Effect(Image image)
    => image.enabled ? $"{image.color} {image.sprite?.name ?? "plain"} {((RectTransform)image.transform).rect.width:F0}x{((RectTransform)image.transform).rect.height:F0}" : "off";
