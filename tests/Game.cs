/*
 * Test helpers that start the game with its output captured, feed it typed commands and read back
 * state from scene objects. Start must run first, and every test shares its static writer, which
 * Sounds drains.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using SyteVex.Monster;
using TMPro;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The start's scenes on the stand-in, driven by typed commands.
internal static class Game
{
    static StringWriter log;

    public static void Start(string path)
    {
        // Invariant culture keeps number formats the same on every machine for Clock's int.Parse
        // and any formatted output.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        Scenes.Register();
        log = new StringWriter();
        EngineHost.Output = log;
        EngineHost.Start(path);
    }

    public static void Run(params string[] commands)
    {
        foreach (var command in commands)
            Assert.Null(Program.Run(command));
    }

    public static void Wait(float seconds) => Program.Wait(seconds);

    // The log lines (sounds, errors) since the last call.
    public static string Sounds()
    {
        var text = log.ToString();
        log.GetStringBuilder().Clear();
        return text;
    }

    /// <summary>
    /// First throws InvalidOperationException when no object of that type has the name.
    /// </summary>
    public static T Find<T>(string name) where T : Component =>
        Object.FindObjectsByType<T>().First(component => component.name == name);

    public static T One<T>() where T : Object => Object.FindObjectsByType<T>().First();

    public static bool Shown(string name) => Object.FindObjectsByType<Transform>().Any(node => node.name == name);

    public static FirstPersonController Player => One<FirstPersonController>();
    public static LampHunter Hunter => One<LampHunter>();
    public static LampTarget Lamp(string name) => Find<LampTarget>(name + " Lamp");

    public static void Place(Component body, float x, float y, float z, float heading = 0f) =>
        body.transform.SetPositionAndRotation(new Vector3(x, y, z), Quaternion.Euler(0f, heading, 0f));

    // Turns the view onto a point with one mouse move.
    public static void Aim(Vector3 point)
    {
        var delta = point - Player.ViewPosition;
        float yaw = Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg;
        float pitch = -Mathf.Atan2(delta.y, new Vector2(delta.x, delta.z).magnitude) * Mathf.Rad2Deg;
        // Both moves are angle differences divided by 0.12. From heading 0 with delta (1, 0, 1),
        // the yaw is 45 and dx is 375. DeltaAngle turns a view pitch such as 350 into -10 before
        // subtracting.
        float dx = Mathf.DeltaAngle(Player.transform.eulerAngles.y, yaw) / 0.12f;
        float dy = (Mathf.DeltaAngle(0f, Player.ViewCamera.transform.localEulerAngles.x) - pitch) / 0.12f;
        Run(string.Format(CultureInfo.InvariantCulture, "look {0} {1}", dx, dy));
    }

    // The HUD clock in minutes.
    public static int Clock
    {
        get
        {
            // Text such as "12:30" splits into hours and minutes and gives 750.
            var parts = Find<TextMeshProUGUI>("Time").text.Split(':');
            return int.Parse(parts[0]) * 60 + int.Parse(parts[1]);
        }
    }

    public static bool Outlined(Component target) =>
        target.GetComponentsInChildren<MeshRenderer>().Any(renderer => renderer.name == "Outline" && renderer.enabled);

    // Restarts the hunt at once over the named lamps only.
    public static void Hunt(params string[] lamps)
    {
        // Each name gains " Lamp" for the lookup, and the cast throws if that lamp is not a
        // MonsterLampTarget.
        Scenes.Set(Hunter, "lamps", lamps.Select(name => (MonsterLampTarget)Lamp(name)).ToArray());
        Scenes.Set(Hunter, "startDelaySeconds", 0f);
        Hunter.enabled = false;
        Hunter.enabled = true;
    }
}
