using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Events;

/// <summary>
/// Переключение между камерами (2D / Isometric / 3D): держит включённой ровно одну из списка,
/// смена — по клавише, по одной кнопке или через кнопку на каждую камеру.
/// Current выдаёт включённую камеру, CurrentIndex — её номер в списке.
/// </summary>
public class CameraSwitcher : MonoBehaviour
{
    [Tooltip("Камеры, между которыми переключаемся (например: 2D, Isometric, 3D)")]
    public Camera[] cameras = new Camera[0];

    [Tooltip("Какая камера включена при старте (номер в списке, с нуля)")]
    [Min(0)] public int startCamera = 0;

    [Header("Клавиша")]
    [Tooltip("Клавиша смены вида: каждое нажатие включает следующую камеру по кругу. None — отключить")]
    public Key nextKey = Key.V;

    [Header("Кнопки")]
    [Tooltip("Одна кнопка: каждое нажатие включает следующую камеру по кругу. Можно оставить пустой")]
    public Button nextButton;
    [Tooltip("Отдельная кнопка на каждую камеру, в том же порядке, что и список cameras. Можно оставить пустым")]
    public Button[] cameraButtons = new Button[0];
    [Tooltip("Кнопка уже выбранной камеры становится неактивной (серой) — видно, какая камера включена")]
    public bool disableCurrentButton = true;

    [Header("Не обязательно")]
    [Tooltip("Небо SkyDome: будет следовать за включённой камерой. Если пусто — найдётся автоматически")]
    public SkyDome sky;

    [Tooltip("Вызывается после смены камеры")]
    public UnityEvent onCameraChanged;

    public Camera Current => CurrentIndex >= 0 && CurrentIndex < cameras.Length ? cameras[CurrentIndex] : null;
    public int CurrentIndex { get; private set; } = -1;

    private UnityAction[] buttonActions;

    void Awake()
    {
        if (sky == null)
            sky = FindFirstObjectByType<SkyDome>();

        if (nextButton != null)
            nextButton.onClick.AddListener(Next);

        buttonActions = new UnityAction[cameraButtons.Length];
        for (int i = 0; i < cameraButtons.Length; i++)
        {
            if (cameraButtons[i] == null)
                continue;
            int index = i;
            buttonActions[i] = () => Select(index);
            cameraButtons[i].onClick.AddListener(buttonActions[i]);
        }
    }

    void OnDestroy()
    {
        if (nextButton != null)
            nextButton.onClick.RemoveListener(Next);
        if (buttonActions == null)
            return;
        for (int i = 0; i < cameraButtons.Length && i < buttonActions.Length; i++)
        {
            if (cameraButtons[i] != null && buttonActions[i] != null)
                cameraButtons[i].onClick.RemoveListener(buttonActions[i]);
        }
    }

    void Start()
    {
        Select(Mathf.Clamp(startCamera, 0, Mathf.Max(0, cameras.Length - 1)));
    }

    void Update()
    {
        if (PressedThisFrame(nextKey))
            Next();
    }

    private static bool PressedThisFrame(Key key)
    {
        return key != Key.None && Keyboard.current != null && Keyboard.current[key].wasPressedThisFrame;
    }

    public void Next()
    {
        if (cameras.Length == 0)
            return;
        Select((Mathf.Max(CurrentIndex, 0) + 1) % cameras.Length);
    }

    public void Select(int index)
    {
        if (index < 0 || index >= cameras.Length || cameras[index] == null)
            return;

        cameras[index].gameObject.SetActive(true);
        for (int i = 0; i < cameras.Length; i++)
        {
            if (i != index && cameras[i] != null)
                cameras[i].gameObject.SetActive(false);
        }

        CurrentIndex = index;

        if (sky != null)
            sky.targetCamera = cameras[index];

        if (disableCurrentButton)
        {
            for (int i = 0; i < cameraButtons.Length; i++)
            {
                if (cameraButtons[i] != null)
                    cameraButtons[i].interactable = (i != index);
            }
        }

        onCameraChanged?.Invoke();
    }
}
