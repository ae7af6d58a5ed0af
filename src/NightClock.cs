/*
 * Runs the night's survival clock on the player object. Each unpaused frame, Update counts broken
 * active lamps among the fixtures collected at Awake. Advance then moves progress forward in
 * light, at a speed set by that count, or backwards after a darkness grace period. UpdateHud
 * renders progress as HH:MM with hints and a small bar, in a HUD built entirely in code under the
 * assigned canvas. Reaching six hours sets won, locks the player, fades the screen to black and
 * loads the Dawn scene. The darkness and continuousLight timers are shared between Advance and
 * UpdateHud.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using SyteVex.Monster;

/// <summary>
/// The six night hours. Each second in light advances the clock; broken lamps
/// slow it to 80, 60, then 35 percent, and enough broken lamps stop it.
/// After a grace period in darkness, time runs backwards.
/// The countdown and the hints are children of the clock panel, and all of them
/// vanish while paused.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(FirstPersonController), typeof(PlayerLightZones))]
public sealed class NightClock : MonoBehaviour
{
    private const int HoursToSurvive = 6;
    private const int MinutesPerHour = 60;
    /// <summary>
    /// Indexed by the broken-lamp count and capped at the last entry. With a stop threshold above
    /// 4, three or more broken lamps all run at 0.35.
    /// </summary>
    private static readonly float[] LightSpeeds = { 1f, 0.8f, 0.6f, 0.35f };
    private static readonly Vector2 TopRight = new(1f, 1f);
    private static readonly Vector2 TopCenter = new(0.5f, 1f);
    private const float HudWidth = 224f;
    private const float BarWidth = 156f;
    private const float HintFontSize = 14f;
    private const float DawnFadeSeconds = 1f;

    [SerializeField] private Canvas hud;
    /// <summary>
    /// With the default of 30, the night lasts 180 seconds of progress at full speed.
    /// </summary>
    [SerializeField, Min(0.1f)] private float secondsPerHour = 30f;
    [SerializeField, Min(0.1f)] private float darknessGraceSeconds = 5f;
    [SerializeField, Min(0.1f)] private float lightResetSeconds = 5f;
    [SerializeField, Range(0f, 1f)] private float rewindSpeed = 0.5f;
    [SerializeField, Min(1)] private int brokenLampStopThreshold = 4;

    private FirstPersonController player;
    private PlayerLightZones lightZones;
    private HashSet<CeilingLamp> fixtures;

    private RectTransform panel;
    private TextMeshProUGUI clock;
    private TextMeshProUGUI status;
    private TextMeshProUGUI stopped;
    private RectTransform bar;
    private RectTransform barFill;
    private GameObject dawnFade;

    /// <summary>
    /// Progress is measured in seconds, from 0 to HoursToSurvive * secondsPerHour.
    /// </summary>
    private float progress;
    /// <summary>
    /// Capped at darknessGraceSeconds; it clears only after lightResetSeconds of uninterrupted
    /// light.
    /// </summary>
    private float darkness;
    private float continuousLight;
    /// <summary>
    /// Starting at -1 forces the first UpdateHud call to write the clock text.
    /// </summary>
    private int shownMinute = -1;
    private bool won;

    /// <summary>True once all night hours have been survived.</summary>
    public bool HasWon => won;

    /// <summary>True once darkness has outlasted its grace period and time runs backwards.</summary>
    private bool RewindThresholdReached => darkness >= darknessGraceSeconds;

    private void Awake()
    {
        player = GetComponent<FirstPersonController>();
        lightZones = GetComponent<PlayerLightZones>();
        // Collected once, so lamps that appear later are not counted.
        fixtures = lightZones.CollectFixtures();

        // Tolerate scenes whose HUD is missing; the clock then runs without a display.
        if (hud == null)
        {
            return;
        }

        // Missing font assets leave TMP's default font in place.
        TMP_FontAsset clockFont = Resources.Load<TMP_FontAsset>("NightClock/Clock Digits");
        TMP_FontAsset labelFont = Resources.Load<TMP_FontAsset>("NightClock/Menu and Hints");
        if (labelFont == null)
        {
            labelFont = Resources.Load<TMP_FontAsset>("NightClock/Clock Labels");
        }

        // The panel sits 18 units left of and 20 units below the canvas's top-right corner, and
        // every label, hint and bar is parented under it.
        panel = CreateRect("Night Clock", hud.transform, new Vector2(-18f, -20f),
            new Vector2(HudWidth, 112f), TopRight);

        clock = CreateLabel("Time", Vector2.zero, 36, 32f, clockFont);
        clock.color = Color.white;

        status = CreateHint("Light Status", labelFont);
        stopped = CreateHint("Broken Lamps Status", labelFont);

        // Thin centered progress rail below the clock.
        bar = CreateRect("Countdown", panel, new Vector2(0f, -67f),
            new Vector2(BarWidth, 4f), TopCenter);
        AddImage(bar, new Color(0f, 0f, 0f, 0.55f));

        barFill = CreateRect("Remaining", bar, Vector2.zero, new Vector2(BarWidth, 4f),
            TopCenter);
        AddImage(barFill, Color.white);
    }

    private void Update()
    {
        if (won)
        {
            return;
        }

        // While paused or in a cinematic the panel is hidden and the clock does not advance at
        // all.
        bool visible = !player.IsPaused && !player.IsCinematicLocked;
        if (panel != null)
        {
            panel.gameObject.SetActive(visible);
        }
        if (!visible)
        {
            return;
        }

        bool inLight = lightZones.IsInLight;
        int broken = 0;
        foreach (CeilingLamp fixture in fixtures)
        {
            if (fixture != null && fixture.isActiveAndEnabled && fixture.IsBroken)
            {
                broken++;
            }
        }

        Advance(Time.deltaTime, inLight, broken);
        // Advance may have just won and hidden the panel, so the HUD is not refreshed after that.
        if (won)
        {
            return;
        }

        UpdateHud(inLight, broken >= brokenLampStopThreshold);
    }

    private void Advance(float delta, bool inLight, int broken)
    {
        if (inLight)
        {
            float progressDelta = delta;
            // Once darkness reaches its threshold, the first seconds of continuous
            // light refill the fuse without moving the clock forward.
            if (darkness > 0f)
            {
                continuousLight += delta;
                if (RewindThresholdReached)
                {
                    // With the default 5-second reset and continuousLight moving from 4.95 to
                    // 5.05, only 0.05 seconds count toward progress that frame.
                    progressDelta = Mathf.Max(0f, continuousLight - lightResetSeconds);
                }
                if (continuousLight >= lightResetSeconds)
                {
                    darkness = 0f;
                    continuousLight = 0f;
                }
            }

            // At or above the threshold the clock stands still in light, though the darkness
            // timers still recover.
            if (broken < brokenLampStopThreshold)
            {
                progress += progressDelta * LightSpeeds[Mathf.Min(broken, LightSpeeds.Length - 1)];
            }

            // Clamped, so the win triggers once, at exactly 180 with the defaults.
            if (progress >= HoursToSurvive * secondsPerHour)
            {
                progress = HoursToSurvive * secondsPerHour;
                won = true;
                player.SetCinematicLocked(true);
                if (panel != null)
                {
                    panel.gameObject.SetActive(false);
                }
                StartCoroutine(FadeToDawn());
            }
            return;
        }

        // The grace period separates brief gaps in the light from real
        // abandonment. No reverse time is gained while darkness is building.
        continuousLight = 0f;
        // Only darkness beyond the grace period rewinds time. With darkness 4.9 and a 0.2-second
        // frame, 0.1 seconds pass the 5-second grace, which removes 0.05 progress at the default
        // rewind speed of 0.5.
        float rewindDuration = Mathf.Max(0f, darkness + delta - darknessGraceSeconds);
        darkness = Mathf.Min(darkness + delta, darknessGraceSeconds);
        progress = Mathf.Max(0f, progress - rewindDuration * rewindSpeed);
    }

    /// <summary>Jump scares deliberately undo one full hour of survival.</summary>
    internal void OnJumpscare()
    {
        if (!won)
        {
            // One hour is secondsPerHour of progress, so the clock drops 60 minutes, but not below
            // 00:00.
            progress = Mathf.Max(0f, progress - secondsPerHour);
        }
    }

    /// <summary>Fades gameplay out behind an opaque overlay, then loads Dawn.</summary>
    private IEnumerator FadeToDawn()
    {
        dawnFade = new GameObject("Fade to Dawn", typeof(RectTransform), typeof(Canvas));
        Canvas canvas = dawnFade.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // The highest sorting order a canvas accepts, so the overlay draws above every other
        // canvas.
        canvas.sortingOrder = short.MaxValue;
        RectTransform fade = CreateRect("Black", dawnFade.transform, Vector2.zero, Vector2.zero,
            Vector2.zero);
        // Anchors stretched from corner to corner with a zero size delta make the image fill the
        // screen.
        fade.anchorMax = Vector2.one;
        Image image = fade.gameObject.AddComponent<Image>();
        image.raycastTarget = false;
        image.color = Color.clear;

        // Unscaled time keeps the fade running even if the time scale is zero.
        for (float elapsed = 0f; elapsed < DawnFadeSeconds; elapsed += Time.unscaledDeltaTime)
        {
            image.color = new Color(0f, 0f, 0f,
                Mathf.SmoothStep(0f, 1f, elapsed / DawnFadeSeconds));
            yield return null;
        }
        image.color = Color.black;
        // Waits one more frame so a fully black frame is drawn before the synchronous scene load.
        yield return null;
        UnityEngine.SceneManagement.SceneManager.LoadScene(
            "Assets/Scenes/Dawn.unity");
    }

    private void UpdateHud(bool inLight, bool lampsStopped)
    {
        if (panel == null)
        {
            return;
        }

        // The evenly distributed six-hour progress becomes whole minutes.
        int minute = Mathf.FloorToInt(progress / secondsPerHour * MinutesPerHour);
        // The minute counter uses the clock text's own scale. With 45 progress at 30 seconds per
        // hour, the minute is 90 and the text reads "01:30". The text is only rebuilt when the
        // minute changes.
        if (shownMinute != minute)
        {
            shownMinute = minute;
            clock.text = $"{minute / MinutesPerHour:00}:{minute % MinutesPerHour:00}";
        }

        // There are four cases. In light with no rewind threshold reached, the status and bar are
        // hidden. In darkness before the grace period ends, the darkness hint and bar show. While
        // rewinding, only the hint shows. Back in light after a rewind (draining), the
        // stay-in-light hint and bar show.
        bool rewinding = !inLight && RewindThresholdReached;
        bool draining = inLight && RewindThresholdReached;
        status.gameObject.SetActive(!inLight || draining);
        status.text = inLight ? "Оставайтесь на свету" : "В темноте время пойдёт назад";
        bar.gameObject.SetActive((!inLight && !rewinding) || draining);
        if (bar.gameObject.activeSelf)
        {
            // The bar shrinks as darkness builds or as the light refill progresses. Two seconds of
            // darkness of five leave 60%, or 93.6 of 156 units.
            float remaining = draining
                ? 1f - continuousLight / lightResetSeconds
                : 1f - darkness / darknessGraceSeconds;
            barFill.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal,
                BarWidth * Mathf.Clamp01(remaining));
        }

        stopped.gameObject.SetActive(lampsStopped);
        stopped.text = "Время стоит, чините лампы";
        // The broken-lamps hint takes the status hint's slot at -40 when that hint is hidden, and
        // moves below it or below the bar otherwise.
        stopped.rectTransform.anchoredPosition =
            new Vector2(0f, (!inLight || draining)
                ? (bar.gameObject.activeSelf ? -76f : -62f)
                : -40f);
    }

    private void OnDisable()
    {
        if (panel != null)
        {
            panel.gameObject.SetActive(false);
        }
        if (dawnFade != null)
        {
            // Stops FadeToDawn before it can load the Dawn scene, then removes its overlay.
            StopAllCoroutines();
            Destroy(dawnFade);
        }
    }

    private void OnDestroy()
    {
        // The panel lives under the HUD canvas rather than this object, so it has to be destroyed
        // explicitly.
        if (panel != null)
        {
            Destroy(panel.gameObject);
        }
    }

    /// <summary>One compact top-center warning line, sized exactly to its current text.</summary>
    private TextMeshProUGUI CreateHint(string objectName, TMP_FontAsset font)
    {
        // Both hints share the slot just under the clock; UpdateHud moves the broken-lamps hint
        // when both are visible.
        TextMeshProUGUI hint = CreateLabel(objectName, new Vector2(0f, -40f), 22,
            HintFontSize, font);
        hint.gameObject.AddComponent<ContentSizeFitter>()
            .horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        return hint;
    }

    /// <summary>A tightly fitted, non-clipped label within the fixed-width panel.</summary>
    private TextMeshProUGUI CreateLabel(string objectName, Vector2 position, int height,
        float fontSize, TMP_FontAsset font)
    {
        // Requires the panel, so labels can only be created after Awake has built it.
        GameObject label = CreateRect(objectName, panel, position,
            new Vector2(HudWidth, height), TopCenter).gameObject;
        var text = label.AddComponent<TextMeshProUGUI>();
        if (font != null)
        {
            text.font = font;
        }
        text.fontSize = fontSize;
        text.alignment = TextAlignmentOptions.CenterGeoAligned;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.enableAutoSizing = false;
        text.raycastTarget = false;
        return text;
    }

    private static RectTransform CreateRect(string objectName, Transform parent,
        Vector2 position, Vector2 size, Vector2 anchor)
    {
        // The layer is copied from the parent so the new UI object is drawn by the same cameras.
        RectTransform rect = new GameObject(objectName, typeof(RectTransform))
        {
            layer = parent.gameObject.layer
        }.transform as RectTransform;
        rect.SetParent(parent, false);
        // Anchors and pivot share one point, so the position is an offset from that corner or
        // edge, and the size is the rect's actual size.
        rect.anchorMin = rect.anchorMax = rect.pivot = anchor;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return rect;
    }

    private static void AddImage(RectTransform rect, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.color = color;
        image.raycastTarget = false;
    }
}
