using System;
using System.Globalization;
using System.IO;
using System.Linq;
using SyteVex.Monster;
using SyteVex.Monster.Demo;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// The start: registers the build list, opens the first scene (or the one named on the command
/// line), then runs typed commands in frames of 1/60 s and prints what the screen would show.
/// </summary>
public static class Program
{
    public const float Frame = 1f / 60f;

    public static int Main(string[] args)
    {
        CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Scenes.Register();
        if (args.Length > 0 && SceneUtility.GetBuildIndexByScenePath(args[0]) < 0)
        {
            Console.Error.WriteLine($"{args[0]} is not in the build list.");
            return 1;
        }
        EngineHost.Start(args.Length > 0 ? args[0] : null);
        Console.Write(Status());
        string line;
        while (!EngineHost.HasQuit && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;
            Console.WriteLine($"> {line}");
            string error = Run(line);
            if (error != null)
                Console.WriteLine(error);
            Console.Write(Status());
        }
        if (EngineHost.HasQuit)
            Console.WriteLine("the game quit");
        return 0;
    }

    public static void Wait(float seconds)
    {
        for (int frame = Mathf.RoundToInt(seconds / Frame); frame > 0 && !EngineHost.HasQuit; frame--)
            EngineHost.Step(Frame);
    }

    /// <summary>Runs one command; returns why it could not run, or null.</summary>
    public static string Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        float Number(int index) => float.Parse(words[index], CultureInfo.InvariantCulture);
        try
        {
            switch (words[0])
            {
                case "wait":
                    Wait(Number(1));
                    return null;
                case "hold":
                    // Keys joined by + are held together, as for a crouched or sprinting walk.
                    var keys = words[1].Split('+');
                    foreach (var key in keys)
                        EngineHost.SetKey(key, true);
                    Wait(Number(2));
                    foreach (var key in keys)
                        EngineHost.SetKey(key, false);
                    return null;
                case "press":
                    EngineHost.SetKey(words[1], true);
                    Wait(Frame);
                    EngineHost.SetKey(words[1], false);
                    Wait(Frame);
                    return null;
                case "look":
                    EngineHost.MoveMouse(Number(1), Number(2));
                    Wait(Frame);
                    return null;
                case "click":
                case "hover":
                case "leave":
                    var target = Find<Transform>(string.Join(' ', words.Skip(1)))?.gameObject;
                    if (target == null)
                        return $"no UI object named '{string.Join(' ', words.Skip(1))}'";
                    if (words[0] == "click") EngineHost.Click(target);
                    else if (words[0] == "hover") EngineHost.PointerEnter(target);
                    else EngineHost.PointerExit(target);
                    Wait(Frame);
                    return null;
                case "status":
                    return null;
            }
        }
        catch (Exception exception) when (exception is FormatException or IndexOutOfRangeException or ArgumentException)
        {
            return $"cannot read '{line}': {exception.Message}";
        }
        return $"unknown command '{words[0]}' (wait, hold, press, look, click, hover, leave, status)";
    }

    static T Find<T>(string name) where T : Component =>
        UnityEngine.Object.FindObjectsByType<T>().FirstOrDefault(component => component.name == name);

    static string V(Vector3 value) => $"({value.x:0.00}, {value.y:0.00}, {value.z:0.00})";
    static string C(Color value) => $"({value.r:0.00}, {value.g:0.00}, {value.b:0.00}, {value.a:0.00})";

    /// <summary>What the screen and the scripts' public state would show now.</summary>
    public static string Status()
    {
        var text = new StringWriter();
        var scene = SceneManager.GetActiveScene();
        text.WriteLine($"[{scene.name} t={Time.time:0.00}s]");
        if (scene.path == Scenes.Menu)
            MenuStatus(text);
        else if (scene.path == Scenes.Night)
            NightStatus(text);
        else if (scene.path == Scenes.LampDemo)
            DemoStatus(text);
        return text.ToString();
    }

    static void MenuStatus(StringWriter text)
    {
        text.WriteLine($"screen {Screen.width}x{Screen.height} {Screen.fullScreenMode}, cursor {Cursor.lockState}");
        var music = Find<AudioSource>("Music");
        text.WriteLine($"music {(music.isPlaying ? "playing" : "stopped")} at {music.volume:0.###}");
        text.WriteLine($"choices alpha {Find<CanvasGroup>("Choices").alpha:0.00}, darkness alpha {Find<Image>("Darkness").color.a:0.00}");
        var uv = Find<RawImage>("Background").uvRect;
        text.WriteLine($"background uv ({uv.x:0.000}, {uv.y:0.000}, {uv.width:0.000}, {uv.height:0.000})");
        foreach (var button in UnityEngine.Object.FindObjectsByType<Button>())
            text.WriteLine($"button {button.name} selected colour {C(button.colors.selectedColor)}");
    }

    static void NightStatus(StringWriter text)
    {
        foreach (var label in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>())
            text.WriteLine($"hud {label.name}: {label.text}");
        var bar = Find<RectTransform>("Remaining");
        if (bar != null)
            text.WriteLine($"hud countdown bar {bar.rect.width:0.0} of 156");
        var player = UnityEngine.Object.FindObjectsByType<FirstPersonController>().FirstOrDefault();
        if (player != null)
        {
            var capsule = player.GetComponent<CharacterController>();
            text.WriteLine($"player at {V(player.transform.position)} heading {player.transform.eulerAngles.y:0.0} " +
                $"pitch {Mathf.DeltaAngle(0f, player.ViewCamera.transform.localEulerAngles.x):0.0} height {capsule.height:0.00} " +
                $"cursor {Cursor.lockState}{(player.IsCinematicLocked ? " locked" : "")}{(player.IsPaused ? " paused" : "")} " +
                $"fov {player.ViewCamera.fieldOfView:0.0} in {(player.GetComponent<PlayerLightZones>().IsInLight ? "light" : "darkness")}");
        }
        var reticle = UnityEngine.Object.FindObjectsByType<InteractionReticle>().FirstOrDefault();
        if (reticle != null)
            text.WriteLine($"reticle {(reticle.enabled ? reticle.Filled ? "filled" : "ring" : "hidden")}");
        var ring = UnityEngine.Object.FindObjectsByType<RepairProgress>().FirstOrDefault();
        if (ring != null)
            text.WriteLine($"repair ring {(ring.builtMesh?.currentVertCount > 0 ? $"drawn, {ring.builtMesh.currentVertCount} vertices" : "hidden")}");
        foreach (var box in UnityEngine.Object.FindObjectsByType<BulbBox>())
        {
            int bulbs = Enumerable.Range(0, box.transform.childCount).Count(index => box.transform.GetChild(index).name.StartsWith("Bulb ") && box.transform.GetChild(index).gameObject.activeSelf);
            text.WriteLine($"box {box.name} {(box.IsHeld ? "held" : $"at {V(box.transform.position)}")} with {bulbs} bulbs");
        }
        var markers = UnityEngine.Object.FindObjectsByType<BrokenLampMarker>().Where(marker => marker.enabled).ToList();
        foreach (var lamp in UnityEngine.Object.FindObjectsByType<CeilingLamp>())
        {
            var state = lamp.IsWorking ? "working" : lamp.HasBrokenBulb ? "broken, broken bulb in" : lamp.IsBroken ? "broken, socket empty" : "off";
            bool hinted = player != null && markers.Any(marker => IsHintFor(marker, lamp, player.ViewCamera));
            text.WriteLine($"lamp {lamp.name} {state}{(hinted ? ", hint icon" : "")}");
        }
        foreach (var door in UnityEngine.Object.FindObjectsByType<CottageDoor>())
            text.WriteLine($"door {door.name} {(Mathf.Abs(Mathf.DeltaAngle(0f, door.transform.localEulerAngles.y)) > 1f ? "open" : "shut")}");
        var hunter = UnityEngine.Object.FindObjectsByType<LampHunter>().FirstOrDefault();
        if (hunter != null)
        {
            var body = hunter.transform.Find("Body").GetComponent<Renderer>();
            var prints = UnityEngine.Object.FindObjectsByType<MeshRenderer>().Count(renderer => renderer.enabled && renderer.name.StartsWith("Footprint"));
            text.WriteLine($"monster at {V(hunter.transform.position)} target {(hunter.CurrentTarget != null ? hunter.CurrentTarget.name : "none")}" +
                $"{(hunter.IsPursuingPlayer ? " chasing" : "")}{(body.forceRenderingOff ? " hidden" : " visible")} footprints {prints}");
        }
        var rain = UnityEngine.Object.FindObjectsByType<AudioSource>().FirstOrDefault(source => source.clip != null && source.clip.name == "Rain");
        if (rain != null)
            text.WriteLine($"rain volume {rain.volume:0.0000}");
    }

    // A marker belongs to the lamp whose hint point it sits on.
    static bool IsHintFor(BrokenLampMarker marker, CeilingLamp lamp, Camera camera)
    {
        var center = lamp.transform.TransformPoint(lamp.GetComponent<BoxCollider>().center) + Vector3.down * 0.1f;
        var screen = camera.WorldToScreenPoint(center);
        var canvas = marker.rectTransform.parent as RectTransform;
        return screen.z > 0f && RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, screen, null, out var local)
            && Vector2.Distance(local, marker.rectTransform.localPosition) < 2f;
    }

    static void DemoStatus(StringWriter text)
    {
        var hunter = UnityEngine.Object.FindObjectsByType<LampHunter>().FirstOrDefault();
        text.WriteLine($"monster at {V(hunter.transform.position)} target {(hunter.CurrentTarget != null ? hunter.CurrentTarget.name : "none")}");
        foreach (var lamp in UnityEngine.Object.FindObjectsByType<LampTarget>())
        {
            var intact = lamp.transform.Find("Intact Panel").gameObject.activeSelf;
            var broken = lamp.transform.Find("Broken Panel").gameObject.activeSelf;
            text.WriteLine($"lamp {lamp.name} {(lamp.IsBroken ? "broken" : "intact")}, panels:{(intact ? " intact" : "")}{(broken ? " broken" : "")}");
        }
    }
}
