/*
 * Exercises the night's timed systems: the clock that runs in light and rewinds in darkness, dawn,
 * the monster's hunt, chase and jumpscare, its hiding in light and its footprints, its animation
 * events, audio levels and the lamp demo scene. Tests place the player or monster at known spots
 * with Game.Place, advance time with Game.Wait or EngineHost.Step, and read Game.Clock, UI text
 * and sizes, transforms and the sound log. Frame-by-frame loops cap their frame count, stop early
 * once their goal is met, then assert that it was met.
 */
using System.Linq;
using SyteVex.Monster;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class NightTests
{
    /// <summary>
    /// Counts enabled renderers named "Footprint ...", the prints the monster leaves.
    /// </summary>
    static int Footprints() =>
        Object.FindObjectsByType<MeshRenderer>().Count(renderer => renderer.enabled && renderer.name.StartsWith("Footprint "));

    [Fact]
    public void Job14_ClockRunsInLightSlowsStopsAndRewindsInDarkness()
    {
        Game.Start(Scenes.Night);
        // The hunter is switched off so it cannot break lamps or scare the player during the
        // timing.
        Game.Hunter.gameObject.SetActive(false);
        var player = Game.Player;
        Game.Wait(3.1f);
        Assert.Equal(6, Game.Clock);
        Game.Lamp("Kitchen").TryBreak();
        Game.Wait(2.5f);
        // With one lamp broken the clock still moves, but slower: 4 in 2.5 s against 6 in 3.1 s.
        Assert.Equal(10, Game.Clock);
        var others = new[] { "Study", "Landing", "Parlour" }.Select(Game.Lamp).ToArray();
        foreach (var lamp in others)
            lamp.TryBreak();
        Game.Wait(1f);
        // With four lamps broken (the kitchen plus these three) the clock stands still and the
        // status line says so.
        Assert.Equal(10, Game.Clock);
        Assert.Equal("Время стоит, чините лампы", Game.Find<TextMeshProUGUI>("Broken Lamps Status").text);
        foreach (var lamp in others)
            lamp.TryRepair();
        Game.Wait(Program.Frame);
        Assert.False(Game.Shown("Broken Lamps Status"));
        // This spot is dark (the fuse test uses it as such); after 2.5 s the fuse bar has shrunk
        // to 78 and the light status warns that time will run back.
        Game.Place(player, 6f, 0f, -4f);
        Game.Wait(2.5f);
        Assert.Equal(78f, Game.Find<RectTransform>("Remaining").rect.width, 0);
        Assert.Equal("В темноте время пойдёт назад", Game.Find<TextMeshProUGUI>("Light Status").text);
        Game.Wait(4.5f);
        // Past the fuse, the clock has run back from 10 to 8.
        Assert.Equal(8, Game.Clock);
        Game.Place(player, 0f, 0f, -1.6f);
        Game.Wait(2.5f);
        // Back in light the clock and the bar hold while the fuse refills; only afterwards does
        // the clock reach 9.
        Assert.Equal(8, Game.Clock);
        Assert.Equal(78f, Game.Find<RectTransform>("Remaining").rect.width, 0);
        Game.Wait(3.5f);
        Assert.Equal(9, Game.Clock);
        player.SetPaused(true);
        Game.Wait(1f);
        // While paused the time display is hidden and the clock holds, still 9 a frame after
        // unpausing.
        Assert.False(Game.Shown("Time"));
        player.SetPaused(false);
        Game.Wait(Program.Frame);
        Assert.Equal(9, Game.Clock);
    }

    [Fact]
    public void Job15_DawnLocksFadesAndLoadsTheDawnScene()
    {
        Game.Start(Scenes.Night);
        // At 0.5 s an hour, 3.05 s covers six hours, and by then the player is locked for the
        // ending.
        Scenes.Set(Game.One<NightClock>(), "secondsPerHour", 0.5f);
        Game.Wait(3.05f);
        Assert.True(Game.Player.IsCinematicLocked);
        Game.Wait(0.5f);
        // The black overlay is part-way in 0.5 s later, and the dawn scene is loaded 0.7 s after
        // that.
        Assert.InRange(Game.Find<Image>("Black").color.a, 0.2f, 0.9f);
        Game.Wait(0.7f);
        Assert.Equal(Scenes.Dawn, SceneManager.GetActiveScene().path);
    }

    [Fact]
    public void Job16_HuntGoesThroughTheDoorwayAndUpTheStairsAndBreaksTheLamp()
    {
        Game.Start(Scenes.Night);
        var hunter = Game.Hunter;
        var movement = hunter.GetComponent<NavMeshMonsterMovement>();
        var landing = Game.Lamp("Landing");
        // From the study, behind the inner wall, the way to the landing runs through the doorway
        // and up the stairs.
        Game.Place(hunter, -4f, 0f, 6.6f);
        Game.Hunt("Landing");
        var door = Game.One<CottageDoor>().transform;
        // bend keeps the deepest doorway crouch; doorwayX starts at 9 so a missed crossing fails;
        // openedAt keeps the hunter's z when the door first turns; offTheSteps keeps the largest
        // gap from a 0.2 m height.
        float bend = 0f, doorwayX = 9f, openedAt = 0f, offTheSteps = 0f;
        // Up to 1800 frames, stopping as soon as the landing lamp breaks.
        for (int frame = 0; frame < 1800 && !landing.IsBroken; frame++)
        {
            EngineHost.Step(Program.Frame);
            var position = hunter.transform.position;
            bend = Mathf.Max(bend, movement.CrouchAmount);
            if (openedAt == 0f && door.localEulerAngles.y != 0f)
                openedAt = position.z;
            // Ground-floor frames within 5 cm of z = 4 give the x where the hunter crosses the
            // doorway line.
            if (position.y < 1f && Mathf.Abs(position.z - 4f) < 0.05f)
                doorwayX = position.x;
            // The floors and the steps all stand at heights 0.2 m apart.
            offTheSteps = Mathf.Max(offTheSteps, Mathf.Abs(position.y * 5f - Mathf.RoundToInt(position.y * 5f)));
        }
        Assert.True(landing.IsBroken);
        // The crossing is at x = 0, the doorway's centre, and the bend goes past 0.9 to get
        // through.
        Assert.Equal(0f, doorwayX, 1);
        Assert.True(offTheSteps < 0.01f);
        Assert.True(bend > 0.9f);
        var sounds = Game.Sounds();
        Assert.Contains("sound Door Open", sounds);
        // The door swings open ahead of the monster, before it reaches the doorway.
        Assert.InRange(openedAt, 4.4f, 5f);
        Assert.Contains("sound Lamp Break at 0.8", sounds);
        Assert.False(landing.GetComponentsInChildren<Light>()[0].enabled);
    }

    [Fact]
    public void Job17_ChaseScreamsLoopsMusicStopsInLightAndComesDownTheStairsToAJumpscare()
    {
        Game.Start(Scenes.Night);
        var hunter = Game.Hunter;
        var player = Game.Player;
        var music = Game.Find<AudioSource>("Chase Music");
        Game.Place(hunter, 5.5f, 3.2f, 6.6f);
        // Hunter upstairs, player in the dark room: within a frame the chase starts with a scream.
        Game.Place(player, 6f, 0f, -4f);
        Game.Wait(Program.Frame);
        Assert.True(hunter.IsPursuingPlayer);
        Assert.Contains("sound Chase Scream at 1", Game.Sounds());
        float distance = Vector3.Distance(hunter.transform.position, player.transform.position);
        Game.Wait(1.7f);
        Assert.Contains("sound Chase Music at 1", Game.Sounds());
        Assert.True(music.isPlaying && music.loop);
        // After 1.7 s the looping chase music is on and the hunter has closed more than 3 m.
        Assert.True(Vector3.Distance(hunter.transform.position, player.transform.position) < distance - 3f);
        // Stepping into light ends the pursuit and stops the music within a frame.
        Game.Place(player, 0f, 0f, -1.6f);
        Game.Wait(Program.Frame);
        Assert.False(hunter.IsPursuingPlayer || music.isPlaying);
        // Back in the dark, the monster comes on down the stairs and the jumpscare follows.
        Game.Place(player, 6f, 0f, -4f);
        // Up to 600 frames for the jumpscare, marked by the cinematic lock; height 0 then shows
        // the monster came down the stairs.
        for (int frame = 0; frame < 600 && !player.IsCinematicLocked; frame++)
            EngineHost.Step(Program.Frame);
        Assert.True(player.IsCinematicLocked);
        Assert.Equal(0f, hunter.transform.position.y);
    }

    [Fact]
    public void Job18_JumpscareTurnsZoomsCostsAnHourAndRecovers()
    {
        Game.Start(Scenes.Night);
        var player = Game.Player;
        var monster = Game.Hunter.transform;
        var box = Game.Find<BulbBox>("Bulb Box");
        // The jumpscare costs an hour, which reads as about 60 on Game.Clock, as in the fuse test.
        Scenes.Set(Game.One<NightClock>(), "secondsPerHour", 1f);
        // The box is carried in so the test can check where it is set down afterwards.
        Game.Run("look 418 -361", "press leftButton", "wait 2.5");
        int before = Game.Clock;
        // In the dark hall beside its broken lamp, only the kitchen is far enough to reappear at.
        Game.Hunt("Hall", "Kitchen");
        Game.Lamp("Hall").TryBreak();
        Game.Place(player, 0.3f, 0f, 0.5f, 90f);
        // Player faces +x; the monster stands 1.2 m away in z, turned toward the player.
        Game.Place(monster, 0.3f, 0f, 1.7f, 180f);
        Random.InitState(3);
        Game.Wait(Program.Frame);
        Assert.True(player.IsCinematicLocked);
        Assert.Contains("sound Jumpscare Scream at 1", Game.Sounds());
        Game.Wait(0.4f);
        var face = monster.Find("Neck/head").position;
        // After 0.4 s the camera looks at the head within about 5 degrees (cos above 0.996) and is
        // zoomed below 40 degrees field of view.
        Assert.True(Vector3.Dot(player.ViewCamera.transform.forward, (face - player.ViewPosition).normalized) > 0.996f);
        Assert.True(player.ViewCamera.fieldOfView < 40f);
        Game.Wait(1.2f);
        Assert.Equal(1f, Game.Find<CanvasGroup>("Jumpscare Blackout").alpha);
        // By 1.6 s the screen is fully black and the monster stands on the kitchen lamp's approach
        // point.
        Assert.Equal(0f, Vector3.Distance(monster.position, Game.Lamp("Kitchen").ApproachPosition), 2);
        Game.Wait(0.9f);
        // By 2.5 s control is back, the view returns to 60 degrees and a recovery breath plays.
        Assert.False(player.IsCinematicLocked);
        Assert.Equal(60f, player.ViewCamera.fieldOfView);
        Assert.Contains("sound Recovery Breath at 0.5", Game.Sounds());
        Assert.InRange(Game.Clock, before - 61, before - 59);
        // The box is no longer held and lies inside the viewport in front of the camera (z above
        // 0, x and y between 0 and 1).
        var seen = player.ViewCamera.WorldToViewportPoint(box.transform.position);
        Assert.True(!box.IsHeld && seen.z > 0f && seen.x > 0f && seen.x < 1f && seen.y > 0f && seen.y < 1f);
    }

    [Fact]
    public void Job19_BodyHidesInLightWithVanishSoundAndLitFootprintsFade()
    {
        Game.Start(Scenes.Night);
        var monster = Game.Hunter.transform;
        var body = monster.Find("Body").GetComponent<Renderer>();
        var presentation = monster.GetComponent<MonsterLightPresentation>();
        // In the dark at (3, 0, -4) the body renders; moved into light it is hidden, with a vanish
        // sound and a gasp.
        Game.Place(monster, 3f, 0f, -4f);
        Game.Wait(Program.Frame);
        Assert.False(body.forceRenderingOff);
        Game.Place(monster, 1.5f, 0f, 1f);
        Game.Wait(Program.Frame);
        Assert.True(body.forceRenderingOff);
        var sounds = Game.Sounds();
        Assert.Contains("sound Monster Vanish at 1", sounds);
        Assert.Contains("sound Gasp at 1", sounds);
        // A lit step leaves one print and plays one of three step clips at 0.9, at about half
        // pitch.
        presentation.PlayFootstep(monster.Find("Left Foot"), true);
        Game.Wait(Program.Frame);
        Assert.Equal(1, Footprints());
        Assert.Matches("sound Monster Step [1-3] at 0.9", Game.Sounds());
        Assert.InRange(monster.Find("Steps").GetComponent<AudioSource>().pitch, 0.48f, 0.54f);
        var print = Object.FindObjectsByType<MeshRenderer>().First(renderer => renderer.enabled && renderer.name.StartsWith("Footprint "));
        // The quad's front face (clockwise, as Unity draws it) must face up out of the lit floor.
        var quad = print.GetComponent<MeshFilter>().sharedMesh;
        var corners = quad.vertices;
        var face = quad.triangles;
        // The cross product of the first triangle's edges gives that front-face normal in mesh
        // space.
        var front = Vector3.Cross(corners[face[1]] - corners[face[0]], corners[face[2]] - corners[face[0]]);
        // Rotated into world space, its y must be positive.
        Assert.True((print.transform.rotation * front).y > 0f);
        var block = new MaterialPropertyBlock();
        Game.Wait(2.5f);
        print.GetPropertyBlock(block);
        // The opacity, read from the print's property block, has faded to 0.6–0.75 after 2.5 s;
        // 1.6 s later the print is gone.
        Assert.InRange(block.GetFloat(Shader.PropertyToID("_Opacity")), 0.6f, 0.75f);
        Game.Wait(1.6f);
        Assert.Equal(0, Footprints());
        // In the dark the body shows and leaves no print; unwatched, it vanishes silently.
        Game.Place(monster, 3f, 0f, -4f);
        presentation.PlayFootstep(monster.Find("Left Foot"), true);
        Game.Wait(Program.Frame);
        Assert.Equal(0, Footprints());
        Assert.False(body.forceRenderingOff);
        // The player is moved and turned away, so the monster hides unwatched.
        Game.Place(Game.Player, 0f, 0f, -1.6f, 180f);
        Game.Place(monster, 1.5f, 0f, 1f);
        // Empties the log so the check below sees only this frame's sounds.
        Game.Sounds();
        Game.Wait(Program.Frame);
        Assert.True(body.forceRenderingOff);
        Assert.DoesNotContain("Vanish", Game.Sounds());
    }

    [Fact]
    public void Job20_AnimatorFollowsMovementAndStepEventsOfTheMatchingClipPlay()
    {
        Game.Start(Scenes.Night);
        var hunter = Game.Hunter;
        var animator = hunter.GetComponent<Animator>();
        var movement = hunter.GetComponent<NavMeshMonsterMovement>();
        AnimationClip bent = new(), upright = new();
        // An empty clip stands in for the bent walk so events can be fired from it; upright is any
        // other clip.
        Scenes.Set(hunter.GetComponent<MonsterAnimation>(), "bentWalk", bent);
        Game.Place(hunter, 0f, 0f, 1.6f);
        Game.Hunt("Kitchen");
        Game.Wait(1f);
        Assert.True(animator.GetBool(Animator.StringToHash("IsMoving")));
        Assert.Equal(1f, animator.GetFloat(Animator.StringToHash("WalkRate")), 2);
        // Fires OnMonsterStep from the given clip and foot, fails on a logged exception, and
        // returns how many monster steps were logged.
        int Step(AnimationClip clip, int foot)
        {
            Game.Sounds();
            EngineHost.FireAnimationEvent(animator, clip, "OnMonsterStep", foot);
            var log = Game.Sounds();
            Assert.DoesNotContain("exception", log);
            return log.Split('\n').Count(line => line.Contains("Monster Step"));
        }
        // Upright, the bent clip's events are ignored, foot 2 logs nothing, and a repeated foot 0
        // is dropped, so feet must alternate.
        Assert.Equal(0, Step(bent, 0));
        Assert.Equal(0, Step(upright, 2));
        Assert.Equal(1, Step(upright, 0));
        Assert.Equal(0, Step(upright, 0));
        Assert.Equal(1, Step(upright, 1));
        // Steps until the doorway crouch passes 0.9, then checks the animator's DoorBend matches
        // it and only the bent clip's events play.
        for (int frame = 0; frame < 180 && movement.CrouchAmount < 0.9f; frame++)
            EngineHost.Step(Program.Frame);
        Assert.Equal(movement.CrouchAmount, animator.GetFloat(Animator.StringToHash("DoorBend")));
        Assert.True(movement.CrouchAmount >= 0.9f);
        Assert.Equal(0, Step(upright, 0));
        Assert.Equal(1, Step(bent, 0));
    }

    [Fact]
    public void Job21_MasterVolumeScalesChannelsAndRainFollowsThePlace()
    {
        Game.Start(Scenes.Night);
        Game.Hunter.gameObject.SetActive(false);
        var player = Game.Player;
        // At master volume 0.5 the box pickup (0.5 elsewhere) logs 0.25 and the lamp break (0.8
        // elsewhere) 0.4.
        GameAudioSettings.Current.MasterVolume = 0.5f;
        Game.Run("look 418 -361", "press leftButton");
        Game.Lamp("Kitchen").TryBreak();
        var sounds = Game.Sounds();
        Assert.Contains("sound Box Pickup at 0.25", sounds);
        Assert.Contains("sound Lamp Break at 0.4", sounds);
        Game.Wait(5f);
        var rain = Object.FindObjectsByType<AudioSource>().First(source => source.clip != null && source.clip.name == "Rain");
        // The rain level at the start spot.
        Assert.Equal(0.009f, rain.volume, 4);
        Game.Place(player, 4.4f, 3.2f, 8.5f);
        Game.Wait(Program.Frame);
        // One frame after moving upstairs the level has only just risen, so rain volume eases
        // toward the new place.
        Assert.InRange(rain.volume, 0.0091f, 0.011f);
        Game.Wait(5f);
        Assert.Equal(0.0175f, rain.volume, 4);
        Game.Place(player, 3f, 0f, -4.5f);
        Game.Wait(5f);
        // After 5 s at each spot: 0.0175 upstairs, above 0.019 at this one.
        Assert.True(rain.volume > 0.019f);
        // With the listener paused the rain level stays put even as the player moves.
        AudioListener.pause = true;
        float paused = rain.volume;
        Game.Place(player, 0f, 0f, -1.6f);
        Game.Wait(1f);
        Assert.Equal(paused, rain.volume);
    }

    [Fact]
    public void Job22_DemoMonsterWalksStraightToALampAndBreaksIt()
    {
        Game.Start(Scenes.LampDemo);
        var hunter = Game.Hunter;
        Game.Wait(2.6f);
        var lamp = (LampTarget)hunter.CurrentTarget;
        // In the demo the monster reaches its lamp's approach point by 2.6 s and breaks it by 2.9
        // s.
        Assert.Equal(0f, Vector3.Distance(lamp.ApproachPosition, hunter.transform.position), 2);
        Game.Wait(0.3f);
        Assert.True(lamp.IsBroken);
        Assert.False(lamp.transform.Find("Intact Panel").gameObject.activeSelf);
        Assert.True(lamp.transform.Find("Broken Panel").gameObject.activeSelf);
        // Repair swaps the broken panel back for the intact one at once.
        lamp.TryRepair();
        Assert.True(lamp.transform.Find("Intact Panel").gameObject.activeSelf);
        Assert.False(lamp.transform.Find("Broken Panel").gameObject.activeSelf);
    }
}
