/*
 * Checks the rules under the night's behaviour with direct calls and tight numeric cases: the
 * hunter's lamp choice, clock speed against broken lamps, the darkness fuse, the monster's route
 * through doorways and corridor gates, light zones, footstep choice, where a box is set down on a
 * jumpscare, repair timing and the box throw. Private fields are set through Scenes.Set to shorten
 * timings or swap inputs, and local helpers keep repeated setups short. Route and Spot turn
 * positions into short strings so whole paths and drop spots compare in one assertion.
 */
using System.Collections.Generic;
using System.Linq;
using SyteVex.Monster;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

public class RuleTests
{
    static Vector3 V(float x, float y, float z) => new(x, y, z);

    [Fact]
    public void HunterSkipsTheLastBrokenLampCountsDuplicatesOnceAndRetriesUnreachableLater()
    {
        Game.Start(Scenes.LampDemo);
        var hunter = Game.Hunter;
        LampTarget a = Game.Find<LampTarget>("Demo Lamp A"), b = Game.Find<LampTarget>("Demo Lamp B");
        // With only lamp A listed, the hunter breaks it within 3 s; it is then repaired.
        Scenes.Set(hunter, "lamps", new MonsterLampTarget[] { a });
        Game.Wait(3f);
        Assert.True(a.IsBroken);
        a.TryRepair();
        // With no start delay the hunter can pick on the first frame after it is enabled again.
        Scenes.Set(hunter, "startDelaySeconds", 0f);
        // Sets the lamp list, turns the hunter off and on, and returns the target it holds one
        // frame later.
        MonsterLampTarget Pick(params MonsterLampTarget[] lamps)
        {
            Scenes.Set(hunter, "lamps", lamps);
            hunter.enabled = false;
            hunter.enabled = true;
            Game.Wait(Program.Frame);
            return hunter.CurrentTarget;
        }
        // A was the last lamp broken, so even listed twice it never beats B over 20 seeds.
        for (int seed = 0; seed < 20; seed++)
        {
            Random.InitState(seed);
            Assert.Same(b, Pick(a, a, b));
        }
        // Listed alone, A is chosen even though it was the last broken.
        Assert.Same(a, Pick(a));

        // An approach point off the navigation mesh: the lamp is tried again only 2 s later.
        Game.Start(Scenes.Night);
        var landing = Game.Lamp("Landing");
        var nowhere = new GameObject("Nowhere").transform;
        // An approach point 20 m up, off the navigation mesh.
        nowhere.position = V(0f, 20f, 0f);
        Scenes.Set(landing, "approachPoint", nowhere);
        Game.Hunt("Landing");
        var picked = new List<float>();
        // Logs the time of each frame the landing is the target; exactly two such frames, 2–2.3 s
        // apart, show it is dropped after one try and retried later.
        for (int frame = 0; frame < 150; frame++)
        {
            EngineHost.Step(Program.Frame);
            if (Game.Hunter.CurrentTarget == landing)
                picked.Add(Time.time);
        }
        Assert.Equal(2, picked.Count);
        Assert.InRange(picked[1] - picked[0], 2f, 2.3f);
    }

    [Fact]
    public void ClockSpeedFollowsBrokenLampsAndStopsAtFour()
    {
        Game.Start(Scenes.Night);
        Game.Hunter.gameObject.SetActive(false);
        // Two seconds an hour: thirty clock minutes a second at full speed.
        Scenes.Set(Game.One<NightClock>(), "secondsPerHour", 2f);
        Game.Wait(Program.Frame);
        var lamps = new[] { "Kitchen", "Study", "Landing", "Parlour" };
        // Clock minutes per second for 0 to 4 broken lamps: 30 at full speed, then 80%, 60% and
        // 35% of it, then stopped.
        var minutes = new[] { 30f, 24f, 18f, 10.5f, 0f };
        for (int broken = 0; broken <= 4; broken++)
        {
            if (broken > 0)
                Game.Lamp(lamps[broken - 1]).TryBreak();
            int before = Game.Clock;
            Game.Wait(1f);
            Assert.InRange(Game.Clock - before, minutes[broken] - 1f, minutes[broken] + 1f);
        }
    }

