/*
 * Covers the menu scene and the first-person player: window mode at start, the menu's cursor,
 * music and hover tint, the Play and Exit flow with its fade into the night, then looking,
 * walking, sprinting, climbing, jumping, footsteps, crouching and the pause and cinematic locks.
 * Most tests start through Game.Start; some register scenes and start EngineHost directly so they
 * can set state before the first frame or leave a scene out. Assertions read engine state (Screen,
 * Cursor, transforms, audio sources, UI components) and the log from Game.Sounds.
 */
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

public class MenuAndPlayerTests
{
    [Fact]
    public void Job01_WindowTurnsBorderlessFullScreenAtDisplaySize()
    {
        // Starting with no scene must switch to a borderless full-screen window at 1920 by 1080.
        Game.Start(null);
        Assert.Equal((1920, 1080, FullScreenMode.FullScreenWindow), (Screen.width, Screen.height, Screen.fullScreenMode));
    }

    [Fact]
    public void Job02_MenuFreesCursorPlaysMusicAndTintsHoveredButton()
    {
        Scenes.Register();
        // The cursor is locked and hidden before start, so the check shows the menu frees it.
        Cursor.lockState = CursorLockMode.Locked;
        Cursor.visible = false;
        EngineHost.Start(null);
        Assert.Equal((CursorLockMode.None, true), (Cursor.lockState, Cursor.visible));
        var music = Game.Find<AudioSource>("Music");
        Scenes.Set(Game.One<MenuAudioSettings>(), "masterVolume", 0.5f);
        // One frame lets the changed master volume reach the music source.
        Game.Wait(Program.Frame);
        Assert.True(music.isPlaying);
        Assert.Equal(0.225f, music.volume, 3);
        var play = Game.Find<Button>("Play");
        var normal = play.colors.selectedColor;
        // Hovering Play tints its selected colour orange; leaving restores the colour read before.
        Game.Run("hover Play");
        Assert.Equal(new Color(1f, 0.78f, 0.42f), play.colors.selectedColor);
        Game.Run("leave Play");
        Assert.Equal(normal, play.colors.selectedColor);
    }

    [Fact]
    public void Job03_PlayFadesZoomsAndOpensTheNight()
    {
        Game.Start(null);
        Game.Run("click Play");
        Assert.Contains("sound Start Game at 0.85", Game.Sounds());
        Game.Wait(1.2f);
        // A second click and a direct BeginGame call during the transition must not start it
        // again, so no new start sound is logged.
        Game.Run("click Play");
        Game.One<MainMenu>().BeginGame();
        Assert.DoesNotContain("Start Game", Game.Sounds());
        // Mid-transition the choices are hidden, the darkness is part-way in, the background is
        // zoomed (uv width under 0.95) and the music is lowered.
        Assert.Equal(0f, Game.Find<CanvasGroup>("Choices").alpha);
        Assert.InRange(Game.Find<Image>("Darkness").color.a, 0.2f, 0.9f);
        Assert.True(Game.Find<RawImage>("Background").uvRect.width < 0.95f);
        Assert.True(Game.Find<AudioSource>("Music").volume < 0.3f);
        // The switch falls between 2.5 s (1.2 + 1.3) and 2.65 s after the click.
        Game.Wait(1.3f);
        Assert.Equal(Scenes.Menu, SceneManager.GetActiveScene().path);
        Game.Wait(0.15f);
        Assert.Equal(Scenes.Night, SceneManager.GetActiveScene().path);

        // A build list without the night: the click logs an error and the menu stays usable.
        Scenes.Register();
        // Rebuilds the engine with only the menu, reaching the private static BuildMenu by
        // reflection.
        EngineHost.Reset();
        var buildMenu = typeof(Scenes).GetMethod("BuildMenu", BindingFlags.NonPublic | BindingFlags.Static);
        EngineHost.AddScene(Scenes.Menu, buildMenu.CreateDelegate<Action>());
        EngineHost.Start(null);
        Game.Run("click Play");
        // Errors are read from the same log as sounds.
        Assert.Contains("error: The gameplay scene is missing", Game.Sounds());
        Assert.True(Game.Find<CanvasGroup>("Choices").interactable);
        Game.Run("click Exit");
        Assert.True(EngineHost.HasQuit);
    }

    [Fact]
    public void Job04_ExitQuitsUnlessStarting()
    {
        Game.Start(null);
        Game.Run("click Exit");
        Assert.True(EngineHost.HasQuit);
        Game.Start(null);
        Game.Run("click Play", "click Exit");
        // After Play is clicked, both the Exit button and a direct Quit call are ignored.
        Game.One<MainMenu>().Quit();
        Assert.False(EngineHost.HasQuit);
    }

