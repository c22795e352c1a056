// Stand-in for the game's UI (Assembly-CSharp): SemiUI elements that hide on request, the HUD,
// the loading screen, chat and the menus (manager, pages, buttons, cursor). Plain state; nothing
// is drawn.
// Components find their parts in Awake and again in Start (parts may be added after them).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>A HUD element: Hide() keeps it hidden for a moment (callers repeat it every frame).</summary>
public class SemiUI : MonoBehaviour
{
    public float hideTimer;
    public bool hidden;
    public TextMeshProUGUI Text;

    private void Update()
    {
        if (hideTimer > 0f) hideTimer -= Time.deltaTime;
        hidden = hideTimer > 0f;
    }

    public void Hide() { hideTimer = 0.1f; hidden = true; }
    public void Show() { hideTimer = 0f; hidden = false; }
}

public class HealthUI : SemiUI { public static HealthUI instance; private void Awake() { instance = this; } }
public class EnergyUI : SemiUI { public static EnergyUI instance; public TextMeshProUGUI textEnergyMax; private void Awake() { instance = this; } }
public class MissionUI : SemiUI { public static MissionUI instance; private void Awake() { instance = this; } }
public class CurrencyUI : SemiUI { public static CurrencyUI instance; private void Awake() { instance = this; } }
public class HaulUI : SemiUI { public static HaulUI instance; private void Awake() { instance = this; } }
public class GoalUI : SemiUI { public static GoalUI instance; private void Awake() { instance = this; } }
public class OverchargeUI : SemiUI { public static OverchargeUI instance; private void Awake() { instance = this; } }
public class InventoryUI : SemiUI { public static InventoryUI instance; private void Awake() { instance = this; } }
public class AimUI : SemiUI { public static AimUI instance; private void Awake() { instance = this; } }
public class TumbleUI : SemiUI { public static TumbleUI instance; private void Awake() { instance = this; } }
public class ValuableDiscoverUI : SemiUI { public static ValuableDiscoverUI instance; private void Awake() { instance = this; } }

public class HUD : MonoBehaviour
{
    public static HUD instance;
    public bool hidden;
    private void Awake() { instance = this; }
    public void Hide() { hidden = true; }
    public void Show() { hidden = false; }
}

/// <summary>The loading screen; plays the level name animation when a level starts.</summary>
public class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public Image fadeImage;
    public Image fadeBehindImage;
    public Image loadingGraphic01;
    public bool debugDisableLevelAnimation;
    public bool levelAnimationStarted;
    public bool levelAnimationCompleted;
    public float levelAnimationTimer;

    private void Awake() { instance = this; }

    private void Update()
    {
        if (SemiFunc.LevelGenDone() && !levelAnimationStarted) LevelAnimationStart();
        if (levelAnimationStarted && !levelAnimationCompleted)
        {
            levelAnimationTimer -= Time.deltaTime;
            if (levelAnimationTimer <= 0f) LevelAnimationComplete();
        }
    }

    public void StartLoading()
    {
        gameObject.SetActive(true);
        levelAnimationStarted = false;
        levelAnimationCompleted = false;
        if (fadeImage) fadeImage.color = new Color(0f, 0f, 0f, 1f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LevelAnimationStart()
    {
        levelAnimationStarted = true;
        levelAnimationCompleted = false;
        levelAnimationTimer = debugDisableLevelAnimation ? 0f : 3f;
        if (loadingGraphic01) loadingGraphic01.gameObject.SetActive(!debugDisableLevelAnimation);
    }

    public void LevelAnimationComplete()
    {
        levelAnimationCompleted = true;
        if (fadeImage) fadeImage.color = new Color(0f, 0f, 0f, 0f);
        if (loadingGraphic01) loadingGraphic01.gameObject.SetActive(false);
        // Le chargement fini, l'ecran de chargement se retire (StartLoading le rallume).
        gameObject.SetActive(false);
    }
}

public class ChatManager : MonoBehaviour
{
    public static ChatManager instance;
    public bool chatActive;
    public string chatMessage = "";
    public List<string> chatHistory = new List<string>();

    private void Awake() { instance = this; }

    /// <summary>Sends a line as the local player: it is kept in the history and, in a room,
    /// spoken by the local avatar.</summary>
    public void ForceSendMessage(string message)
    {
        // This stub only adds the line to chatHistory, clears the input and closes the chat.
        // Nothing is sent to the room and no avatar speaks it, whereas the game's chat does both.
        if (string.IsNullOrEmpty(message)) return;
        chatHistory.Add(message);
        chatMessage = "";
        chatActive = false;
    }
}

public enum MenuPageIndex { Main, Settings, Lobby, Escape, Regions, ServerList, Password, Saves, AudioVideo, Language, PopUp }

public class MenuPage : MonoBehaviour
{
    public enum PageState { Opening, Active, Closing, Inactive }
    public MenuPageIndex menuPageIndex;
    public PageState currentPageState = PageState.Active;

    public void PageStateSet(PageState state) { currentPageState = state; }
}

public class MenuManager : MonoBehaviour
{
    public enum MenuClickEffectType { Action, Confirm, Deny, Dud, Tick, BackUp }

    public static MenuManager instance;
    public bool pagePopUpScheduled;
    public MenuPage currentMenuPage;
    public MenuPageIndex currentMenuPageIndex;
    public List<MenuPage> pages = new List<MenuPage>();
    public int hoverEffects;
    public int clickEffects;
    public MenuClickEffectType lastClickEffect;

    private void Awake() { instance = this; }

    public void PageOpen(MenuPage page)
    {
        if (!page) return;
        if (!pages.Contains(page)) pages.Add(page);
        page.gameObject.SetActive(true);
        page.PageStateSet(MenuPage.PageState.Active);
        currentMenuPage = page;
        currentMenuPageIndex = page.menuPageIndex;
    }

    public void PageCloseAll()
    {
        foreach (MenuPage page in pages)
            if (page) { page.PageStateSet(MenuPage.PageState.Closing); page.gameObject.SetActive(false); }
        currentMenuPage = null;
    }

    /// <summary>The hover sound of a menu button.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MenuEffectHover(float pitch = -1f, float volume = -1f)
    {
        // This stub only counts hovers: pitch and volume are ignored and no sound plays. The
        // game's menu plays its hover sound with them.
        hoverEffects++;
    }

    public void MenuEffectClick(MenuClickEffectType effectType, MenuPage parentPage = null, float pitch = -1f, float volume = -1f, bool soundOnly = false)
    {
        // Only the count and the last effect type are kept here. The stub ignores parentPage,
        // pitch, volume and soundOnly and plays no sound, unlike the game's menu, which plays the
        // click sound.
        clickEffects++;
        lastClickEffect = effectType;
    }
}

public class MenuPageMain : MonoBehaviour
{
    public static MenuPageMain instance;
    public bool quitRequested;
    private void Awake() { instance = this; }
    public void ButtonEventQuit() { quitRequested = true; Application.Quit(); }
}

public class MenuPlayerHead : MonoBehaviour
{
    public Color playerColorTop = Color.white;
}

public class MenuPlayerListed : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
    public TextMeshProUGUI playerName;
    public TextMeshProUGUI pingText;
    public Player playerPhoton;
    public GameObject leftCrown;
    public bool isLocal;
    public MenuPlayerHead playerHead;
}