    [Fact]
    public void DarknessFuseRewindsLightRefillsItAndAJumpscareCostsAnHour()
    {
        Game.Start(Scenes.Night);
        Game.Hunter.gameObject.SetActive(false);
        var player = Game.Player;
        var clock = Game.One<NightClock>();
        Scenes.Set(clock, "secondsPerHour", 2f);
        // Puts the player on the lit spot (0, -1.6) or the dark one (6, -4), then waits.
        void Stay(bool light, float seconds)
        {
            Game.Place(player, light ? 0f : 6f, 0f, light ? -1.6f : -4f);
            Game.Wait(seconds);
        }
        // Accepts a reading within 1 minute either way.
        void Clock(int minutes) => Assert.InRange(Game.Clock, minutes - 1, minutes + 1);
        Stay(true, 2f);
        // Two seconds in light at 30 minutes a second give 60.
        Clock(60);
        // A short gap in the dark loses nothing, and the clock runs again at once in light.
        Stay(false, 2f);
        Clock(60);
        // The bar reads 93.6 here and 78 at 2.5 s in Job14; both fit a full width of 156 draining
        // over the 5 s fuse.
        Assert.Equal(93.6f, Game.Find<RectTransform>("Remaining").rect.width, 0);
        Stay(true, 5f);
        // Five more seconds of light add 150: 210.
        Clock(210);
        // Past the 5 s fuse time runs back at half speed.
        Stay(false, 5f);
        Clock(210);
        Stay(false, 2f);
        // Two seconds at half speed, 15 minutes a second, take off 30: 180.
        Clock(180);
        // Back in light the first 5 s refill the fuse without moving the clock.
        Stay(true, 4.9f);
        Clock(180);
        // The last 0.1 s ends the refill and the next 1 s adds 30: 210.
        Stay(true, 1.1f);
        Clock(210);
        // One jumpscare takes 60: 210 falls to 150.
        clock.OnJumpscare();
        Game.Wait(Program.Frame);
        Clock(150);
        // Three more would go below zero; the clock stops at 0.
        clock.OnJumpscare();
        clock.OnJumpscare();
        clock.OnJumpscare();
        Game.Wait(Program.Frame);
        Clock(0);
    }

    /// <summary>
    /// Asks MonsterRoute.Build for the stops from start to goal, with corridor gates on or off, and
    /// writes each as x,y,z to one decimal, or none when Build fails.
    /// </summary>
    static string Route(MonsterRoute route, Vector3 start, Vector3 goal, bool corridors)
    {
        var stops = new List<Vector3>();
        bool found = route.Build(start, goal, corridors, 1.35f, stops);
        return found ? string.Join(" ", stops.Select(stop => $"{stop.x:0.#},{stop.y:0.#},{stop.z:0.#}")) : "none";
    }

    [Fact]
    public void RouteStopsAtCrossedDoorwaysAndCorridorGates()
    {
        Game.Start(Scenes.Night);
        var route = new MonsterRoute(Game.Hunter.GetComponent<NavMeshAgent>(),
            Object.FindObjectsByType<MonsterDoorway>(), Object.FindObjectsByType<MonsterCorridorWaypoint>());
        // Crossing the doorway at z = 4 adds a stop at its centre before the goal.
        Assert.Equal("0,0,4 0,0,6.3", Route(route, V(-1.2f, 0f, 1.6f), V(0f, 0f, 6.3f), true));
        // A path through both the doorway and the gate at (-2.2, 6.6) stops at each in crossing
        // order.
        Assert.Equal("0,0,4 -2.2,0,6.6 -3,0,6", Route(route, V(-3f, 0f, 1f), V(-3f, 0f, 6f), true));
        Assert.Equal("-2.2,0,6.6 0,0,7", Route(route, V(-4f, 0f, 6.6f), V(0f, 0f, 7f), true));
        // With corridors off the gate is not a stop.
        Assert.Equal("0,0,7", Route(route, V(-4f, 0f, 6.6f), V(0f, 0f, 7f), false));
        Assert.Equal("-1.9,0,6.6", Route(route, V(-4f, 0f, 6.6f), V(-1.9f, 0f, 6.6f), true));
        // A goal 20 m up, off the mesh, gives no route.
        Assert.Equal("none", Route(route, V(0f, 0f, 1f), V(0f, 20f, 0f), true));
    }

