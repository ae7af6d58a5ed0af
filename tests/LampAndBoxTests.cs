/*
 * Drives the night scene through the Game and EngineHost helpers to check the lamp and bulb-box
 * interactions: aiming feedback, picking up, swapping and throwing the box, the timed repair of a
 * broken lamp, the door, and the on-screen hints for broken lamps. Each test starts the scene with
 * Game.Start, then alternates scripted input (Game.Run commands, Game.Aim, Game.Place, held keys)
 * with waits. It asserts on component state and on the log from Game.Sounds, which later checks
 * treat as emptied by each read.
 */
using System.Linq;
using SyteVex.Monster;
using UnityEngine;
using Xunit;

public class LampAndBoxTests
{
    /// <summary>
    /// World point the tests aim at to target the hall lamp, or at fixed offsets from it.
    /// </summary>
    static readonly Vector3 HallLamp = new(0f, 2.8f, 0.8f);

    /// <summary>
    /// Counts children named "Bulb ..." whose GameObject is active in itself; Job11 expects 5
    /// before a bulb is fitted and 4 after.
    /// </summary>
    static int Bulbs(BulbBox box) =>
        Enumerable.Range(0, box.transform.childCount).Count(index =>
            box.transform.GetChild(index).name.StartsWith("Bulb ") && box.transform.GetChild(index).gameObject.activeSelf);

    /// <summary>
    /// A hint counts only while its marker component is enabled, so a hidden hint reads as 0.
    /// </summary>
    static int Hints() => Object.FindObjectsByType<BrokenLampMarker>().Count(marker => marker.enabled);

    [Fact]
    public void Job09_AimFillsReticleAndOutlinesTheTarget()
    {
        Game.Start(Scenes.Night);
        var reticle = Game.One<InteractionReticle>();
        var box = Game.Find<BulbBox>("Bulb Box");
        // This look delta turns the start view onto the bulb box, as the outline check shows; the
        // exact opposite delta below turns it away again.
        Game.Run("look 418 -361");
        Assert.True(reticle.Filled && Game.Outlined(box));
        Game.Run("look -418 361");
        Assert.False(reticle.Filled || Game.Outlined(box));
        // The hall lamp is broken first, and the asserts below expect the outline on it.
        Game.Lamp("Hall").TryBreak();
        Game.Aim(HallLamp);
        Assert.True(reticle.Filled && Game.Outlined(Game.Lamp("Hall")));
        // Moving the aim point 2 m along -z off the lamp must clear both the fill and the outline.
        Game.Aim(HallLamp - Vector3.forward * 2f);
        Assert.False(reticle.Filled || Game.Outlined(Game.Lamp("Hall")));
        Game.Place(Game.Player, 0f, 0f, 1.5f);
        // Here only the reticle fill is checked, not an outline.
        Game.Aim(new Vector3(0f, 1.62f, 4f));
        Assert.True(reticle.Filled);
    }

    [Fact]
    public void Job10_BoxIsPickedUpSwayedSwappedThrownAndLands()
    {
        Game.Start(Scenes.Night);
        var box = Game.Find<BulbBox>("Bulb Box");
        // A second box beside the player, so a held box can be swapped for it.
        var other = Object.Instantiate(box, new Vector3(-1.2f, 0.15f, -0.6f), Quaternion.identity);
        var lid = box.transform.Find("Lid");
        var rest = lid.localRotation;
        Game.Run("look 418 -361", "press leftButton");
        Assert.Contains("sound Box Pickup at 0.5", Game.Sounds());
        Assert.True(box.IsHeld);
        // While held, the box hangs under a hold point whose local position sways with movement.
        var holdPoint = box.transform.parent;
        var resting = holdPoint.localPosition;
        // Turning and walking backwards must shift the hold point off its rest and swing the lid.
        Game.Run("look 60 0", "hold s 0.5");
        Assert.NotEqual(resting, holdPoint.localPosition);
        Assert.NotEqual(rest, lid.localRotation);
        Game.Place(Game.Player, 0f, 0f, -1.6f);
        Game.Aim(other.transform.position);
        // Clicking another box while holding one swaps them: the aimed box is held and the first
        // let go.
        Game.Run("press leftButton");
        Assert.True(other.IsHeld && !box.IsHeld);
        Game.Wait(1.5f);
        // The result is discarded so the impact check below sees only sounds from the throw.
        Game.Sounds();
        // W is held through the throw and released after, so the throw carries forward momentum.
        EngineHost.SetKey("w", true);
        Game.Wait(0.5f);
        Game.Run("press g");
        EngineHost.SetKey("w", false);
        Assert.False(other.IsHeld);
        Game.Wait(1.5f);
        Assert.Contains("sound Box Impact", Game.Sounds());
        // The thrown box lands at rest height, more than 1.5 m from the player.
        Assert.InRange(other.transform.position.y, 0.1f, 0.2f);
        Assert.True(Vector3.Distance(other.transform.position, Game.Player.transform.position) > 1.5f);
    }

