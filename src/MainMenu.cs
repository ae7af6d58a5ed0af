/*
 * Runs the main menu: it forces borderless fullscreen before any scene loads, wires the Play and
 * Exit buttons, and plays a timed start sequence before handing over to the gameplay scene.
 * BeginGame starts the StartGame coroutine. That coroutine begins loading the gameplay scene in
 * the background but holds back its activation, and it drives a shared transition value from 0 to
 * 1 over StartDuration. Each LateUpdate reads that value to fade the music and to zoom and pan the
 * background. The starting flag, set once the sequence begins, blocks a second start and blocks
 * Quit.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

[DisallowMultipleComponent]
[RequireComponent(typeof(MenuAudioSettings))]
public sealed class MainMenu : MonoBehaviour
{
    public const string ScenePath = "Assets/Scenes/MainMenu.unity";
    /// <summary>
    /// Only the build index for this path is used; a path absent from the build scene list makes
    /// StartGame log an error and return without changing anything.
    /// </summary>
    private const string GameplayScene = "Assets/Scenes/SampleScene.unity";
    /// <summary>
    /// Normalized UV point that the background view drifts toward as the transition runs, starting
    /// from the image centre (0.5, 0.5).
    /// </summary>
    private static readonly Vector2 WindowFocus = new(0.574f, 0.475f);
    private const float StartDuration = 2.6f;

    [SerializeField] private RawImage background;
    [SerializeField] private Image darkness;
    [SerializeField] private CanvasGroup choices;
    [SerializeField] private Button playButton;
    [SerializeField] private Button exitButton;
    [SerializeField] private AudioSource music;
    [SerializeField] private AudioSource effects;
    [SerializeField] private AudioClip startSound;

    private bool starting;
    /// <summary>
    /// Written by StartGame and read by LateUpdate every frame; stays 0 until a start begins and
    /// ends at exactly 1.
    /// </summary>
    private float transition;
    private MenuAudioSettings audioSettings;

    // Runs before scene components, preventing an exclusive-fullscreen flash.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
    private static void StartInBorderlessFullscreen()
    {
        DisplayInfo display = Screen.mainWindowDisplayInfo;
        // Warm launches can report 0x0; keep the current native resolution then.
        if (display.width > 0 && display.height > 0)
        {
            // Requests the display's own size so the borderless window covers the whole monitor.
            Screen.SetResolution(display.width, display.height, FullScreenMode.FullScreenWindow);
        }
        else
        {
            Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
        }
    }

    private void Awake()
    {
        // Cursor state is global in Unity, so whatever lock an earlier scene left is undone here
        // and the buttons can be clicked.
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;

        audioSettings = GetComponent<MenuAudioSettings>();
        // Sets the volume once here so the first frame already plays at the configured level,
        // before LateUpdate takes over.
        music.volume = audioSettings.MusicVolume;

        playButton.onClick.AddListener(BeginGame);
        exitButton.onClick.AddListener(Quit);
        AddHoverFeedback(playButton);
        AddHoverFeedback(exitButton);
    }

    private void LateUpdate()
    {
        // Music fades linearly with the transition, and the settings are read every frame. At
        // transition 0.5 with a MusicVolume of 0.45, the volume is 0.225.
        music.volume = audioSettings.MusicVolume * (1f - transition);

        Rect rect = background.rectTransform.rect;
        // A zero-sized rect before layout would give a zero or infinite aspect, so the UV update
        // waits for a real size.
        if (rect.width <= 0f || rect.height <= 0f)
        {
            return;
        }

        float imageAspect = (float)background.texture.width / background.texture.height;
        float targetAspect = rect.width / rect.height;
        // Crops the texture to fill the rect. A 16:9 texture (1.778) in a 4:3 rect (1.333) gives
        // fitSize (0.75, 1), so three quarters of the width is shown at full height.
        Vector2 fitSize = new(Mathf.Min(1f, targetAspect / imageAspect),
            Mathf.Min(1f, imageAspect / targetAspect));
        float zoom = Mathf.Lerp(1f, 1.34f, Mathf.SmoothStep(0f, 1f, transition));
        // At full transition the zoom is 1.34, and the 4:3 example shows about (0.56, 0.75) of the
        // texture.
        Vector2 uv = fitSize / zoom;
        Vector2 margin = uv * 0.5f;
        Vector2 focus = Vector2.Lerp(new Vector2(0.5f, 0.5f), WindowFocus, transition);
        // The clamp keeps the visible window inside the texture. In the 4:3 example at transition
        // 0, x may range over 0.375 to 0.625, while y is pinned at 0.5 because the full height is
        // already shown.
        focus.x = Mathf.Clamp(focus.x, margin.x, 1f - margin.x);
        focus.y = Mathf.Clamp(focus.y, margin.y, 1f - margin.y);
        background.uvRect = new Rect(focus - margin, uv);
    }

    private void AddHoverFeedback(Button button)
    {
        // Selectable shows its selected colour in preference to the highlighted one. Swapping the
        // selected colour on hover makes a selected button still light up under the pointer.
        EventTrigger trigger = button.gameObject.AddComponent<EventTrigger>();
        // Captured once at setup, so pointer exit always restores the inspector's selected colour.
        Color selected = button.colors.selectedColor;

        EventTrigger.Entry enter = new() { eventID = EventTriggerType.PointerEnter };
        enter.callback.AddListener(_ => SetSelectedColor(button, button.colors.highlightedColor));
        trigger.triggers.Add(enter);

        EventTrigger.Entry exit = new() { eventID = EventTriggerType.PointerExit };
        exit.callback.AddListener(_ => SetSelectedColor(button, selected));
        trigger.triggers.Add(exit);
    }

    private static void SetSelectedColor(Button button, Color selected)
    {
        // ColorBlock is a struct, so it must be copied, changed and assigned back for the button
        // to see the change.
        ColorBlock colors = button.colors;
        colors.selectedColor = selected;
        button.colors = colors;
    }

    public void BeginGame()
    {
        if (!starting)
        {
            StartCoroutine(StartGame());
        }
    }

    private IEnumerator StartGame()
    {
        int gameplayBuildIndex = SceneUtility.GetBuildIndexByScenePath(GameplayScene);
        // Returns before starting is set, so the buttons stay usable after this error.
        if (gameplayBuildIndex < 0)
        {
            Debug.LogError("The gameplay scene is missing from the build scene list.", this);
            yield break;
        }

        starting = true;
        choices.interactable = false;
        if (EventSystem.current != null)
        {
            // Clears the clicked button's selected state so it doesn't keep its selected look
            // while the menu fades.
            EventSystem.current.SetSelectedGameObject(null);
        }
        if (startSound != null)
        {
            effects.PlayOneShot(startSound, audioSettings.StartVolume);
        }

        AsyncOperation load = SceneManager.LoadSceneAsync(gameplayBuildIndex);
        // The scene keeps loading in the background but can't replace the menu until the sequence
        // finishes.
        load.allowSceneActivation = false;

        // Unscaled time lets the sequence run its 2.6 seconds even when the time scale is zero.
        for (float elapsed = 0f; elapsed < StartDuration; elapsed += Time.unscaledDeltaTime)
        {
            transition = elapsed / StartDuration;
            // The choices are fully gone by a third of the sequence, about 0.87 seconds.
            choices.alpha = 1f - Mathf.SmoothStep(0f, 1f, transition * 3f);
            // The black overlay stays clear until 15% of the sequence, then becomes opaque by 90%.
            darkness.color = new Color(0f, 0f, 0f,
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.9f, transition)));
            yield return null;
        }

        // Forces the exact end state, because the loop exits on whatever frame passes
        // StartDuration.
        transition = 1f;
        choices.alpha = 0f;
        darkness.color = Color.black;
        music.Stop();
        // Activation only happens once the loading has reached its ready point, so the switch can
        // wait past the fade if loading is slow.
        load.allowSceneActivation = true;
    }

    public void Quit()
    {
        // Ignored once a start is under way, so the player can't quit in the middle of the scene
        // change.
        if (!starting)
        {
            Application.Quit();
        }
    }
}