    [Fact]
    public void DoorwayAndCorridorGateCountOnlyCrossingsInsideTheirFrame()
    {
        Game.Start(Scenes.Night);
        var doorway = Game.One<MonsterDoorway>();
        // The segment from z = 2 to 5 meets the doorway plane at z = 4, (4 − 2) / (5 − 2) = 2/3
        // along.
        Assert.True(doorway.TryGetCrossing(V(0f, 0.5f, 2f), V(0f, 0.5f, 5f), out float fraction));
        Assert.Equal(2f / 3f, fraction, 3);
        // Off to the side at x = 1, above the frame at y = 2.5, or stopping short at 3.9, there is
        // no crossing.
        Assert.False(doorway.TryGetCrossing(V(1f, 0.5f, 3f), V(1f, 0.5f, 5f), out _));
        Assert.False(doorway.TryGetCrossing(V(0f, 2.5f, 3f), V(0f, 2.5f, 5f), out _));
        Assert.False(doorway.TryGetCrossing(V(0f, 0.5f, 3f), V(0f, 0.5f, 3.9f), out _));
        Assert.True(doorway.TryGetEntryDistance(V(0f, 0.45f, 4f), Vector3.forward, 0f, out float entry));
        Assert.Equal(0f, entry);
        // From z = 2 heading +z the entry is 1.7 m off, at z = 3.7, so a reach of 2 finds it and
        // 1.5 does not; heading away never does.
        Assert.True(doorway.TryGetEntryDistance(V(0f, 0.45f, 2f), Vector3.forward, 2f, out entry));
        Assert.Equal(1.7f, entry, 3);
        Assert.False(doorway.TryGetEntryDistance(V(0f, 0.45f, 2f), Vector3.forward, 1.5f, out _));
        Assert.False(doorway.TryGetEntryDistance(V(0f, 0.45f, 2f), -Vector3.forward, 5f, out _));
        // With the doorway's box collider off, both queries fail.
        doorway.GetComponent<BoxCollider>().enabled = false;
        Assert.False(doorway.TryGetCrossing(V(0f, 0.5f, 2f), V(0f, 0.5f, 5f), out _));
        Assert.False(doorway.TryGetEntryDistance(V(0f, 0.45f, 4f), Vector3.forward, 1f, out _));

        var gate = Game.One<MonsterCorridorWaypoint>();
        // The gate lies at x = -2.2: from -3 to -1 that is (−2.2 + 3) / 2 = 0.4 along; at z = 8,
        // at y = 1 or stopping at -2.5 it is missed.
        Assert.True(gate.Crosses(V(-3f, 0.3f, 6.6f), V(-1f, 0.3f, 6.6f), out fraction));
        Assert.Equal(0.4f, fraction, 3);
        Assert.False(gate.Crosses(V(-3f, 0.3f, 8f), V(-1f, 0.3f, 8f), out _));
        Assert.False(gate.Crosses(V(-3f, 1f, 6.6f), V(-1f, 1f, 6.6f), out _));
        Assert.False(gate.Crosses(V(-3f, 0.3f, 6.6f), V(-2.5f, 0.3f, 6.6f), out _));
    }

    [Fact]
    public void LightZoneIsACylinderFromJustBelowItsFloorOrABoxAndItsFixtureDecides()
    {
        Game.Start(Scenes.Night);
        var hall = Game.Lamp("Hall");
        var zone = hall.GetComponentsInChildren<LampLightZone>()[0];
        var light = hall.GetComponentsInChildren<Light>()[0];
        var inside = V(0f, 1f, 0.8f);
        // Around the hall lamp the cylinder ends between 2.6 and 2.7 m out, between 0.1 and 0.2 m
        // below the floor and between 2.95 and 3.05 m up.
        Assert.True(zone.ContainsPosition(V(2.6f, 1f, 0.8f)) && zone.ContainsPosition(V(0f, -0.1f, 0.8f)));
        Assert.True(zone.ContainsPosition(V(0f, 2.95f, 0.8f)));
        Assert.False(zone.ContainsPosition(V(2.7f, 1f, 0.8f)) || zone.ContainsPosition(V(0f, -0.2f, 0.8f)));
        Assert.False(zone.ContainsPosition(V(0f, 3.05f, 0.8f)));
        // The fixture decides, not the Light: light off with the lamp intact counts as lit; broken
        // with the light on does not.
        light.enabled = false;
        Assert.True(zone.ContainsLight(inside));
        hall.TryBreak();
        light.enabled = true;
        Assert.False(zone.ContainsLight(inside));
        // With no fixture the Light's enabled flag decides.
        Scenes.Set(zone, "fixture", null);
        Assert.True(zone.ContainsLight(inside));
        light.enabled = false;
        Assert.False(zone.ContainsLight(inside));
        // The default box spans 3 x 2 x 3 m from the zone's floor up.
        Scenes.Set(zone, "useBox", true);
        // From x = 0 the box reaches 1.5 m each way (1.4 in, 1.6 out), at least 1.9 m up, and not
        // below its floor.
        Assert.True(zone.ContainsPosition(V(1.4f, 1.9f, 0.8f)));
        Assert.False(zone.ContainsPosition(V(1.6f, 1f, 0.8f)) || zone.ContainsPosition(V(0f, -0.1f, 0.8f)));
        // A disabled zone contains nothing.
        zone.enabled = false;
        Assert.False(zone.ContainsPosition(inside));
    }

