/*
 * Builds a custom page under the phone's AppsCanvas and a home-screen icon cloned from the native
 * prefab, then keeps both in step with the phone's own open and close flow. OnHomeScreenStarted
 * records the new HomeScreen and, only in game on the Main scene, hands off to Tick. Initialize
 * tears down old state, removes leftovers by name, builds the hidden page, clones and registers
 * the icon, and subscribes to phone events. Open and Close go through SetOpen, which changes the
 * AppsCanvas and HomeScreen flags, phone orientation and Phone.ActiveApp together, while HidePage
 * only deactivates the page. Refresh turns StationUpgradeService state into text and button state,
 * and Teardown is the one cleanup path that Initialize, Shutdown and every failure share.
 */
using System;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace HellishStacks
{
    // -------------------------------------------------------------------------------------------
    //  "HELLISH SPEED" — a native-style phone app that sells STATION work speed.
    //
    //  The icon is cloned from HomeScreen.appIconPrefab and registered in HomeScreen.appIcons.
    //  We never reposition HomeScreen or native icons.
    //
    //  The page is a hidden object under AppsCanvas, closed through Phone.closeApps and
    //  onPhoneClosed, with synchronous teardown of the page and icon and the game's
    //  GameInput.ExitDelegate conversion for the exit key.
    // -------------------------------------------------------------------------------------------
    internal sealed partial class StationSpeedApp
    {
        // ----- constants -----
        private const string AppName = "HellishSpeedApp";
        /// <summary>
        /// AppName and IconName are also lookup keys: DestroyExisting finds leftovers under
        /// AppsCanvas and the icon container by these exact names. If they changed, or if another
        /// object took the same name, stale copies would be missed or the wrong object destroyed.
        /// </summary>
        private const string IconName = "HellishSpeedIcon";
        private const string IconLabel = "SPEED";

        private const float RetrySeconds = 1.0f;      // how often we try to walk onto the icon row
        private const float RefreshSeconds = 0.4f;    // how often the open page redraws

        // hellfire palette
        private static readonly Color Accent = new Color(0.91f, 0.36f, 0.12f, 1f);
        private static readonly Color Gold = new Color(0.95f, 0.72f, 0.28f, 1f);
        private static readonly Color Bone = new Color(0.92f, 0.89f, 0.82f, 1f);
        private static readonly Color Muted = new Color(0.62f, 0.58f, 0.52f, 1f);
        /// <summary>
        /// Panel colours the full-page background. ButtonFill colours the buy button's Image, which
        /// the button's white normal tint leaves unchanged.
        /// </summary>
        private static readonly Color Panel = new Color(0.045f, 0.038f, 0.033f, 1f);
        private static readonly Color ButtonFill = new Color(0.31f, 0.15f, 0.075f, 1f);

        // shared art so we don't leak a new texture each rebuild
        private static Sprite _iconSprite;
        /// <summary>
        /// Static, so every instance and every rebuild shares one texture per sprite instead of
        /// creating a new one each scene.
        /// </summary>
        private static Sprite _solidSprite;

        /// <summary>
        /// Source of all numbers, prices, lobby state and purchase actions shown on the page. When
        /// it is null, Buy does nothing and Refresh leaves the texts as built.
        /// </summary>
        private readonly StationUpgradeService _service;

        // ----- state -----
        private HomeScreen _homeScreen;          // cached so Shutdown() can reach the icon even mid-rebuild
        /// <summary>
        /// Exists only between a successful CreatePage and the next Teardown. Most methods treat a
        /// null here as "nothing built".
        /// </summary>
        private GameObject _panel;               // our HUD page under AppsCanvas
        private GameObject _icon;                // icon instance put on the home screen icon row
        /// <summary>
        /// Kept with _iconSelectable so Teardown and EnsureRegistered can find the exact entries in
        /// home.appIcons and uiPanel.
        /// </summary>
        private Button _iconButton;
        private UISelectable _iconSelectable;
        /// <summary>
        /// The same delegate instance is passed to AddListener and later to RemoveListener, so the
        /// icon's click can be unhooked in Teardown.
        /// </summary>
        private Action _iconClick;
        private Button _buyButton;
        private Text _buyLabel;
        private Text _multiplierText;
        private Text _levelText;
        private Text _priceText;
        private Text _statusText;
        private Text _cashText;
        /// <summary>
        /// The phone event handlers are stored in fields so Unsubscribe removes the handlers that
        /// Subscribe added.
        /// </summary>
        private Action _closeAppsHandler;
        private Action _phoneClosedHandler;
        /// <summary>
        /// Kept so DeregisterExitListener receives the same delegate object that was registered.
        /// </summary>
        private GameInput.ExitDelegate _exitDelegate;
        private bool _subscribed;
        private bool _exitRegistered;
        /// <summary>
        /// Set on the first registration try, even a failed one, so later Subscribe calls don't
        /// retry until Unsubscribe clears it.
        /// </summary>
        private bool _exitAttempted;
        /// <summary>
        /// Native pointer of the Phone whose events were subscribed. It is reset to zero on
        /// Unsubscribe.
        /// </summary>
        private IntPtr _phonePointer = IntPtr.Zero;
        private float _nextInitAttempt;
        private float _nextRefresh;
        private float _firstSeenAt;
        /// <summary>
        /// Unscaled time of the last accepted Buy. It starts at 0, so the first click passes the
        /// 0.3 s guard.
        /// </summary>
        private float _lastBuyAt;

        // Set once this scene's HomeScreen.Start has run.
        private bool _started;
        private IntPtr _startedHomePointer = IntPtr.Zero;

        public StationSpeedApp(StationUpgradeService service)
        {
            _service = service;
        }

        // True when our page is active and is the phone's frontmost app.
        public bool IsOpen
        {
            get
            {
                try
                {
                    // All four must hold: a page that is active but not Phone.ActiveApp counts as
                    // closed. Any exception, such as touching a destroyed object during a scene
                    // load, also reads as closed.
                    return _panel != null && _panel.activeInHierarchy
                           && PlayerSingleton<Phone>.InstanceExists
                           && Phone.ActiveApp == _panel;
                }
                catch { return false; }
            }
        }

        // True when our page is frontmost AND the phone is physically open.
        public bool IsShowing
        {
            get
            {
                try
                {
                    // The page can stay frontmost while the phone itself is put away. This adds
                    // the phone's own IsOpen on top of IsOpen.
                    return IsOpen
                           && PlayerSingleton<Phone>.InstanceExists
                           && PlayerSingleton<Phone>.Instance.IsOpen;
                }
                catch { return false; }
            }
        }

        public void OnHomeScreenStarted(HomeScreen home)
        {
            if (home == null) return;
            // Recorded before the scene checks, so the started flag and pointer are set even when
            // the build is skipped.
            _started = true;
            _startedHomePointer = home.Pointer;
            // Outside a game or outside the Main scene nothing is built. Only the start is
            // remembered.
            if (!GameBridge.InGame() || !IsMainScene()) return;
            // _nextInitAttempt is zeroed before Tick runs, so no earlier wait is still pending for
            // this HomeScreen.
            _nextInitAttempt = 0f;
            Tick();
        }

        // ===========================================================================================
        //  Open / close
        // ===========================================================================================

        public void Open()
        {
            // Nothing to show until Initialize has built the page and a Phone exists.
            if (_panel == null || !PlayerSingleton<Phone>.InstanceExists) return;
            // Refreshed before showing, so the first visible frame already has current cash and
            // prices.
            Refresh();

            try
            {
                // Close whichever other app is frontmost first.
                if (Phone.ActiveApp != null && Phone.ActiveApp != _panel)
                {
                    // Asks the phone to close the other app first, so two app pages never claim
                    // the screen at once.
                    PlayerSingleton<Phone>.Instance.RequestCloseApp();
                }
                SetOpen(true);
            }
            catch (Exception ex)
            {
                Warn("could not open the station speed app: " + ex.Message);
                // A failed open must not leave the page half-shown, so it is hidden and ActiveApp
                // is cleared if it was ours.
                HidePage();
            }
        }

        public void Close()
        {
            // When the page isn't frontmost there are no phone flags to restore. Hiding it is
            // enough and is harmless if it was already hidden.
            if (!IsOpen)
            {
                HidePage();
                return;
            }

            if (PlayerSingleton<Phone>.InstanceExists && !PlayerSingleton<Phone>.Instance.IsOpen)
            {
                // The phone already closed; only the page needs hiding.
                HidePage();
                return;
            }

            try
            {
                // The phone is open and the page is frontmost, so the full close runs: it restores
                // the home screen, portrait view and ActiveApp.
                SetOpen(false);
            }
            catch (Exception ex)
            {
                Warn("could not close the station speed app cleanly: " + ex.Message);
                HidePage();
            }
        }

        // Ends the phone page and forgets every object so a scene swap can safely take it.
        public void Shutdown()
        {
            try
            {
                // The full SetOpen(false) only runs when the page is visible on an open phone.
                // Otherwise it would switch the home screen on while the phone is away.
                if (IsOpen && PlayerSingleton<Phone>.InstanceExists && PlayerSingleton<Phone>.Instance.IsOpen)
                {
                    SetOpen(false);
                }
                else
                {
                    HidePage();
                }
            }
            catch
            {
                HidePage();
            }

            // Always destroys the page and icon and clears every reference, whichever branch ran
            // above.
            Teardown(true);
        }

        // ===========================================================================================
        //  Setup
        // ===========================================================================================

        private void Initialize(HomeScreen home)
        {
            // Fresh instances for a new HomeScreen. Never reuse an IL2CPP wrapper across a scene load.
            Teardown(true);
            // Cached first so a later Teardown in this method can still remove the icon from this
            // HomeScreen's lists.
            _homeScreen = home;

            try
            {
                Transform appsCanvas = FindAppsCanvas(home);
                if (appsCanvas == null)
                {
                    Warn("AppsCanvas was not found under the home screen.");
                    // The HomeScreen is dropped again so no half-built state points at it.
                    _homeScreen = null;
                    return;
                }

                // Copies left from a previous build are removed first, so the icon row never shows
                // two SPEED icons.
                DestroyExisting(home, appsCanvas);
                // Runs before CreatePage so the new page can receive clicks as soon as it is
                // shown.
                EnsureRaycaster(appsCanvas);

                // The page first; if the page survives, the icon must succeed or the page would be an orphan.
                CreatePage(appsCanvas, home);

                // Set here too, since this path can be reached without OnHomeScreenStarted having
                // run for this HomeScreen.
                _started = true;
                _startedHomePointer = home.Pointer;
                // A page with no icon could never be opened, so a failed icon rolls back the whole
                // build.
                if (!CreateIcon(home))
                {
                    Teardown(true);
                    _homeScreen = null;
                    return;
                }

                // Phone events are hooked only after both objects exist, so the handlers never see
                // a half-built page.
                Subscribe();
                HellishStacksMod.Log("[phone] HELLISH SPEED icon and app page registered.");
                // Cleared after a successful build.
                _nextInitAttempt = 0f;
            }
            catch (Exception ex)
            {
                Teardown(true);
                // Any throw during the build rolls back through the same Teardown path, then
                // forgets the HomeScreen.
                _homeScreen = null;
                Warn("station speed phone app setup failed: " + ex.Message);
            }
        }

        private void CreatePage(Transform appsCanvas, HomeScreen home)
        {
            _panel = new GameObject(AppName);
            // Same layer as AppsCanvas so the camera that draws the phone apps also draws the
            // page.
            _panel.layer = appsCanvas.gameObject.layer;

            RectTransform rt = _panel.AddComponent<RectTransform>();
            rt.SetParent(appsCanvas, false);
            // Anchors 0..1 with zero offsets stretch the page over the whole AppsCanvas rect at
            // any resolution.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localRotation = Quaternion.identity;
            rt.localScale = Vector3.one;

            Image background = _panel.AddComponent<Image>();
            background.sprite = GetSolidSprite();
            background.color = Panel;
            // The background takes raycasts, so clicks on empty page space stop here and don't
            // reach anything behind.
            background.raycastTarget = true;

            // Prefer the font the native phone text already uses.
            Font font = ResolveFont(home, appsCanvas);
            if (font == null)
            {
                // Building continues without a font. Text components then get a null font, which
                // the warning reports.
                Warn("no font was found for the phone page; labels may not render.");
            }

            // Title
            AddText(_panel.transform, "Title", "HELLISH SPEED", font, 42, Gold, FontStyle.Bold, TextAnchor.MiddleCenter, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -22f), new Vector2(1100f, 56f));
            // Top-anchored items use negative y as the distance down from the top edge: the
            // title's pivot sits 22 units below it and the subtitle's 74 units below.
            AddText(_panel.transform, "Subtitle", "STATION UPGRADES", font, 18, Accent, FontStyle.Bold, TextAnchor.MiddleCenter, new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0f, -74f), new Vector2(1100f, 28f));

            // Divider
            GameObject divider = new GameObject("Divider") { layer = appsCanvas.gameObject.layer };
            RectTransform dt = divider.AddComponent<RectTransform>();
            // The divider is anchored to the top with its pivot on its top edge, so it starts 104
            // units down, just under the subtitle, and is 2 units tall.
            dt.SetParent(_panel.transform, false);
            dt.anchorMin = new Vector2(0.5f, 1f);
            dt.anchorMax = new Vector2(0.5f, 1f);
            dt.pivot = new Vector2(0.5f, 1f);
            dt.anchoredPosition = new Vector2(0f, -104f);
            dt.sizeDelta = new Vector2(980f, 2f);
            Image dimg = divider.AddComponent<Image>();
            dimg.sprite = GetSolidSprite();
            dimg.color = new Color(Accent.r, Accent.g, Accent.b, 0.45f);
            dimg.raycastTarget = false;

            // Big speed readout
            _multiplierText = AddText(_panel.transform, "Multiplier", "1.0x", font, 76, Gold, FontStyle.Bold, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 88f), new Vector2(1100f, 100f));

            // Centre-anchored rows are spaced by y offset from the page centre: multiplier +88,
            // level +24, price -20, status -58.
            _levelText = AddText(_panel.transform, "Level", "0 / 10 purchases", font, 22, Bone, FontStyle.Normal, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, 24f), new Vector2(1100f, 30f));
            // The price and status texts start empty because Refresh fills them in from the
            // service.
            _priceText = AddText(_panel.transform, "Price", "", font, 21, Bone, FontStyle.Bold, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -20f), new Vector2(1100f, 30f));
            _statusText = AddText(_panel.transform, "Status", "", font, 17, Muted, FontStyle.Normal, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0f, -58f), new Vector2(1100f, 30f));

            // Buy button bottom-ish, above the cash line.
            _buyButton = CreateButton(_panel.transform, font, "BUY UPGRADE", new Vector2(0f, 108f), new Vector2(480f, 74f), Buy, out _buyLabel);

            _cashText = AddText(_panel.transform, "Cash", "", font, 17, Bone, FontStyle.Normal, TextAnchor.MiddleCenter, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 64f), new Vector2(1100f, 26f));
            AddText(_panel.transform, "Footer", "Cauldrons  |  Mixers  |  Chemistry  |  Ovens  |  Drying racks", font, 14, Muted, FontStyle.Normal, TextAnchor.MiddleCenter, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 24f), new Vector2(1100f, 22f));

            // Filled once while still hidden, so the page already holds real values before its
            // first Open.
            Refresh();
            // The page stays inactive until SetOpen(true). Phone.ActiveApp is what marks it as
            // showing.
            _panel.SetActive(false);
        }

        private bool CreateIcon(HomeScreen home)
        {
            // The same four references CoreReady checks. Without any one of them the icon can't be
            // placed or registered.
            if (home.appIconContainer == null || home.appIconPrefab == null || home.appIcons == null || home.uiPanel == null)
            {
                Warn("the native phone icon prefab or its containers were not ready.");
                return false;
            }

            // The clone is parented straight into the native container, so that container's
            // layout, not this code, positions it.
            GameObject icon = UnityEngine.Object.Instantiate(home.appIconPrefab, home.appIconContainer);
            icon.name = IconName;
            // Takes the container's layer so the clone renders with the native icons.
            icon.layer = home.appIconContainer.gameObject.layer;

            Button button = icon.GetComponent<Button>();
            UISelectable selectable = icon.GetComponent<UISelectable>();
            // Both components are needed: the Button for clicks and the UISelectable for the home
            // screen's controller navigation. A clone missing either is destroyed, never kept
            // half-working.
            if (button == null || selectable == null)
            {
                Warn("the native phone icon prefab has no Button or UISelectable.");
                UnityEngine.Object.Destroy(icon);
                return false;
            }

            // Hide the cloned unread badge; a counter that never clears is worse than no badge.
            Transform notification = icon.transform.Find("Notifications");
            // The cloned unread badge is hidden whether or not the prefab had it on.
            if (notification != null) notification.gameObject.SetActive(false);

            // Set the label and drop our sprite into the native icon mask.
            Transform label = icon.transform.Find("Label");
            if (label != null)
            {
                Text labelText = label.GetComponent<Text>();
                if (labelText != null) labelText.text = IconLabel;
            }

            Transform imageTransform = icon.transform.Find("Mask/Image");
            if (imageTransform != null)
            {
                Image image = imageTransform.GetComponent<Image>();
                if (image != null)
                {
                    Sprite iconSprite = GetIconSprite();
                    // When the art failed to build, the prefab's original sprite stays.
                    if (iconSprite != null) image.sprite = iconSprite;
                }
            }

            _icon = icon;
            _iconButton = button;
            _iconSelectable = selectable;
            _iconClick = Open;
            // Clears any runtime listeners the clone carries, so a click only runs Open.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener((UnityAction)_iconClick);

            // Registering in appIcons and the UI panel lets the home screen treat the clone as one
            // of its own icons for layout and navigation.
            home.appIcons.Add(button);
            home.uiPanel.AddSelectable(selectable);
            return true;
        }

        // The font every native phone text uses (notably TimeText), then built-in fallbacks.
        private static Font ResolveFont(HomeScreen home, Transform appsCanvas)
        {
            try
            {
                // Each source sits in its own try, so a throw in one falls through to the next.
                // The order is the time text's font, any Text under the home screen (inactive ones
                // too), any Text under AppsCanvas, then two built-in fonts.
                if (home != null && home.timeText != null && home.timeText.font != null) return home.timeText.font;
            }
            catch { }
            try
            {
                Text anyHome = home != null ? home.GetComponentInChildren<Text>(true) : null;
                if (anyHome != null && anyHome.font != null) return anyHome.font;
            }
            catch { }
            try
            {
                Text anyCanvas = appsCanvas != null ? appsCanvas.GetComponentInChildren<Text>(true) : null;
                if (anyCanvas != null && anyCanvas.font != null) return anyCanvas.font;
            }
            catch { }
            try
            {
                Font builtin = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");
                if (builtin != null) return builtin;
            }
            catch { }
            try
            {
                return Resources.GetBuiltinResource<Font>("Arial.ttf");
            }
            catch { }
            // Null only when every source failed. CreatePage then warns and builds text with no
            // font.
            return null;
        }

        private static bool NativeReady(HomeScreen home)
        {
            // On top of CoreReady, at least one native icon must already be registered, so the
            // native icon row is already filled.
            try { return CoreReady(home) && home.appIcons.Count > 0; }
            catch { return false; }
        }

        private static bool CoreReady(HomeScreen home)
        {
            try
            {
                // Every reference that Initialize and CreateIcon read, plus the AppsCanvas
                // sibling. Any exception counts as not ready.
                return home != null
                       && home.appIconPrefab != null
                       && home.appIconContainer != null
                       && home.appIcons != null
                       && home.uiPanel != null
                       && FindAppsCanvas(home) != null;
            }
            catch { return false; }
        }

        // Without a GraphicRaycaster above AppsCanvas the page could not be clicked. Give it one.
        private static void EnsureRaycaster(Transform appsCanvas)
        {
            try
            {
                // GetComponentInParent also checks AppsCanvas itself, so an existing raycaster on
                // it or any ancestor means nothing is added.
                if (appsCanvas == null || appsCanvas.GetComponentInParent<GraphicRaycaster>() != null) return;
                Canvas canvas = appsCanvas.GetComponent<Canvas>();
                // Only a Canvas on AppsCanvas itself is handled. Without one the raycaster is not
                // added.
                if (canvas == null) return;
                // A canvas without a camera borrows the gameplay menu's overlay camera, so
                // raycasts that need a camera can map screen points onto it. A camera that is
                // already set is kept.
                if (canvas.worldCamera == null && Singleton<GameplayMenu>.InstanceExists && GameplayMenu.Instance.OverlayCamera != null)
                {
                    canvas.worldCamera = GameplayMenu.Instance.OverlayCamera;
                }
                GraphicRaycaster raycaster = appsCanvas.gameObject.AddComponent<GraphicRaycaster>();
                // With false, graphics seen from behind still take clicks.
                raycaster.ignoreReversedGraphics = false;
            }
            catch (Exception ex)
            {
                // Failures are only logged. The page is still built and may simply not receive
                // clicks.
                HellishStacksMod.Log("phone raycaster fallback failed: " + ex.Message);
            }
        }

        private static Text AddText(Transform parent, string name, string value, Font font, int fontSize, Color color, FontStyle style, TextAnchor alignment, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            GameObject go = new GameObject(name) { layer = parent.gameObject.layer };
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = anchor;
            // Equal min and max anchors make a point anchor, so sizeDelta is the text's full size
            // and anchoredPosition is the offset from that point.
            rt.anchorMax = anchor;
            rt.pivot = pivot;
            rt.anchoredPosition = position;
            rt.sizeDelta = size;

            Text text = go.AddComponent<Text>();
            text.font = font;
            text.fontSize = fontSize;
            text.fontStyle = style;
            text.color = color;
            text.alignment = alignment;
            text.text = value ?? "";
            // Text never takes raycasts, so labels over the buy button never swallow its clicks.
            text.raycastTarget = false;
            text.horizontalOverflow = HorizontalWrapMode.Wrap;
            text.verticalOverflow = VerticalWrapMode.Overflow;
            // Rich text is off, so service messages with angle brackets show literally instead of
            // being read as tags.
            text.supportRichText = false;
            return text;
        }

        private static Button CreateButton(Transform parent, Font font, string label, Vector2 position, Vector2 size, Action onClick, out Text labelText)
        {
            GameObject go = new GameObject("BuyUpgradeButton");
            go.layer = parent.gameObject.layer;

            RectTransform rt = go.AddComponent<RectTransform>();
            rt.SetParent(parent, false);
            rt.anchorMin = new Vector2(0.5f, 0f);
            rt.anchorMax = new Vector2(0.5f, 0f);
            rt.pivot = new Vector2(0.5f, 0f);
            rt.anchoredPosition = position;
            rt.sizeDelta = size;

            Image image = go.AddComponent<Image>();
            image.sprite = GetSolidSprite();
            image.color = ButtonFill;
            image.raycastTarget = true;

            Button button = go.AddComponent<Button>();
            button.targetGraphic = image;
            ColorBlock colors = button.colors;
            // ColorBlock tints multiply the Image colour. White at normal and selected leaves
            // ButtonFill as it is, and only hover, press and disabled change its look.
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1f, 0.82f, 0.6f, 1f);
            colors.pressedColor = new Color(0.8f, 0.62f, 0.48f, 1f);
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(0.45f, 0.42f, 0.38f, 0.55f);
            colors.fadeDuration = 0.08f;
            button.colors = colors;

            // Turn keyboard/controller navigation off for this button.
            Navigation nav = button.navigation;
            // Navigation is off, so controller or keyboard focus can't land on the button and
            // trigger a buy by accident.
            nav.mode = Navigation.Mode.None;
            button.navigation = nav;

            // The delegate is wrapped as a UnityAction and added at runtime. Teardown removes it
            // by destroying the page.
            if (onClick != null) button.onClick.AddListener((UnityAction)onClick);

            // Built with zero size, then re-anchored below to stretch over the button, so the
            // label always fills the button whatever its size.
            labelText = AddText(go.transform, "Label", label, font, 26, Gold, FontStyle.Bold, TextAnchor.MiddleCenter, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
            // Stretch the label over the whole button at its own scale.
            RectTransform lrt = labelText.rectTransform;
            lrt.anchorMin = Vector2.zero;
            lrt.anchorMax = Vector2.one;
            lrt.offsetMin = Vector2.zero;
            lrt.offsetMax = Vector2.zero;
            return button;
        }

        // ===========================================================================================
        //  Buy + refresh
        // ===========================================================================================

        private void Buy()
        {
            if (_service == null) return;

            // Belt-and-braces against a double click.
            if (Time.unscaledTime - _lastBuyAt < 0.3f) return;
            _lastBuyAt = Time.unscaledTime;

            // TryBuy's result isn't read here. Refresh picks up the outcome from the service's
            // state and LastMessage.
            _service.TryBuy();
            Refresh();
        }

        private void Refresh()
        {
            try
            {
                // A null _multiplierText means the page isn't built or was torn down, which also
                // stops the other text fields from being touched.
                if (_multiplierText == null || _service == null) return;

                _multiplierText.text = _service.MultiplierText();
                // Example: 1 purchase with MaxPurchases 10 reads "1 / 10 purchase"; any other
                // count uses the plural.
                _levelText.text = _service.Purchases + " / " + _service.Rules.MaxPurchases + (_service.Purchases == 1 ? " purchase" : " purchases");

                // SpeedPerPurchase is a fraction, so 0.1 becomes 10 for the "+10% speed" text.
                int percent = Mathf.RoundToInt(_service.Rules.SpeedPerPurchase * 100f);
                // Syncing applies only to a guest that doesn't know the lobby's purchase count
                // yet. A host or a solo player never syncs.
                bool syncing = _service.IsClient && !_service.LobbyCountKnown;
                bool syncTimedOut = syncing && _service.HostSyncTimedOut;

                // Button priority: syncing wins over maxed, and maxed wins over the normal price.
                // Only the normal branch asks CanBuy, so syncing and maxed always disable the
                // button.
                if (syncing)
                {
                    _priceText.text = syncTimedOut ? "HOST IS NOT SHARING UPGRADES" : "SYNCING HOST UPGRADES";
                    _buyLabel.text = syncTimedOut ? "WAITING FOR HOST" : "SYNCING...";
                    _buyButton.interactable = false;
                }
                else if (_service.Maxed)
                {
                    _priceText.text = "MAXED OUT";
                    _buyLabel.text = "MAXED OUT";
                    _buyButton.interactable = false;
                }
                else
                {
                    _priceText.text = "NEXT  $" + StationUpgradeService.Money(_service.NextPrice) + "   (+" + percent + "% speed)";
                    _buyLabel.text = "BUY UPGRADE  -  $" + StationUpgradeService.Money(_service.NextPrice);
                    _buyButton.interactable = _service.CanBuy;
                }

                // Status priority runs top to bottom: missing speed hooks first, then no save,
                // broken lobby messaging, host sync, a host not taking requests, a pending
                // purchase, a recent message, and finally the default hint.
                if (!StationSpeedPatches.Ready)
                {
                    _statusText.color = Accent;
                    _statusText.text = "Station speed hooks are unavailable. Nothing will be charged.";
                }
                else if (!_service.IsReady)
                {
                    _statusText.color = Muted;
                    _statusText.text = "Load a save to buy station upgrades.";
                }
                else if (_service.InLobby && !_service.LobbySyncReady)
                {
                    _statusText.color = Accent;
                    _statusText.text = _service.IsClient
                        ? "Lobby sync is unavailable; try again in a moment."
                        : "Guests cannot send purchases: lobby messages are unavailable.";
                }
                else if (syncing)
                {
                    _statusText.color = syncTimedOut ? Accent : Muted;
                    _statusText.text = syncTimedOut
                        ? "The host is not sharing station upgrades. Both players need Hellish Stacks 1.3.0."
                        : "Syncing the host's station upgrades...";
                }
                else if (_service.IsClient && !_service.HostCanBuy)
                {
                    _statusText.color = Accent;
                    _statusText.text = "The host is not receiving purchase requests. Guests cannot buy right now.";
                }
                else if (_service.HasPendingPurchase)
                {
                    _statusText.color = Muted;
                    _statusText.text = "Waiting for the host to confirm the purchase...";
                }
                else if (_service.MessageRecent(5f))
                {
                    string message = _service.LastMessage;
                    // A recent message is coloured by its opening words: text starting "Upgrade"
                    // or "Station speed", case-insensitive, shows in Gold and anything else in
                    // Accent.
                    bool success = message.StartsWith("Upgrade", StringComparison.OrdinalIgnoreCase)
                                        || message.StartsWith("Station speed", StringComparison.OrdinalIgnoreCase);
                    _statusText.color = success ? Gold : Accent;
                    _statusText.text = message;
                }
                else
                {
                    _statusText.color = Muted;
                    _statusText.text = _service.InLobby
                        ? "Any player can buy. Every purchase applies to the whole lobby."
                        : "Each purchase adds " + percent + "% speed to every production station.";
                }

                // Cash is floored and clamped at zero before formatting: 12.9 shows as 12 and -5
                // shows as 0.
                _cashText.text = "Cash  $" + StationUpgradeService.Money(Mathf.Max(0, Mathf.FloorToInt(_service.Cash)));

                // Only force a rebuild while the page is actually on screen.
                if (PlayerSingleton<Phone>.InstanceExists && Phone.ActiveApp == _panel) Canvas.ForceUpdateCanvases();
            }
            catch (Exception ex)
            {
                // Errors are logged and the texts keep whatever values they already had.
                HellishStacksMod.Log("station speed app refresh failed: " + ex.Message);
            }
        }

        // ===========================================================================================
        //  Open / close helpers (Phone.ActiveApp + HomeScreen/AppsCanvas open flags + phone view)
        // ===========================================================================================

        private void SetOpen(bool open)
        {
            if (_panel == null) return;

            if (open)
            {
                // Opening mirrors a native app: the apps canvas opens, the home screen closes, the
                // phone turns sideways with a 0.6 look offset, and the page becomes ActiveApp
                // before it is switched on.
                if (PlayerSingleton<AppsCanvas>.InstanceExists) PlayerSingleton<AppsCanvas>.Instance.SetIsOpen(true);
                if (PlayerSingleton<HomeScreen>.InstanceExists) PlayerSingleton<HomeScreen>.Instance.SetIsOpen(false);
                if (PlayerSingleton<Phone>.InstanceExists)
                {
                    PlayerSingleton<Phone>.Instance.SetIsHorizontal(true);
                    PlayerSingleton<Phone>.Instance.SetLookOffsetMultiplier(0.6f);
                    Phone.ActiveApp = _panel;
                }
                _panel.SetActive(true);
                // Forces layout at once so the first frame shows correctly sized text.
                Canvas.ForceUpdateCanvases();
                return;
            }

            // Closing reverses every step of opening: apps canvas closed, home screen reopened,
            // portrait with a 1.0 look offset.
            if (PlayerSingleton<AppsCanvas>.InstanceExists) PlayerSingleton<AppsCanvas>.Instance.SetIsOpen(false);
            if (PlayerSingleton<HomeScreen>.InstanceExists) PlayerSingleton<HomeScreen>.Instance.SetIsOpen(true);
            if (PlayerSingleton<Phone>.InstanceExists)
            {
                PlayerSingleton<Phone>.Instance.SetIsHorizontal(false);
                PlayerSingleton<Phone>.Instance.SetLookOffsetMultiplier(1f);
            }
            // ActiveApp is cleared only while it is this page, so an app the phone has already
            // switched to is left alone.
            if (PlayerSingleton<Phone>.InstanceExists && Phone.ActiveApp == _panel) Phone.ActiveApp = null;
            _panel.SetActive(false);
        }

        /// <summary>
        /// Only hides the page and releases ActiveApp. The apps canvas, home screen and phone
        /// orientation are not touched, which suits paths where the phone already closed.
        /// </summary>
        private void HidePage()
        {
            if (_panel != null) _panel.SetActive(false);
            try
            {
                // Tolerates a missing or unloading Phone. If _panel is null, this still clears an
                // ActiveApp that compares equal to null.
                if (PlayerSingleton<Phone>.InstanceExists && Phone.ActiveApp == _panel) Phone.ActiveApp = null;
            }
            catch { /* scene mid-load */ }
        }

        // Re-adds our icon to appIcons and the UI panel if it has gone missing there.
        private void EnsureRegistered(HomeScreen home)
        {
            try
            {
                // The Contains checks stop duplicate entries, so this can run any number of times.
                // Each list is handled in its own try so one failure doesn't skip the other.
                if (_iconButton != null && home.appIcons != null && !home.appIcons.Contains(_iconButton))
                {
                    home.appIcons.Add(_iconButton);
                }
            }
            catch { }

            try
            {
                if (_iconSelectable != null && home.uiPanel != null && home.uiPanel.selectables != null
                    && !home.uiPanel.selectables.Contains(_iconSelectable))
                {
                    home.uiPanel.AddSelectable(_iconSelectable);
                }
            }
            catch { }
        }

        // Previous-scene instances are removed before rebuilding.
        private static void DestroyExisting(HomeScreen home, Transform appsCanvas)
        {
            // Leftovers are found by name only, not by cached fields, so they are removed even
            // after this object's references were cleared.
            Transform appPage = appsCanvas.Find(AppName);
            if (appPage != null)
            {
                try { UnityEngine.Object.Destroy(appPage.gameObject); } catch { }
            }

            if (home.appIconContainer == null) return;
            Transform appIcon = home.appIconContainer.Find(IconName);
            if (appIcon == null) return;

            try
            {
                Button button = appIcon.GetComponent<Button>();
                UISelectable selectable = appIcon.GetComponent<UISelectable>();
                // The stale icon comes out of appIcons and the UI panel before it is destroyed, so
                // neither list keeps a dead entry.
                if (button != null) home.appIcons.Remove(button);
                if (selectable != null) home.uiPanel.RemoveSelectable(selectable, true);
            }
            catch { }
            // Unity's Destroy finishes at the end of the frame. The lists were already cleaned
            // above.
            try { UnityEngine.Object.Destroy(appIcon.gameObject); } catch { }
        }

        // ===========================================================================================
        //  Phone events
        // ===========================================================================================

        private void Subscribe()
        {
            // Without a Phone there is nothing to hook. A later Subscribe call can try again.
            if (!PlayerSingleton<Phone>.InstanceExists) return;

            if (!_subscribed)
            {
                _closeAppsHandler = HandleCloseApps;
                _phoneClosedHandler = HandlePhoneClosed;
                // Each hook is tried on its own, so failing to add one still lets the other be
                // added. _subscribed is set either way.
                try { PlayerSingleton<Phone>.Instance.closeApps += (Il2CppSystem.Action)_closeAppsHandler; }
                catch (Exception ex) { Warn("could not listen for closeApps: " + ex.Message); }
                try { PlayerSingleton<Phone>.Instance.onPhoneClosed += (Il2CppSystem.Action)_phoneClosedHandler; }
                catch (Exception ex) { Warn("could not listen for onPhoneClosed: " + ex.Message); }
                _subscribed = true;
                // The Phone whose events now hold these handlers is recorded by its native
                // pointer.
                _phonePointer = PlayerSingleton<Phone>.Instance.Pointer;
            }

            if (_exitRegistered || _exitAttempted) return;
            _exitAttempted = true;

            // Right-click / B close the frontmost phone app instead of stopping at the app screen.
            try
            {
                // The managed handler is converted into the game's delegate type, since the
                // registration call only accepts that type.
                _exitDelegate = DelegateSupport.ConvertDelegate<GameInput.ExitDelegate>(
                    (Action<ExitAction>)HandleExit);
                // Registration is tried once per Subscribe/Unsubscribe cycle. After a failure the
                // exit key just follows the phone's default handling.
                GameInput.RegisterExitListener(_exitDelegate, 1);
                _exitRegistered = true;
            }
            catch (Exception ex)
            {
                Warn("could not register the phone app exit listener: " + ex.Message);
            }
        }

        private void Unsubscribe()
        {
            if (_subscribed && PlayerSingleton<Phone>.InstanceExists)
            {
                // Phone events are only removed while a Phone exists. The flags below are reset
                // either way, so the next Subscribe starts fresh.
                try { PlayerSingleton<Phone>.Instance.closeApps -= (Il2CppSystem.Action)_closeAppsHandler; }
                catch { }
                try { PlayerSingleton<Phone>.Instance.onPhoneClosed -= (Il2CppSystem.Action)_phoneClosedHandler; }
                catch { }
            }
            _subscribed = false;

            if (_exitRegistered)
            {
                try { GameInput.DeregisterExitListener(_exitDelegate); }
                catch { }
            }
            _exitRegistered = false;
            // Clearing _exitAttempted allows one new registration try after the next Initialize.
            _exitAttempted = false;
            _exitDelegate = null;
            _phonePointer = IntPtr.Zero;
        }

        // closeApps fires for app switches and for every phone close; close our page explicitly.
        private void HandleCloseApps()
        {
            try
            {
                if (_panel == null) return;
                // Nothing to do when the page is neither frontmost nor active.
                if (!IsOpen && !_panel.activeInHierarchy) return;

                // Phone already put away: hide the page and force portrait view without reopening
                // the home screen.
                if (PlayerSingleton<Phone>.InstanceExists && !PlayerSingleton<Phone>.Instance.IsOpen)
                {
                    HidePage();
                    ResetPhoneView();
                }
                else if (IsOpen)
                {
                    // Phone still up and this page frontmost, such as when switching apps: the
                    // full close restores the home screen.
                    SetOpen(false);
                }
                else
                {
                    // The page is active but another app is frontmost, so only the page is hidden.
                    HidePage();
                }
            }
            catch (Exception ex)
            {
                HellishStacksMod.Log("phone close handler failed: " + ex.Message);
            }
        }

        private void HandlePhoneClosed()
        {
            try
            {
                // Runs every time the phone closes, even when this page wasn't open, so the view
                // is always reset to portrait with the normal look offset.
                HidePage();
                ResetPhoneView();
            }
            catch (Exception ex)
            {
                HellishStacksMod.Log("phone closed handler failed: " + ex.Message);
            }
        }

        private void HandleExit(ExitAction exit)
        {
            // An exit already claimed by another listener is left alone.
            if (exit == null || exit.Used) return;
            if (!IsOpen) return;
            if (!PlayerSingleton<Phone>.InstanceExists || !PlayerSingleton<Phone>.Instance.IsOpen) return;
            // Marking the exit used stops later listeners from also acting on this key press, so
            // it only closes this page.
            exit.Used = true;
            Close();
        }

        // Puts the phone back in portrait with the normal look offset.
        private static void ResetPhoneView()
        {
            try
            {
                if (!PlayerSingleton<Phone>.InstanceExists) return;
                PlayerSingleton<Phone>.Instance.SetIsHorizontal(false);
                PlayerSingleton<Phone>.Instance.SetLookOffsetMultiplier(1f);
            }
            catch { }
        }

        // Drops our references without destroying the objects.
        private void Detach()
        {
            Teardown(false);
        }

        private void Teardown(bool destroyObjects)
        {
            if (_panel != null)
            {
                // Read before anything changes, because SetOpen and HidePage both alter what
                // IsOpen would report.
                bool wasOpen = IsOpen;
                bool panelFrontmost = false;
                try { panelFrontmost = PlayerSingleton<Phone>.InstanceExists && Phone.ActiveApp == _panel; }
                catch { }
                // When the page was showing on an open phone, the full close runs so the home
                // screen comes back. Otherwise only the page is hidden and, if it had been
                // frontmost, the view is reset.
                if (PlayerSingleton<Phone>.InstanceExists && PlayerSingleton<Phone>.Instance.IsOpen && (wasOpen || panelFrontmost))
                {
                    try { SetOpen(false); }
                    catch { HidePage(); }
                }
                else
                {
                    HidePage();
                    if (wasOpen) ResetPhoneView();
                }
            }

            // Phone events are dropped before the objects go, so a late closeApps or exit can't
            // reach a destroyed page.
            Unsubscribe();

            HomeScreen lastHome = _homeScreen;
            if (lastHome != null)
            {
                // The icon is removed from the lists of the HomeScreen it was added to, not from
                // whichever one is current, and each removal is guarded.
                try { if (_iconButton != null) lastHome.appIcons.Remove(_iconButton); }
                catch { }
                try { if (_iconSelectable != null) lastHome.uiPanel.RemoveSelectable(_iconSelectable, true); }
                catch { }
            }

            // With false, the page and icon stay in the scene; only this object's hold on them is
            // dropped below.
            if (destroyObjects)
            {
                // The click listener is removed before the icon is destroyed.
                if (_iconButton != null && _iconClick != null)
                {
                    try { _iconButton.onClick.RemoveListener((UnityAction)_iconClick); }
                    catch { }
                }
                if (_icon != null) { try { UnityEngine.Object.Destroy(_icon); } catch { } }
                if (_panel != null) { try { UnityEngine.Object.Destroy(_panel); } catch { } }
            }

            // Every reference is cleared, so later calls see nothing built and never touch a stale
            // object.
            _homeScreen = null;
            _panel = null;
            _icon = null;
            _iconButton = null;
            _iconSelectable = null;
            _iconClick = null;
            _buyButton = null;
            _buyLabel = null;
            _multiplierText = null;
            _levelText = null;
            _priceText = null;
            _statusText = null;
            _cashText = null;
        }

        // ===========================================================================================
        //  Utilities
        // ===========================================================================================

        private static Transform FindAppsCanvas(HomeScreen home)
        {
            // AppsCanvas is looked up as a sibling of the home screen under their shared parent. A
            // home screen with no parent gives null.
            Transform parent = home.transform.parent;
            if (parent == null) return null;
            return parent.Find("AppsCanvas");
        }

        private static bool IsMainScene()
        {
            try
            {
                Scene scene = SceneManager.GetActiveScene();
                // Case-insensitive, so "main" also matches.
                return string.Equals(scene.name, "Main", StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private static Sprite GetSolidSprite()
        {
            // The cached sprite is reused while SpriteAlive accepts it. Otherwise it is rebuilt.
            if (SpriteAlive(_solidSprite)) return _solidSprite;
            _solidSprite = null;
            try
            {
                Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                // A 1×1 white texture lets each Image's colour alone decide the fill.
                texture.SetPixel(0, 0, Color.white);
                texture.Apply(false, false);
                // HideAndDontSave keeps the texture from being saved or unloaded with a scene, so
                // it outlives scene changes along with the static field.
                texture.hideFlags = HideFlags.HideAndDontSave;
                _solidSprite = Sprite.Create(texture, new Rect(0f, 0f, 1f, 1f), new Vector2(0.5f, 0.5f), 1f);
                _solidSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception ex)
            {
                HellishStacksMod.Log("phone background art failed: " + ex.Message);
            }
            // Null after a failure. Images then get no sprite and the next call tries again.
            return _solidSprite;
        }

        // Bordered bolt badge for the home-screen icon row.
        private static Sprite GetIconSprite()
        {
            if (SpriteAlive(_iconSprite)) return _iconSprite;
            _iconSprite = null;
            try
            {
                Color32 fill = new Color32(19, 15, 12, 255);
                Color32 edge = new Color32(232, 92, 31, 255);
                Color32 core = new Color32(242, 184, 72, 255);
                // 128×128 pixels in row order, index y*128+x, with row 0 at the bottom as
                // SetPixels32 expects.
                Color32[] pixels = new Color32[128 * 128];
                // A simple lightning-ish bolt of hellfire inside a bordered square.
                int[] bx = { 72, 34, 58, 44, 92, 66 };
                int[] by = { 12, 70, 70, 116, 52, 52 };
                for (int y = 0; y < 128; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        // The 5-pixel border is x or y below 5 or at 123 and above. It is tested
                        // first, so the border wins wherever it overlaps the polygon.
                        bool border = x < 5 || x >= 123 || y < 5 || y >= 123;
                        bool bolt = InsidePolygon(x, y, bx, by);
                        pixels[y * 128 + x] = border ? edge : bolt ? core : fill;
                    }
                }
                Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                texture.SetPixels32(pixels);
                // The second argument makes the texture unreadable after upload, which frees its
                // CPU copy. It is never read back.
                texture.Apply(false, true);
                texture.hideFlags = HideFlags.HideAndDontSave;
                // Full 128×128 rect with a centred pivot at 100 pixels per unit. The icon's Image
                // sizes it on screen.
                _iconSprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 100f);
                _iconSprite.hideFlags = HideFlags.HideAndDontSave;
            }
            catch (Exception ex)
            {
                HellishStacksMod.Log("phone icon art failed: " + ex.Message);
            }
            return _iconSprite;
        }

        /// <summary>
        /// Even-odd ray cast: every edge crossing the point's row to the right of the point flips
        /// the result.
        /// </summary>
        private static bool InsidePolygon(int x, int y, int[] xs, int[] ys)
        {
            bool inside = false;
            int n = xs.Length;
            for (int i = 0, j = n - 1; i < n; j = i++)
            {
                // Only edges that span y are counted, so horizontal edges never flip. Example,
                // square (0,0)-(10,0)-(10,10)-(0,10) and point (5,5): the left edge crosses at 0,
                // which is not right of 5. The right edge crosses at 10, which is right of 5. That
                // is one flip, so the point is inside.
                if ((ys[i] > y) != (ys[j] > y))
                {
                    // The x where edge j→i meets row y, by linear interpolation. The span check
                    // above rules out a zero denominator.
                    double cross = (double)(xs[j] - xs[i]) * (y - ys[i]) / (ys[j] - ys[i]) + xs[i];
                    if (x < cross) inside = !inside;
                }
            }
            return inside;
        }

        private static void Warn(string message)
        {
            // Warnings go nowhere until the mod instance exists. Messages get a "[phone]" prefix.
            if (HellishStacksMod.Instance != null)
            {
                HellishStacksMod.Instance.LoggerInstance.Warning("[phone] " + message);
            }
        }
    }
}