    [Fact]
    public void Job05_LookAndMoveTurnWalkSprintAndClimb()
    {
        Game.Start(Scenes.Night);
        var player = Game.Player;
        // The horizontal delta turns the body to 90 degrees yaw; the large vertical one leaves the
        // camera pitched at 85.
        Game.Run("look 750 0", "look 0 -1000");
        Assert.Equal(90f, player.transform.eulerAngles.y, 1);
        Assert.Equal(85f, player.ViewCamera.transform.localEulerAngles.x, 1);
        // Facing +x from x = -4: 1 s walking ends near -1.56 (about 2.44 m) and 1 s sprinting near
        // 2.49 (about 4.05 m), on the floor throughout.
        Game.Place(player, -4f, 0f, 1f, 90f);
        Game.Run("hold w 1");
        Assert.Equal(-1.56f, player.transform.position.x, 1);
        Game.Run("hold leftShift+w 1");
        Assert.Equal(2.49f, player.transform.position.x, 1);
        Assert.Equal(0f, player.transform.position.y, 2);
        Game.Place(player, 5.5f, 0f, -1.5f);
        // Walking 3 s from here ends 3.2 m up, the height where the chase test puts the hunter.
        Game.Run("hold w 3");
        Assert.Equal(3.2f, player.transform.position.y, 2);
        Cursor.lockState = CursorLockMode.None;
        // A click in play relocks a freed cursor.
        Game.Run("press leftButton");
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
    }

    [Fact]
    public void Job06_JumpLandsAndPacesFootsteps()
    {
        Game.Start(Scenes.Night);
        var player = Game.Player;
        Game.Wait(0.2f);
        Game.Run("press space");
        float top = 0f;
        // Samples the height each frame for 60 frames to find the jump's peak.
        for (int frame = 0; frame < 60; frame++)
        {
            EngineHost.Step(Program.Frame);
            top = Mathf.Max(top, player.transform.position.y);
        }
        Assert.InRange(top, 0.75f, 0.9f);
        var sounds = Game.Sounds();
        Assert.Contains("sound Jump at 0.3", sounds);
        Assert.Contains("sound Landing at 0.3", sounds);
        // A fixed seed makes the footstep clip choice repeatable.
        UnityEngine.Random.InitState(6);
        Game.Place(player, -6f, 0f, 0.5f, 90f);
        Game.Run("hold w 3");
        var steps = Game.Sounds().Split('\n').Where(line => line.Contains("Step")).ToList();
        Assert.InRange(steps.Count, 4, 5);
        // Each step line is compared with the one before it, so no clip plays twice in a row.
        Assert.All(steps.Skip(1).Zip(steps), pair => Assert.NotEqual(pair.First, pair.Second));
    }

    [Fact]
    public void Job07_CrouchLowersSlowsAndStaysUnderTheBeam()
    {
        Game.Start(Scenes.Night);
        var player = Game.Player;
        var capsule = player.GetComponent<CharacterController>();
        // Crouch-walking 1 s facing -z: the capsule drops to 1.15 m, the camera from 1.62 to 0.97,
        // and the player covers about 1.22 m, half the 2.44 m walked in Job05.
        Game.Place(player, -4.5f, 0f, -1f, 180f);
        Game.Run("hold leftCtrl+w 1");
        Assert.Equal(1.15f, capsule.height, 2);
        Assert.Equal(0.97f, player.ViewCamera.transform.localPosition.y, 2);
        Assert.Equal(-2.22f, player.transform.position.z, 1);
        // After the key is let go the player stays crouched here, under the beam the test's name
        // refers to.
        Game.Wait(0.3f);
        Assert.Equal(1.15f, capsule.height, 2);
        // Walking on for 1 s restores the standing capsule and camera height.
        Game.Run("hold w 1");
        Assert.Equal(1.8f, capsule.height, 2);
        Assert.Equal(1.62f, player.ViewCamera.transform.localPosition.y, 2);
    }

    [Fact]
    public void Job08_PauseAndCinematicLockHoldTurnAndReleaseThePlayer()
    {
        Game.Start(Scenes.Night);
        var player = Game.Player;
        Game.Wait(0.1f);
        var start = player.transform.position;
        // While paused the cursor is freed and look and move input change neither position nor
        // yaw.
        player.SetPaused(true);
        Game.Run("look 300 0", "hold w 0.5");
        Assert.Equal((CursorLockMode.None, start, 0f), (Cursor.lockState, player.transform.position, player.transform.eulerAngles.y));
        player.SetPaused(false);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        // The cinematic lock also blocks look and move input.
        player.SetCinematicLocked(true);
        Game.Run("look 300 0", "hold w 0.5");
        Assert.Equal((start, 0f), (player.transform.position, player.transform.eulerAngles.y));
        // While locked, TurnCinematicView sets the yaw to 30 degrees.
        player.TurnCinematicView(player.ViewPosition + Vector3.right, 30f);
        Assert.Equal(30f, player.transform.eulerAngles.y, 1);
        player.SetCinematicLocked(false);
        // Once unlocked the same call changes nothing: the yaw stays 30.
        player.TurnCinematicView(player.ViewPosition - Vector3.forward, 30f);
        Assert.Equal(30f, player.transform.eulerAngles.y, 1);
        Game.Run("hold w 0.5");
        Assert.True(Vector3.Distance(start, player.transform.position) > 1f);
        // Empties the log so only the breath is checked.
        Game.Sounds();
        // A 1 s clip made in code (44100 samples at 44100 Hz) is logged under its own name at the
        // given volume.
        player.PlayScaredBreath(AudioClip.Create("Fright", 44100, 1, 44100, false), 0.5f);
        Assert.Contains("sound Fright at 0.5", Game.Sounds());
    }
}