    [Fact]
    public void FootstepsNeverRepeatAClipAndNeverCreakTwiceInARow()
    {
        Game.Start(Scenes.Night);
        Game.Hunter.gameObject.SetActive(false);
        var player = Game.Player;
        // A step every 0.12 m.
        Scenes.Set(player, "footstepInterval", 0.05f);
        Random.InitState(5);
        // Sets the creak chance, restarts from the same spot, empties the log, walks 2 s and
        // returns the step lines.
        List<string> Walk(float creakChance)
        {
            Scenes.Set(player, "creakyFootstepChance", creakChance);
            Game.Place(player, -6f, 0f, 0.5f, 90f);
            Game.Sounds();
            Game.Run("hold w 2");
            return Game.Sounds().Split('\n').Where(line => line.Contains("Step")).ToList();
        }
        void NoRepeats(List<string> steps) =>
            Assert.All(steps.Zip(steps.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        var clean = Walk(0f);
        // With no creaks: more than 30 steps, none creaky and no clip twice in a row.
        Assert.True(clean.Count > 30 && clean.All(step => !step.Contains("Creaky")));
        NoRepeats(clean);
        var mixed = Walk(1f);
        // With creak chance 1 creaky and plain steps alternate strictly, so a creak never follows
        // a creak.
        Assert.All(mixed.Zip(mixed.Skip(1)), pair => Assert.NotEqual(pair.First.Contains("Creaky"), pair.Second.Contains("Creaky")));
        Scenes.Set(player, "footstepClips", new AudioClip[0]);
        // With no plain clips every step is creaky, and neighbouring clips still differ.
        var creaky = Walk(0f);
        Assert.True(creaky.Count > 30 && creaky.All(step => step.Contains("Creaky")));
        NoRepeats(creaky);
    }

    /// <summary>
    /// Writes the box position to two decimals so drop spots compare exactly.
    /// </summary>
    static string Spot(BulbBox box) => $"{box.transform.position.x:0.##},{box.transform.position.y:0.##},{box.transform.position.z:0.##}";

    [Fact]
    public void JumpscareBoxIsSetDownInViewAndAnEmptyOneIsSwappedForTheSpare()
    {
        Game.Start(Scenes.Night);
        Game.Hunter.gameObject.SetActive(false);
        var player = Game.Player;
        var interaction = player.GetComponent<LampInteraction>();
        var box = Game.Find<BulbBox>("Bulb Box");
        Game.Run("look 418 -361", "press leftButton");
        // Crouched, nearer spots would be in view too, but the farthest one ahead comes first.
        Game.Place(player, 0f, 0f, -1.6f, -90f);
        Game.Run("hold leftCtrl 0.1");
        // Facing -x, the box is set down 3.25 m ahead at rest height 0.18 and returned by the
        // call.
        Assert.Same(box, interaction.DropJumpscareBox());
        Assert.False(box.IsHeld);
        Assert.Equal("-3.25,0.18,-1.6", Spot(box));
        // Emptied and facing the front wall: the spare goes to the nearest angle with a spot in view.
        Game.Place(player, -2.5f, 0f, -1.6f);
        Game.Wait(0.1f);
        Game.Aim(box.transform.position);
        Game.Run("press leftButton");
        // Picks the box up again and takes bulbs until TryTakeBulb fails, leaving it empty.
        while (box.TryTakeBulb())
        {
        }
        Assert.False(box.HasBulbs);
        Game.Place(player, 0f, 0f, -4.5f, 180f);
        var spare = interaction.DropJumpscareBox();
        Game.Wait(Program.Frame);
        // The empty box is destroyed and replaced by a full box named Spare Bulb Box, set down
        // 3.25 m toward +x at the same z.
        Assert.True(box == null && spare.HasBulbs && spare.name == "Spare Bulb Box");
        Assert.Equal("3.25,0.18,-4.5", Spot(spare));
    }

    [Fact]
    public void LampIsRemovedThenFittedEachInItsOwnTimeAndNeverWithoutABulb()
    {
        Game.Start(Scenes.Night);
        var target = Game.Lamp("Hall");
        var lamp = target.GetComponent<CeilingLamp>();
        var box = Game.Find<BulbBox>("Bulb Box");
        Game.Run("look 418 -361", "press leftButton");
        target.TryBreak();
        // Repair is refused while the broken bulb is still in.
        Assert.False(lamp.TryRepair(box));
        Game.Place(Game.Player, -2f, 0f, 0f);
        Game.Aim(V(0f, 2.8f, 0.8f));
        // Removal needs between 1.4 and 1.55 s of holding.
        Game.Run("hold leftButton 1.4");
        Assert.True(lamp.HasBrokenBulb);
        Game.Run("wait 0.1", "hold leftButton 1.55");
        Assert.False(lamp.HasBrokenBulb);
        // Fitting needs between 2.4 and 2.55 s.
        Game.Run("wait 0.1", "hold leftButton 2.4");
        Assert.True(lamp.IsBroken);
        Game.Run("wait 0.1", "hold leftButton 2.55");
        Assert.True(lamp.IsWorking);
        // A working lamp accepts neither removal nor repair.
        Assert.False(lamp.TryRemoveBrokenBulb() || lamp.TryRepair(box));
        target.TryBreak();
        Assert.True(lamp.TryRemoveBrokenBulb());
        while (box.TryTakeBulb())
        {
        }
        Assert.False(box.HasBulbs);
        Game.Sounds();
        // With the box empty, holding never starts turning a bulb.
        Game.Run("wait 0.1", "hold leftButton 3");
        Assert.DoesNotContain("Bulb Turning", Game.Sounds());
        // Repair fails with an empty box or with none.
        Assert.False(lamp.TryRepair(box) || lamp.TryRepair(null) || lamp.IsWorking);
    }

    [Fact]
    public void ThrowScalesMomentumAndForwardByStrengthKeepsTheLiftAndSparesTheThrower()
    {
        Game.Start(Scenes.Night);
        Game.Hunter.gameObject.SetActive(false);
        var player = Game.Player;
        var capsule = player.GetComponent<CharacterController>();
        var box = Game.Find<BulbBox>("Bulb Box");
        var body = box.GetComponent<Rigidbody>();
        var hand = player.ViewCamera.transform;
        Game.Run("look 0 -375");
        box.PickUp(hand, -1);
        // Standing still at strength 1 the box leaves at (0, 1.5, 4): 4 m/s forward and 1.5 m/s
        // up.
        box.Drop(capsule, 1f);
        Assert.True(Vector3.Distance(V(0f, 1.5f, 4f), body.linearVelocity) < 0.001f);
        box.PickUp(hand, -1);
        EngineHost.SetKey("d", true);
        Game.Wait(0.5f);
        var momentum = capsule.velocity;
        momentum.y = 0f;
        box.Drop(capsule, 0.5f);
        EngineHost.SetKey("d", false);
        Assert.True(momentum.x > 2f);
        // At strength 0.5 the sideways momentum and the forward 4 are halved but the 1.5 lift is
        // kept: momentum (3, 0, 0) would give (1.5, 1.5, 2).
        Assert.True(Vector3.Distance((momentum + V(0f, 0f, 4f)) * 0.5f + V(0f, 1.5f, 0f), body.linearVelocity) < 0.001f);
        // Popped up from inside the thrower's capsule, the box falls back through it to the floor.
        Game.Place(player, 0f, 0f, -1.6f);
        box.PickUp(hand, -1);
        // At strength 0 only the lift is left; the box lands at rest height at the z it was
        // released from.
        box.Drop(capsule, 0f);
        Game.Wait(1.5f);
        Assert.InRange(box.transform.position.y, 0.1f, 0.25f);
        Assert.Equal(-1.6f, box.transform.position.z, 2);
    }
}