    [Fact]
    public void Job11_RepairTurnsOutTheBrokenBulbThenFitsOneFromTheBox()
    {
        Game.Start(Scenes.Night);
        var box = Game.Find<BulbBox>("Bulb Box");
        var lamp = Game.Lamp("Hall").GetComponent<CeilingLamp>();
        var ring = Game.One<RepairProgress>();
        Game.Run("look 418 -361", "press leftButton");
        Game.Lamp("Hall").TryBreak();
        Assert.Contains("sound Lamp Break at 0.8", Game.Sounds());
        // The parlour keeps the player in light beside the hall lamp.
        Game.Place(Game.Player, -2f, 0f, 0f);
        Game.Aim(HallLamp);
        // Removal is a hold: 1 s starts turning the bulb and draws the progress ring but does not
        // finish.
        Game.Run("hold leftButton 1");
        Assert.Contains("sound Bulb Turning at 0.5", Game.Sounds());
        Assert.True(ring.builtMesh.currentVertCount > 0 && lamp.HasBrokenBulb);
        // Progress does not add up across holds: a second 1 s hold still leaves the bulb in, while
        // one 1.6 s hold removes it.
        Game.Run("wait 0.1", "hold leftButton 1");
        Assert.True(lamp.HasBrokenBulb);
        Game.Run("wait 0.1", "hold leftButton 1.6");
        Assert.Contains("sound Bulb Removed at 0.9", Game.Sounds());
        Assert.False(lamp.HasBrokenBulb);
        Game.Wait(0.1f);
        EngineHost.SetKey("leftButton", true);
        // Holding while looking away and back must not fit a bulb: the lamp stays broken and the
        // box keeps all 5.
        Game.Run("wait 1.5", "look 0 150", "look 0 -150", "wait 1.5");
        EngineHost.SetKey("leftButton", false);
        Assert.True(lamp.IsBroken);
        Assert.Equal(5, Bulbs(box));
        Game.Aim(HallLamp);
        // A fresh 2.6 s hold on the lamp fits one bulb from the box and starts its hum.
        Game.Run("wait 0.1", "hold leftButton 2.6");
        Assert.True(lamp.IsWorking);
        Assert.Equal(4, Bulbs(box));
        Assert.Contains("sound Lamp Hum", Game.Sounds());
        // The working lamp lights the floor point below it again.
        Assert.True(Game.Player.GetComponent<PlayerLightZones>().IsLitAt(new Vector3(0f, 0.25f, 0.8f)));
    }

    [Fact]
    public void Job12_DoorClickOpensAndShutsIt()
    {
        Game.Start(Scenes.Night);
        var door = Game.One<CottageDoor>();
        // From this spot a click opens the door; the check allows either swing direction at 100
        // degrees.
        Game.Place(Game.Player, 0f, 0f, 2.5f);
        Game.Run("press leftButton", "wait 1");
        Assert.Contains("sound Door Open at 1", Game.Sounds());
        Assert.Equal(100f, Mathf.Abs(Mathf.DeltaAngle(0f, door.transform.localEulerAngles.y)), 1);
        // The aim point is in the door's local frame, so it follows the door as it swings.
        Game.Aim(door.transform.TransformPoint(new Vector3(0.6f, 1.05f, 0f)));
        Game.Run("press leftButton", "wait 1");
        Assert.Contains("sound Door Close at 1", Game.Sounds());
        Assert.Equal(0f, Mathf.DeltaAngle(0f, door.transform.localEulerAngles.y), 1);
    }

    [Fact]
    public void Job13_HintsMarkNearbyWorkableLampsInViewOnly()
    {
        Game.Start(Scenes.Night);
        var hall = Game.Lamp("Hall");
        hall.TryBreak();
        Game.Place(Game.Player, -2f, 0f, 0f);
        // Aiming 0.6 m below the lamp keeps it in view but off the reticle, where the hint shows.
        Game.Aim(HallLamp + Vector3.down * 0.6f);
        var marker = Game.One<BrokenLampMarker>();
        Assert.Equal(1, Hints());
        // The marker pulses, so its scale changes within 0.3 s.
        var scale = marker.rectTransform.localScale;
        Game.Wait(0.3f);
        Assert.NotEqual(scale, marker.rectTransform.localScale);
        Game.Aim(HallLamp);
        Assert.Equal(0, Hints());
        // Turning well away puts the lamp out of view, which also hides the hint.
        Game.Run("look -600 0");
        Assert.Equal(0, Hints());
        Game.Aim(HallLamp + Vector3.down * 0.6f);
        // A box placed between the player's eye and the lamp blocks the line of sight and hides
        // the hint; once it is destroyed the hint returns.
        var wall = new GameObject("Shelf").AddComponent<BoxCollider>();
        wall.transform.position = new Vector3(-1f, 2.16f, 0.4f);
        wall.size = new Vector3(0.2f, 0.2f, 0.6f);
        Game.Wait(Program.Frame);
        Assert.Equal(0, Hints());
        Object.Destroy(wall.gameObject);
        Game.Wait(0.05f);
        Assert.Equal(1, Hints());
        // With the socket empty and no box held there is nothing to work on.
        hall.GetComponent<CeilingLamp>().TryRemoveBrokenBulb();
        Game.Wait(Program.Frame);
        Assert.Equal(0, Hints());
    }
}