public class LobbyChatUI : MonoBehaviour
{
    public MenuPlayerListed menuPlayerListed;
    public TextMeshProUGUI uiText;
}

public class MenuPageLobby : MonoBehaviour
{
    public static MenuPageLobby instance;
    public List<MenuPlayerListed> menuPlayerListedList = new List<MenuPlayerListed>();
    public bool joiningPlayer;
    public TextMeshProUGUI chatPromptText;
    public int colorIndex;
    public bool settingsOpen;

    private void Awake() { instance = this; }

    public void ButtonInvite() { }
    public void ButtonStart()
    {
        if (SemiFunc.IsMasterClientOrSingleplayer() && RunManager.instance)
            RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.RunLevel);
    }
    public void ChangeColorButton() { colorIndex++; }
    public void ButtonSettings() { settingsOpen = !settingsOpen; }
    public void ButtonLeave()
    {
        if (RunManager.instance) RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
    }
}

public class MenuTextInput : MonoBehaviour
{
    public string textCurrent = "";
}

public class MenuPagePassword : MonoBehaviour
{
    public static MenuPagePassword instance;
    public MenuPage menuPage;
    public MenuTextInput passwordInput;
    public string passwordConfirmed;

    private void Start() { Awake(); }
    private void Awake()
    {
        instance = this;
        if (!menuPage) menuPage = GetComponent<MenuPage>();
    }

    public void ConfirmButton()
    {
        passwordConfirmed = passwordInput ? passwordInput.textCurrent : "";
        if (DataDirector.instance) DataDirector.instance.networkPassword = passwordConfirmed;
        if (menuPage) menuPage.PageStateSet(MenuPage.PageState.Closing);
    }
}

/// <summary>A menu button: a click runs its action (onClick).</summary>
public class MenuButton : MonoBehaviour
{
    public string buttonText = "";
    public System.Action onClick;
    public int clicks;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
    {
        ButtonClicked();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ButtonClicked()
    {
        clicks++;
        if (MenuManager.instance) MenuManager.instance.MenuEffectClick(MenuManager.MenuClickEffectType.Action);
        onClick?.Invoke();
    }
}

public class MenuCursor : MonoBehaviour
{
    public static MenuCursor instance;
    public float overrideHideTimer;
    private void Awake() { instance = this; }
    private void Update() { if (overrideHideTimer > 0f) overrideHideTimer -= Time.unscaledDeltaTime; }
    public void OverrideHide(float time) { overrideHideTimer = Mathf.Max(overrideHideTimer, time); }
    public void OverrideHideReset() { overrideHideTimer = 0f; }
}

/// <summary>Locks the cursor in play; Unlock(time) frees it for a moment.</summary>
public class CursorManager : MonoBehaviour
{
    public static CursorManager instance;
    public float unlockTimer;

    private void Awake() { instance = this; }

    private void Update()
    {
        if (unlockTimer > 0f) unlockTimer -= Time.deltaTime;
        bool free = unlockTimer > 0f || SemiFunc.MenuLevel();
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }

    public void Unlock(float time) { unlockTimer = Mathf.Max(unlockTimer, time); }
}
