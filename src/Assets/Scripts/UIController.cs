/*
 * Runs a three-screen flow (Menu, Game, Finish) over a ship, the weather and the world, finding
 * any of them that are unassigned in Awake. Play fades the menu out in a coroutine and then calls
 * EnterGame. Finishing, a ship death or the menu key resets the run through ResetRunNow, usually
 * in the middle of a darkening fade, and two flags set beforehand choose whether the reset lands
 * in Menu or Game. The fade and restart coroutine handles double as busy flags that block new
 * transitions. The saved fields keep the ship's deathEnabled and the weather's autoChange while
 * Menu or Finish forces them off, and EnterGame restores them.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Смена экранов: Меню, Игра, Финиш.
///
/// По кнопке «Играть» панель меню плавно исчезает, панель игры появляется,
/// корабль получает управление, погода снова меняется сама.
///
/// Во время игры клавиша возврата открывает меню со сбросом заезда. После финиша
/// меню плавно появляется, клавиша перезапуска начинает заезд заново. Если корабль
/// погиб, заезд начинается заново без перезагрузки сцены, с затемнением экрана.
/// </summary>
public class UIController : MonoBehaviour
{
    public enum UIState { Menu, Game, Finish }

    public enum AfterDeath { Game, Menu }

    [Header("Состояние")]
    [Tooltip("С чего начинается игра. Во время игры показывает текущий режим")]
    public UIState state = UIState.Menu;

    [Header("Меню")]
    [Tooltip("Панель меню с компонентом Canvas Group — она плавно исчезает")]
    public CanvasGroup menuPanel;

    [Tooltip("Кнопка «Играть»")]
    public Button playButton;

    [Tooltip("Кнопка «Выход»")]
    public Button exitButton;

    [Tooltip("За сколько секунд меню исчезает")]
    [Min(0f)] public float fadeTime = 1.5f;

    [Header("Интерфейс игры (не обязательно)")]
    [Tooltip("Панель с игровыми надписями (километры, полоса пути) с Canvas Group. В меню скрыта, в игре плавно появляется")]
    public CanvasGroup gamePanel;

    [Header("Что останавливать в меню")]
    [Tooltip("Корабль. Если пусто — найдётся автоматически")]
    public ShipController ship;

    [Tooltip("Погода. Если пусто — найдётся автоматически")]
    public WeatherController weather;

    [Tooltip("В меню ставить спокойную погоду (ниже), чтобы волны не разгулялись до начала игры")]
    public bool setWeatherInMenu = true;

    [Tooltip("Какая погода стоит в меню и с какой начинается игра")]
    public WeatherController.WeatherClasses menuWeather = WeatherController.WeatherClasses.None;

    [Header("Гибель")]
    [Tooltip("После гибели корабля заезд начинается заново (сцена не перезагружается)")]
    public bool restartOnDeath = true;

    [Tooltip("Сколько секунд после гибели ждать перед перезапуском — чтобы было видно, как корабль тонет")]
    [Min(0f)] public float restartDelay = 2f;

    [Tooltip("Что после гибели: Menu — плавно открывается меню, Game — сразу плыть заново")]
    public AfterDeath afterDeath = AfterDeath.Menu;

    [Tooltip("Своя панель затемнения с Canvas Group (на весь экран, поверх всего). Если пусто — создаётся автоматически")]
    public CanvasGroup darkenPanel;

    [Tooltip("Затемнять экран на время перезапуска: экран темнеет, заезд начинается заново, экран светлеет")]
    public bool darkenOnRestart = true;

    [Tooltip("За сколько секунд экран темнеет и за сколько потом светлеет")]
    [Min(0f)] public float darkenTime = 0.7f;

    [Tooltip("Сколько секунд экран остаётся полностью тёмным")]
    [Min(0f)] public float darkHoldTime = 0.3f;

    [Tooltip("Цвет затемнения")]
    public Color darkenColor = Color.black;

    [Header("Возврат в меню")]
    [Tooltip("Клавиша возврата в меню во время игры: экран темнеет, заезд сбрасывается (как после гибели), открывается меню и ждёт нового старта или выхода. None — отключить")]
    public Key menuKey = Key.Escape;

    [Tooltip("Клавиша, которая после финиша делает то же, что кнопка «Играть» (начать заново). None — только кнопки")]
    public Key restartKey = Key.R;

    [Tooltip("Мир (объекты и счётчик километров). Если пусто — найдётся автоматически")]
    public WorldController world;

    [Tooltip("Заезд начался заново")]
    public UnityEngine.Events.UnityEvent onRestarted;

    [Header("Финиш")]
    [Tooltip("Не обязательно: надпись на экране после финиша (например, «Победа!» или «R — заново»). Меню открывается и без неё")]
    public GameObject restartHint;

    [Tooltip("Игрок доплыл до конечного острова")]
    public UnityEngine.Events.UnityEvent onFinish;

    [Header("События")]
    [Tooltip("Меню исчезло, игра началась")]
    public UnityEngine.Events.UnityEvent onGameStarted;

    [Tooltip("Открылось меню")]
    public UnityEngine.Events.UnityEvent onMenuOpened;

    /// <summary>
    /// Holds the running menu fade-in or fade-out coroutine. While it is non-null, Play and
    /// ReturnToMenu are ignored, and IsFading reports true.
    /// </summary>
    Coroutine fade;
    /// <summary>
    /// Holds the pending restart coroutine, for a death or a fade-only restart. While it is
    /// non-null, a new restart cannot start.
    /// </summary>
    Coroutine restart;
    /// <summary>
    /// Set by Play from Finish. It makes ResetRunNow call EnterGame even when restartToMenu is set
    /// or afterDeath is Menu. Both flags are cleared after each reset.
    /// </summary>
    bool restartToGame;
    bool restartToMenu;
    /// <summary>
    /// Weather captured in Awake, before Start's EnterMenu can switch to menuWeather. Resets use it
    /// when setWeatherInMenu is off.
    /// </summary>
    WeatherController.WeatherClasses startWeather;
    /// <summary>
    /// True while the two fields below hold the original values. Without this guard, going from
    /// Finish to Menu would overwrite them with the false that Finish had just forced.
    /// </summary>
    bool saved;
    bool savedAutoChange = true;
    bool savedDeath = true;

    // вернуться в меню во время игры, сбросив заезд
    public void ReturnToMenu()
    {
        // Works only from Game with no transition running, so repeated key presses during the
        // darkening are ignored.
        if (state != UIState.Game || fade != null || restart != null) return;

        // State stays Game until the reset runs, so Update would not stop the ship. This line
        // stops it before the screen goes dark.
        if (ship != null) ship.controlsEnabled = false;
        restartToMenu = true;
        // RestartWithFade always darkens, even when darkenOnRestart is off. RestartRun switches
        // screens immediately.
        if (darkenOnRestart) RestartWithFade();
        else RestartRun();
    }

    // true, пока идёт смена экрана
    public bool IsFading => fade != null;

    void Awake()
    {
        if (ship == null) ship = FindFirstObjectByType<ShipController>();
        if (weather == null) weather = FindFirstObjectByType<WeatherController>();

        if (playButton != null) playButton.onClick.AddListener(Play);
        if (exitButton != null) exitButton.onClick.AddListener(Exit);

        if (world == null) world = FindFirstObjectByType<WorldController>();
        // Taken before Start, so it is the scene's own starting weather.
        if (weather != null) startWeather = weather.nowWeather;
        if (ship != null) ship.onDeath.AddListener(OnShipDeath);
        if (world != null) world.onFinished.AddListener(EnterFinish);
        if (restartHint != null) restartHint.SetActive(false);
    }

    void EnterFinish()
    {
        // A repeated finish event is ignored.
        if (state == UIState.Finish) return;

        // A running fade is cancelled so that FadeInMenu below can take the fade slot.
        if (fade != null)
        {
            StopCoroutine(fade);
            fade = null;
        }

        state = UIState.Finish;

        if (ship != null)
        {
            if (!saved) savedDeath = ship.deathEnabled;
            ship.controlsEnabled = false;
            ship.deathEnabled = false;
        }

        if (weather != null)
        {
            if (!saved) savedAutoChange = weather.autoChange;
            weather.autoChange = false;
        }

        saved = true;
        if (restartHint != null) restartHint.SetActive(true);
        // меню плавно появляется поверх игры
        if (menuPanel != null)
        {
            // The menu is made visible at alpha 0. Its buttons stay disabled until FadeInMenu
            // reaches full alpha.
            SetPanel(menuPanel, 0f, true);
            SetButtons(false);
            fade = StartCoroutine(FadeInMenu());
        }

        onFinish?.Invoke();
    }

    /// <summary>
    /// Returns false for Key.None or when no keyboard is present.
    /// </summary>
    static bool PressedThisFrame(Key key) =>
        key != Key.None && Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;

    void OnShipDeath()
    {
        // A death is ignored when restarts are off or a restart is already scheduled.
        if (!restartOnDeath || restart != null) return;
        restart = StartCoroutine(RestartAfterDelay());
    }

    System.Collections.IEnumerator RestartAfterDelay()
    {
        // WaitForSeconds uses scaled time, while the darkening below uses unscaled time.
        if (restartDelay > 0f) yield return new WaitForSeconds(restartDelay);

        if (!darkenOnRestart)
        {
            // The handle is cleared first because RestartRun stops any running restart coroutine,
            // and that would include this one.
            restart = null;
            RestartRun();
            yield break;
        }

        EnsureDarkenPanel();
        // The screen fades to dark, the run resets while the screen is fully dark, the darkness
        // holds, and then the screen fades back. restart stays set throughout, which blocks Play
        // and ReturnToMenu.
        yield return Darken(0f, 1f);
        ResetRunNow();
        if (darkHoldTime > 0f) yield return new WaitForSecondsRealtime(darkHoldTime);
        yield return Darken(1f, 0f);
        restart = null;
    }

    // перезапуск заезда с затемнением, даже если darkenOnRestart выключен
    public void RestartWithFade()
    {
        if (restart != null) return;
        // Cancels a menu fade-in, for example Play pressed on Finish while the menu is still
        // appearing.
        if (fade != null) { StopCoroutine(fade); fade = null; }  // на случай перехода из меню
        restart = StartCoroutine(RestartFadeOnly());
    }

    System.Collections.IEnumerator RestartFadeOnly()
    {
        EnsureDarkenPanel();
        // Runs the same sequence as the death restart, but without the initial delay.
        yield return Darken(0f, 1f);
        ResetRunNow();
        if (darkHoldTime > 0f) yield return new WaitForSecondsRealtime(darkHoldTime);
        yield return Darken(1f, 0f);
        restart = null;
    }

    /// <summary>
    /// Alpha changes linearly over darkenTime in unscaled time. For example, with darkenTime 0.7,
    /// alpha is about 0.5 after 0.35 s. When darkenTime is 0, the loop is skipped and alpha jumps
    /// straight to the target. Without a panel, nothing happens.
    /// </summary>
    System.Collections.IEnumerator Darken(float from, float to)
    {
        if (darkenPanel == null) yield break;
        for (float t = 0f; t < darkenTime; t += Time.unscaledDeltaTime)
        {
            darkenPanel.alpha = Mathf.Lerp(from, to, t / darkenTime);
            yield return null;
        }
        darkenPanel.alpha = to;
    }

    void EnsureDarkenPanel()
    {
        if (darkenPanel == null)
        {
            // Builds an overlay canvas with a full-screen stretched Image. darkenColor is read
            // only here, so changing it later does not recolor an existing panel.
            var go = new GameObject("DarkenScreen", typeof(Canvas), typeof(CanvasGroup));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 1000; // поверх всего
            darkenPanel = go.GetComponent<CanvasGroup>();
            darkenPanel.alpha = 0f;

            var child = new GameObject("Image", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            var rt = child.GetComponent<RectTransform>();
            rt.SetParent(go.transform, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var img = child.GetComponent<Image>();
            img.color = darkenColor;
            img.raycastTarget = false;
        }

        // The darkening panel never takes input, so clicks pass through it even at full alpha.
        darkenPanel.interactable = false;
        darkenPanel.blocksRaycasts = false;
    }

    // начать заезд сразу, без затемнения: корабль с причала, счётчик в ноль,
    // погода как в меню или при запуске
    public void RestartRun()
    {
        // Also cancels a death restart that is still waiting out its delay.
        if (restart != null) { StopCoroutine(restart); restart = null; }
        if (fade != null) { StopCoroutine(fade); fade = null; }  // на случай перехода из меню
        if (darkenPanel != null) darkenPanel.alpha = 0f;  // затемнение убрать сразу
        ResetRunNow();
    }

    // сам сброс заезда: плавное затемнение вызывает его не сразу, а в середине
    void ResetRunNow()
    {
        // The ship returns to the dock, the distance counter is zeroed and world objects respawn
        // before the screen is chosen.
        if (ship != null) ship.ResetRun();
        if (world != null)
        {
            world.ResetDistance();
            world.Respawn();
        }
        if (weather != null)
        {
            weather.travelTimer = 0f;
            // Menu weather is used when setWeatherInMenu is on, otherwise the weather captured at
            // Awake.
            weather.SetWeather(setWeatherInMenu ? menuWeather : startWeather);
        }
        // restartToGame wins; otherwise Menu is chosen when restartToMenu is set or afterDeath is
        // Menu. For example, a death with afterDeath Game goes to EnterGame, which revives the
        // ship. A menu reset fades the menu in smoothly.
        if (!restartToGame && (restartToMenu || afterDeath == AfterDeath.Menu)) EnterMenu(true);
        else EnterGame();

        // The flags are cleared so the next death again follows afterDeath.
        restartToGame = false;
        restartToMenu = false;
        onRestarted?.Invoke();
    }


    void OnDestroy()
    {
        if (playButton != null) playButton.onClick.RemoveListener(Play);
        if (exitButton != null) exitButton.onClick.RemoveListener(Exit);
        if (ship != null) ship.onDeath.RemoveListener(OnShipDeath);
        if (world != null) world.onFinished.RemoveListener(EnterFinish);
    }

    void Start()
    {
        // Any starting state other than Menu, including Finish, begins directly in Game.
        if (state == UIState.Menu) EnterMenu();
        else EnterGame();
    }

    void Update()
    {
        // корабль не двигается, пока игра не началась или идёт перезапуск
        if (state != UIState.Game && ship != null) ship.controlsEnabled = false;

        // после финиша: нажатие R повторяет нажатие «Играть» (начать заново)
        if (state == UIState.Finish && PressedThisFrame(restartKey)) Play();

        if (state == UIState.Game && PressedThisFrame(menuKey)) ReturnToMenu();
    }

    public void Play()
    {
        // Ignored while a fade or restart is running.
        if (fade != null || restart != null) return;

        if (state == UIState.Finish)
        {
            SetButtons(false);
            if (restartHint != null) restartHint.SetActive(false);
            restartToGame = true;
            if (darkenOnRestart) RestartWithFade();
            else RestartRun();
        }
        else
        {
            // In Game, Play does nothing.
            if (state != UIState.Menu) return;

            fade = StartCoroutine(FadeOutMenu());
        }
    }

   public void Exit()
    {
        Application.Quit();
    }

    // вернуть меню без плавности (например, для отладки)
    public void ShowMenu()
    {
        // Both coroutines are stopped and the darkening is removed so nothing later switches the
        // screen away from the menu.
        if (fade != null) { StopCoroutine(fade); fade = null; }
        if (restart != null) { StopCoroutine(restart); restart = null; }
        if (darkenPanel != null) darkenPanel.alpha = 0f;
        EnterMenu();
    }

    System.Collections.IEnumerator FadeOutMenu()
    {
        SetButtons(false);
        float from = menuPanel != null ? menuPanel.alpha : 0f;

        // панель меню плавно исчезает, панель игры одновременно появляется
        for (float t = 0f; t < fadeTime && menuPanel != null; t += Time.unscaledDeltaTime)
        {
            // k goes from 0 to just under 1. With fadeTime 1.5 at t 0.75, the menu is at half its
            // starting alpha and the game panel at 0.5. When fadeTime is 0 or the menu is missing,
            // the loop is skipped and the game starts at once.
            float k = t / fadeTime;
            menuPanel.alpha = Mathf.Lerp(from, 0f, k);
            if (gamePanel != null) gamePanel.alpha = k;
            yield return null;
        }

        // The handle is cleared before EnterGame so that Play and ReturnToMenu accept input in
        // Game.
        fade = null;
        EnterGame();
    }

    void EnterMenu(bool smooth = false)
    {
        state = UIState.Menu;
        if (restartHint != null) restartHint.SetActive(false);

        // в меню корабль не управляется и не погибает
        if (ship != null)
        {
            // The original value is stored only on the first forced-off state since the last
            // EnterGame.
            if (!saved) savedDeath = ship.deathEnabled;
            ship.controlsEnabled = false;
            ship.deathEnabled = false;
        }

        // в меню погода сама не меняется, таймер пути сброшен
        if (weather != null)
        {
            if (!saved) savedAutoChange = weather.autoChange;
            weather.autoChange = false;
            weather.travelTimer = 0f;
            if (setWeatherInMenu) weather.SetWeather(menuWeather);
        }

        saved = true;

        // панель игры скрыта, меню поверх нее
        SetPanel(gamePanel, 0f, false);
        // Only resets request a smooth menu. With fadeTime 0, the menu opens instantly with its
        // buttons enabled.
        if (smooth && menuPanel != null && fadeTime > 0f)
        {
            // меню плавно появляется из прозрачного
            SetPanel(menuPanel, 0f, true);
            SetButtons(false);
            // Stops any earlier fade so that two coroutines do not drive the same alpha.
            if (fade != null) StopCoroutine(fade);
            fade = StartCoroutine(FadeInMenu());
        }
        else
        {
            SetPanel(menuPanel, 1f, true);
            SetButtons(true);
        }
        onMenuOpened?.Invoke();
    }

    // плавное появление уже открытого меню
    System.Collections.IEnumerator FadeInMenu()
    {
        for (float t = 0f; t < fadeTime && menuPanel != null; t += Time.unscaledDeltaTime)
        {
            // The fade-in always starts from transparent, whatever the current alpha.
            menuPanel.alpha = t / fadeTime;
            yield return null;
        }

        if (menuPanel != null) menuPanel.alpha = 1f;
        SetButtons(true);
        fade = null;
    }

    void EnterGame()
    {
        state = UIState.Game;
        if (restartHint != null) restartHint.SetActive(false);

        if (ship != null)
        {
            // после гибели корабль оживает
            if (ship.IsDead) ship.Revive();
            // Controls return even if the ship was stopped by Finish or Menu.
            ship.controlsEnabled = true;
            // deathEnabled is restored only when it was stored. Starting directly in Game leaves
            // it untouched.
            if (saved) ship.deathEnabled = savedDeath;
        }

        if (weather != null)
        {
            if (saved) weather.autoChange = savedAutoChange;
            weather.travelTimer = 0f;
        }

        // Clearing the flag lets the next Menu or Finish store fresh values.
        saved = false;

        SetPanel(menuPanel, 0f, false);
        SetPanel(gamePanel, 1f, true);

        onGameStarted?.Invoke();
    }

    /// <summary>
    /// An inactive panel keeps its alpha setting but ignores clicks and is not interactable.
    /// </summary>
    static void SetPanel(CanvasGroup panel, float alpha, bool active)
    {
        if (panel == null) return;
        panel.alpha = alpha;
        panel.interactable = active;
        panel.blocksRaycasts = active;
    }

    void SetButtons(bool on)
    {
        if (playButton != null) playButton.interactable = on;
        if (exitButton != null) exitButton.interactable = on;
    }
}
