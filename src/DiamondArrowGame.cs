/*
 * Runs the whole game from one MonoBehaviour. Awake parses and validates the level book, loads the
 * save, cuts the icon and avatar atlases into sprites and builds the canvas, then shows the
 * loading screen and starts the platform services. Each screen (Loading, Start, Lobby, Game) is
 * built in code under `screen`, which ClearScreen destroys and rebuilds. Dialogs live under a
 * single `modal` overlay that BeginModal replaces. Update advances the current GameSession only
 * while nothing blocks play, and a finished run reaches the result or fail sheet through
 * ScheduleOutcome. Changes to PlayerSave go through Economy or direct edits and are written out by
 * Persist.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using DiamondArrow.Platform;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DiamondArrow
{
    public sealed class DiamondArrowGame : MonoBehaviour
    {
        /// <summary>
        /// Colours for the power-up tiles. UpdateGameHud swaps the hammer tile's top colour between
        /// TileTop and ArmedTop to show whether the hammer is armed.
        /// </summary>
        static readonly Color TileTop = Neon.Hex("#372544");
        static readonly Color TileBottom = Neon.Hex("#190E24");
        static readonly Color ArmedTop = Neon.Hex("#78365F");

        /// <summary>
        /// Inspector references. Awake reads levelData.text and several theme assets at once, so
        /// these must be assigned before the component wakes. The two views are prefabs, and a new
        /// copy is made for each lobby or result.
        /// </summary>
        public TextAsset levelData;
        public NeonTheme theme;
        public HomeLayoutView homeLayout;
        public VictoryView victoryLayout;

        /// <summary>
        /// Run is null outside a level (ShowLobby clears it), and StartLevel replaces it for each
        /// attempt. Save is replaced as a whole by a progress reset.
        /// </summary>
        public LevelBook Book { get; private set; }
        public PlayerSave Save { get; private set; }
        public GameSession Run { get; private set; }
        /// <summary>
        /// Screen names are compared as literal strings ("Lobby", "Game"). CurrentModal holds the
        /// sheet title or an explicit id such as "Fail" or "Result".
        /// </summary>
        public string CurrentScreen { get; private set; }
        public string CurrentModal { get; private set; }

        SaveStore store;
        /// <summary>
        /// screen and modal are the roots of the current screen and overlay. Code tests them with
        /// Unity's destroyed-object check rather than plain null.
        /// </summary>
        RectTransform canvasRect, root, screen, modal, toastRoot;
        Sprite[] icons, avatarSprites;
        ArrowBoard board;
        Text gemsText, timeText, heartsText, leftText, toastText;
        Image heartIcon;
        RectTransform timeFill;
        /// <summary>
        /// toastEnd is the unscaled time at which Update hides the toast. Until unscaled time
        /// reaches readyAt, the timer does not tick and taps are ignored.
        /// </summary>
        float toastEnd, readyAt;
        bool appPaused;
        /// <summary>
        /// resultScheduled keeps a second outcome coroutine from starting. chestBusy is true during
        /// the chest animation and blocks closing sheets and the chest button.
        /// </summary>
        bool resultScheduled, chestBusy;
        /// <summary>
        /// 0 means no tutorial. 1 waits for the gold arrow, and 2 and 3 are bubble pages. Any
        /// nonzero value stops the timer and the power-ups.
        /// </summary>
        int tutorialStep;
        /// <summary>
        /// -1 never equals a heart count, so the first UpdateGameHud after GameHeader always sets
        /// the heart icon colour.
        /// </summary>
        int lastHearts = -1;
        RectTransform tutorialBubble;
        /// <summary>
        /// Indexed by tool: 0 Spotlight, 1 Hammer, 2 heart refill, matching UseTool and
        /// BuildPowerUps.
        /// </summary>
        readonly Text[] toolCounts = new Text[3];
        readonly Button[] toolButtons = new Button[3];
        GameAudio gameAudio;
        PlatformServices platform;
        Text profileName, chestActionText;
        Image profilePortrait;
        /// <summary>
        /// Live view instances. RefreshIdentity updates whichever of them currently exist.
        /// </summary>
        HomeLayoutView lobby;
        VictoryView victory;
        Button chestAction;
        /// <summary>
        /// True while an ad callback is outstanding. It blocks Escape and any second reward
        /// request.
        /// </summary>
        bool rewardPending;
        /// <summary>
        /// The last countdown second that played a cue, so each of 5..1 sounds only once.
        /// </summary>
        int lastCountdownSecond = -1;
        readonly System.Random random = new System.Random();
        /// <summary>
        /// The local date the open check-in sheet was built for. It lets RefreshChestControls
        /// rebuild the sheet after midnight.
        /// </summary>
        string checkinDisplayedDate;
        /// <summary>
        /// Limits RefreshChestControls to one full update per Unix second unless forced.
        /// </summary>
        long lastChestDisplaySecond = -1;

        /// <summary>
        /// Uses the platform's player name unless it is null or whitespace, then falls back to the
        /// saved name.
        /// </summary>
        string DisplayName =>
            string.IsNullOrWhiteSpace(platform.PlayerName) ? Save.name : platform.PlayerName;
        /// <summary>
        /// The local calendar date as "yyyy-MM-dd". It is the key compared with Save.checkinDate
        /// and passed to Economy.CheckIn.
        /// </summary>
        string Today => DateTime.Now.ToString("yyyy-MM-dd");

        /// <summary>
        /// Falls back to Unity's built-in runtime font when the theme has none.
        /// </summary>
        Font Font => theme.font != null
            ? theme.font
            : Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

        void Awake()
        {
            Application.targetFrameRate = 60;
            Screen.orientation = ScreenOrientation.Portrait;
            // A book with validation errors stops Awake with an exception listing every error, so
            // no UI or services get created.
            Book = LevelBook.Parse(levelData.text);
            var errors = Book.Validate();
            if (errors.Count > 0)
                throw new InvalidOperationException(string.Join("; ", errors));
            // The save must be loaded before CreateAudio, which reads the music and sfx flags from
            // it.
            store = new SaveStore(Application.persistentDataPath);
            Save = store.Load();
            // The icon texture is treated as a 4×4 grid of square cells of width/4. Texture rects
            // start at the bottom-left, so rows are counted down from the top. For a 512-wide
            // texture, i = 5 gives column 1, row 1: Rect(128, height − 256, 128, 128).
            icons = new Sprite[16];
            var unit = theme.icons.width / 4f;
            for (var i = 0; i < 16; i++)
                icons[i] = Sprite.Create(theme.icons,
                                         new Rect(i % 4 * unit, theme.icons.height - (i / 4 + 1) * unit, unit, unit),
                                         new Vector2(0.5f, 0.5f), 100f);
            // With no avatar atlas the error is logged and avatarSprites stays null, so
            // PlayerPortrait falls back to icons[0].
            if (!theme.avatarAtlas)
                Debug.LogError("Diamond Arrow: avatar atlas is unassigned. Run Diamond Arrow/Refresh avatar portraits.", this);
            if (theme.avatarAtlas)
            {
                // The avatar atlas is read as 3 columns by 2 rows. For example, i = 4 gives column
                // 1, row 1: Rect(width/3, height − 2·height/2 = 0, width/3, height/2).
                avatarSprites = new Sprite[AvatarCatalog.NewCount];
                var width = theme.avatarAtlas.width / 3f;
                var height = theme.avatarAtlas.height / 2f;
                for (var i = 0; i < avatarSprites.Length; i++)
                    avatarSprites[i] = Sprite.Create(theme.avatarAtlas,
                        new Rect(i % 3 * width, theme.avatarAtlas.height - (i / 3 + 1) * height, width, height),
                        new Vector2(0.5f, 0.5f), 100f);
            }
            // BuildCanvas must run first because ShowLoading builds under root. CreateAudio comes
            // before ShowLoading so ClearScreen can set the gameplay audio mode.
            BuildCanvas(); CreateAudio(); ShowLoading();
            // InitializeGuest's return value decides whether the save is written straight away.
            if (Save.InitializeGuest(random)) Persist();
            // A GUID suffix gives each services object a distinct name under this component.
            var services = new GameObject("DiamondServices-" + System.Guid.NewGuid().ToString("N"));
            services.transform.SetParent(transform, false);
            platform = services.AddComponent<PlatformServices>();
            // The handlers are attached before Initialize, so profile or platform events raised
            // during start-up still reach this component.
            platform.ProfileChanged += RefreshIdentity;
            AppRuntimesEvents.OnPlatformOpen += OnPlatformOpen;
            platform.Initialize();
        }

        /// <summary>
        /// The static event is unsubscribed so it no longer holds this destroyed component. Sprites
        /// from Sprite.Create are separate objects, so they are destroyed here explicitly.
        /// </summary>
        void OnDestroy()
        {
            AppRuntimesEvents.OnPlatformOpen -= OnPlatformOpen;
            if (platform) platform.ProfileChanged -= RefreshIdentity;
            if (icons != null)
                foreach (var icon in icons)
                    if (icon != null) Destroy(icon);
            if (avatarSprites != null)
                foreach (var icon in avatarSprites)
                    if (icon) Destroy(icon);
        }

        /// <summary>
        /// When the platform opens, music is switched off and saved. An open settings sheet is
        /// rebuilt so its Music toggle shows OFF.
        /// </summary>
        void OnPlatformOpen()
        {
            Save.music = false;
            gameAudio.StopMusic();
            Persist();
            if (CurrentModal == "SETTINGS") ShowSettings();
        }
        void Update()
        {
            // Keeps the lobby chest badge countdown live. RefreshChestControls itself limits the
            // work to once per second.
            if (CurrentScreen == "Lobby")
                RefreshChestControls(DateTimeOffset.Now);
            // Hides the toast once its 2.8-second window has passed.
            if (toastRoot && Time.unscaledTime > toastEnd) toastRoot.gameObject.SetActive(false);
            // The clock runs only while a level is playing, no sheet or tutorial is showing, the
            // app has focus and the start delay has passed.
            if (Run != null && CurrentScreen == "Game" && Run.Status == RunStatus.Playing
                && modal == null && tutorialStep == 0 && !appPaused && Time.unscaledTime >= readyAt)
            {
                // Uses unscaled delta, so Time.timeScale does not change the level timer.
                Run.Tick(Time.unscaledDeltaTime);
                UpdateGameHud();
                CountdownAudio();
                // Tick can end the run by timeout, which then goes through the same outcome path
                // as a tap.
                if (Run.Status != RunStatus.Playing) ScheduleOutcome();
            }
            // Escape closes an open sheet unless a chest is animating or the sheet is a result or
            // fail screen. With no sheet open during a level, it offers to quit.
            if (!rewardPending && Input.GetKeyDown(KeyCode.Escape))
            {
                if (modal && !chestBusy && CurrentModal != "Result" && CurrentModal != "Fail") CloseModal();
                else if (CurrentScreen == "Game") ShowQuit();
            }
        }

        void OnApplicationPause(bool paused)
        {
            // Pausing also suspends audio and writes the save, since the app may not come back.
            appPaused = paused;
            if (gameAudio) gameAudio.SetSuspended(paused);
            if (paused) Persist();
        }

        /// <summary>
        /// Losing focus stops the level timer the same way a pause does.
        /// </summary>
        void OnApplicationFocus(bool focused) => appPaused = !focused;
        void OnApplicationQuit() { if (Save != null) Persist(); }

        /// <summary>
        /// Does nothing before the store and save exist. A failed write only raises a toast and
        /// leaves the in-memory save as it was.
        /// </summary>
        void Persist()
        {
            if (store != null && Save != null && !store.Save(Save))
                Toast("Unable to save progress on this device");
        }

        /// <summary>
        /// Builds one camera-space canvas scaled from a 750×1334 reference, weighting width and
        /// height equally. Everything else goes under the centred 750×1334 "SafeArea" root that
        /// SafeCanvas manages.
        /// </summary>
        void BuildCanvas()
        {
            var go = new GameObject("DiamondArrowCanvas", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            go.transform.SetParent(transform, false);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = Camera.main;
            canvas.planeDistance = 10;
            canvas.sortingOrder = 10;
            // Makes UV channels 1–3 available to UI shaders on this canvas.
            canvas.additionalShaderChannels = AdditionalCanvasShaderChannels.TexCoord1 |
                                              AdditionalCanvasShaderChannels.TexCoord2 | AdditionalCanvasShaderChannels.TexCoord3;
            var scaler = go.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(750, 1334);
            scaler.matchWidthOrHeight = 0.5f;
            canvasRect = (RectTransform)go.transform;
            var bg = Node(canvasRect, "Background", 0, 0, 750, 1334);
            bg.pivot = new Vector2(0.5f, 0.5f);
            var image = bg.gameObject.AddComponent<Image>();
            image.sprite = theme.background;
            image.raycastTarget = false;
            // Envelope mode scales the background to cover the whole canvas at the sprite's own
            // aspect ratio, cropping rather than stretching. It requires theme.background to be
            // set.
            var backgroundFit = bg.gameObject.AddComponent<AspectRatioFitter>();
            backgroundFit.aspectRatio = image.sprite.rect.width / image.sprite.rect.height;
            backgroundFit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
            root = Node(canvasRect, "SafeArea", 0, 0, 750, 1334);
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(.5f, .5f);
            root.anchoredPosition = Vector2.zero;
            var safe = go.AddComponent<SafeCanvas>();
            safe.content = root; safe.Apply();
            // An EventSystem is added only when the scene has none, so UI input works in an empty
            // scene.
            if (EventSystem.current == null)
                new GameObject("DiamondArrowEventSystem", typeof(EventSystem), typeof(StandaloneInputModule)).transform.SetParent(transform);
            // The toast is re-anchored to the bottom centre. Its pivot is still top-left from
            // Node, so x = −310 centres the 620-wide panel, and y = 1125 − 916 = 209 puts its top
            // edge 209 units above the bottom.
            toastRoot = Panel(root, "Toast", 65, 1125, 620, 70, false);
            toastRoot.anchorMin = toastRoot.anchorMax = new Vector2(.5f, 0); toastRoot.anchoredPosition = new Vector2(-310, 1125 - 916);
            toastText = Label(toastRoot, "", 18, 12, 584, 46, 22, Neon.Ice, TextAnchor.MiddleCenter);
            toastRoot.gameObject.SetActive(false);
        }
        /// <summary>
        /// A new message replaces the current one and restarts the 2.8-second timer.
        /// SetAsLastSibling draws the toast above the screen and any sheet.
        /// </summary>
        public void Toast(string message)
        {
            if (!toastRoot) return;
            toastText.text = message; toastRoot.gameObject.SetActive(true); toastRoot.SetAsLastSibling();
            toastEnd = Time.unscaledTime + 2.8f;
        }

        /// <summary>
        /// Stops every coroutine (loading bar, outcome wait, chest reveal) and closes any sheet
        /// before destroying the old screen. It then resets per-screen state. Run is not touched
        /// here.
        /// </summary>
        void ClearScreen(string name)
        {
            StopAllCoroutines();
            CloseModal();
            // The old screen is deactivated at once because Destroy only takes effect at the end
            // of the frame.
            if (screen) { screen.gameObject.SetActive(false); Destroy(screen.gameObject); }
            board = null; gemsText = null; tutorialStep = 0; tutorialBubble = null; resultScheduled = false;
            chestBusy = false;
            lobby = null;
            CurrentScreen = name;
            if (gameAudio) gameAudio.SetGameplay(name == "Game");
            screen = Node(root, name, 0, 0, 750, 1334);
            // The new screen goes first among root's children, so a sheet or toast opened later
            // always draws over it.
            screen.SetAsFirstSibling();
            // The lobby prefab fills the safe area, while the other screens keep the fixed
            // 750×1334 layout, centred.
            if (name == "Lobby") Stretch(screen);
            else Center(screen);
        }

        /// <summary>
        /// Fills the parent completely with zero margins.
        /// </summary>
        static void Stretch(RectTransform rect)
        {
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Centres the rect in its parent at its current size.
        /// </summary>
        static void Center(RectTransform rect)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, .5f);
            rect.anchoredPosition = Vector2.zero;
        }

        // SCREENS
        void ShowLoading()
        {
            // The loading screen uses the shared builders, so ClearScreen also resets audio and
            // state on first launch.
            ClearScreen("Loading");
            Logo(screen, 70, 360, 610, 210);
            Label(screen, "OPENING THE VAULT", 100, 640, 550, 40, 22, Neon.Ice, TextAnchor.MiddleCenter);
            var bar = Panel(screen, "Loading bar", 120, 710, 510, 12, false);
            StartCoroutine(Loading(bar));
        }
        /// <summary>
        /// Grows the bar from 0 to 510 units over 1.1 seconds of unscaled time (at t = 0.55 it is
        /// 255 wide), then opens the start screen. ClearScreen stops it if the screen changes
        /// first.
        /// </summary>
        IEnumerator Loading(RectTransform bar)
        {
            float t = 0;
            while (t < 1.1f)
            {
                bar.sizeDelta = new Vector2(510 * t / 1.1f, 12);
                yield return null; t += Time.unscaledDeltaTime;
            }
            ShowStart();
        }

        public void ShowStart()
        {
            // PLAY marks the save as seen and writes it before entering the lobby. Any warning
            // from loading the save is shown as a toast.
            ClearScreen("Start");
            Logo(screen, 60, 368, 630, 216);
            Button(screen, "Start playing", 140, 918, 470, 104, "PLAY", () =>
            { Save.seen = true; Persist(); ShowLobby(); }, true, 14);
            if (store.Warning != null) Toast(store.Warning);
        }

        /// <summary>
        /// Save.avatar indexes a catalog whose first LegacyCount entries are not in the atlas, so
        /// avatar LegacyCount + 2 maps to avatarSprites[2]. A negative or too-large index falls
        /// back to icons[0], and a platform portrait overrides both.
        /// </summary>
        Sprite PlayerPortrait()
        {
            var index = Save.avatar - AvatarCatalog.LegacyCount;
            var local = avatarSprites != null && index >= 0 && index < avatarSprites.Length
                ? avatarSprites[index] : icons[0];
            return platform.Portrait != null ? platform.Portrait : local;
        }

        /// <summary>
        /// Converts the sprite's pixel rect into normalised UVs so the RawImage shows only that
        /// region. A 100×100 sprite at (200, 0) in a 600×200 texture gives uvRect (0.333, 0, 0.167,
        /// 0.5).
        /// </summary>
        static void SetPortrait(RawImage portrait, Sprite sprite)
        {
            var texture = sprite.texture;
            var rect = sprite.rect;
            portrait.texture = texture;
            portrait.uvRect = new Rect(rect.x / texture.width, rect.y / texture.height,
                                       rect.width / texture.width, rect.height / texture.height);
        }

        /// <summary>
        /// Runs on every platform profile change and whenever a view with a name or portrait is
        /// built. Each target is checked first because any of them may be absent or destroyed.
        /// </summary>
        void RefreshIdentity()
        {
            if (lobby)
            {
                lobby.nickname.text = DisplayName;
                SetPortrait(lobby.portrait, PlayerPortrait());
            }
            if (profileName) profileName.text = DisplayName;
            if (victory)
            {
                victory.playerName.text = DisplayName;
                SetPortrait(victory.portrait, PlayerPortrait());
            }
            if (profilePortrait) profilePortrait.sprite = PlayerPortrait();
        }

        /// <summary>
        /// Best fit shrinks text down to 12 points and never grows it past the size it was made
        /// with. Rich text is off, so markup in player names shows literally.
        /// </summary>
        Text FittedLabel(Text label)
        {
            label.supportRichText = false;
            label.resizeTextForBestFit = true;
            label.resizeTextMinSize = 12;
            label.resizeTextMaxSize = label.fontSize;
            return label;
        }

        public void ShowLobby()
        {
            // ClearScreen runs first, then Run is dropped, so leaving a level discards its
            // session.
            ClearScreen("Lobby");
            Run = null;
            lobby = Instantiate(homeLayout, screen, false);
            lobby.previewBackground.SetActive(false);
            Stretch((RectTransform)lobby.transform);
            // The preview, texts and Play button all use Save.NextLevel. The board preview gets no
            // session, so it only displays the level.
            var level = Save.NextLevel;
            var data = Book.GetLevel(level);
            lobby.board.Configure(data, null);
            lobby.chapter.text = Book.Chapter(level).ToUpperInvariant();
            lobby.levelNumber.text = "LEVEL " + level;
            // For example, 12 arrows on a 6×6 board with 90 seconds reads "12 arrows · 6×6 ·
            // 1:30".
            lobby.details.text = data.arrows.Length + " arrows   ·   " + data.size + "×" + data.size + "   ·   " + Clock(data.seconds);
            lobby.totalStars.text = Save.TotalStars.ToString();

            gemsText = lobby.balance; gemsText.text = Save.gems.ToString();
            RefreshIdentity();
            // Forced so the chest badge is correct on the first frame instead of waiting for the
            // next second boundary.
            RefreshChestControls(DateTimeOffset.Now, true);
            BindAction(lobby.settings, ShowSettings);
            BindAction(lobby.diamonds, ShowDiamonds);
            BindAction(lobby.dailyChest, ShowChest);
            BindAction(lobby.checkIn, ShowCheckin);
            BindAction(lobby.shop, ShowShop);
            BindAction(lobby.help, ShowHelp);
            BindAction(lobby.play, () => StartLevel(level));
        }

        /// <summary>
        /// Plays the tap sound before running the action. These buttons come from freshly made
        /// prefab copies, so each gets one listener.
        /// </summary>
        void BindAction(Button button, Action action)
        {
            button.onClick.AddListener(() => { Sound(SoundCue.Tap); action(); });
        }

        public void StartLevel(int number)
        {
            // A locked level only shows a toast and leaves the current screen as it is.
            if (!Save.Unlocked(number)) { Toast("Clear the previous level first"); return; }
            ClearScreen("Game");
            lastCountdownSecond = -1;
            // Each attempt gets a new GameSession. readyAt holds off the timer and taps for 0.65 s
            // while the board appears.
            Run = new GameSession(Book.GetLevel(number));
            readyAt = Time.unscaledTime + .65f;
            GameHeader();
            Label(screen, "STAGE", 36, 142, 170, 30, 19, Neon.Muted, TextAnchor.MiddleLeft);
            Label(screen, number.ToString("00"), 34, 167, 180, 66, 52, Color.white, TextAnchor.MiddleLeft);
            Label(screen, Book.Chapter(number), 220, 146, 490, 40, 27, Neon.Ice, TextAnchor.MiddleRight);
            Label(screen, Run.Remaining + " arrows  ·  " + Run.Level.size + "×" + Run.Level.size, 260, 194, 450, 30, 20, Neon.Muted, TextAnchor.MiddleRight);
            timeText = Label(screen, "", 32, 234, 132, 42, 27, Neon.Ice, TextAnchor.MiddleCenter);
            var rail = Panel(screen, "Timer rail", 180, 247, 530, 13, false);
            rail.GetComponent<NeonPanel>().top = Neon.Hex("#251235");
            timeFill = Panel(rail, "Time remaining", 0, 0, 530, 13, false);
            timeFill.GetComponent<NeonPanel>().top = Neon.Ice;
            timeFill.GetComponent<NeonPanel>().bottom = Neon.Purple;
            // The board is 690 wide with a 16-unit inset viewport. RectMask2D clips arrows as they
            // slide off the edge.
            var boardRect = Panel(screen, "Puzzle board", 30, 295, 690, 690);
            var arrowsRect = Node(boardRect, "Arrow viewport", 16, 16, 658, 658);
            arrowsRect.gameObject.AddComponent<RectMask2D>();
            var content = Node(arrowsRect, "Arrows", 0, 0, 658, 658);
            board = content.gameObject.AddComponent<ArrowBoard>();
            board.Configure(Run.Level, Run);
            // Board taps go through TapArrow, which checks run state before touching the session.
            board.clicked = TapArrow;
            leftText = Label(screen, "", 36, 1000, 678, 42, 23, Neon.Ice, TextAnchor.MiddleCenter);
            BuildPowerUps();
            UpdateGameHud();
            // The tutorial runs only on level 1 until it is finished once. It marks the first free
            // arrow, so that level needs at least one arrow free at the start.
            if (number == 1 && !Save.tutorial)
            {
                tutorialStep = 1; board.TutorialArrow = Run.FreeArrows()[0]; TutorialBubble();
            }
        }

        /// <summary>
        /// Lays out three 214-wide tiles 238 apart, at x = 30, 268 and 506, the last ending at 720.
        /// </summary>
        void BuildPowerUps()
        {
            Label(screen, "POWER-UPS", 36, 1058, 678, 30, 18, Neon.Muted, TextAnchor.MiddleLeft);
            var names = new[] { "Spotlight", "Hammer", "+1 Heart" };
            for (var i = 0; i < 3; i++)
            {
                // Copies the loop counter, because a C# for-loop variable is shared by every
                // lambda made inside the loop.
                var index = i;
                var rect = TileButton(screen, names[i], 30 + 238 * i, 1104, 214, 164, () => UseTool(index));
                toolButtons[i] = rect.GetComponent<Button>();
                // The CanvasGroup is what UpdateGameHud fades to 0.38 alpha when a tool is
                // unavailable.
                rect.gameObject.AddComponent<CanvasGroup>();
                Icon(rect, 10 + i, 26, 20, 72);
                toolCounts[i] = FittedLabel(Label(rect, "", 107, 32, 82, 44, 24, Neon.Ice, TextAnchor.MiddleCenter));
                Label(rect, names[i], 16, 108, 182, 40, 24, Color.white, TextAnchor.MiddleCenter);
            }
        }

        /// <summary>
        /// A frameless, untitled button whose transparent colours from MakeButton are replaced by
        /// the tile colours.
        /// </summary>
        RectTransform TileButton(Transform parent, string name, float x, float y,
                                 float width, float height, Action action)
        {
            var rect = Button(parent, name, x, y, width, height, "", action, false, false);
            var panel = rect.GetComponent<NeonPanel>();
            panel.top = TileTop;
            panel.bottom = TileBottom;
            return rect;
        }

        public void TapArrow(int index)
        {
            // Taps are dropped with no run, with a sheet open, after the run ends, during the
            // start delay, and on tutorial pages 2 and 3.
            if (Run == null || modal || Run.Status != RunStatus.Playing || Time.unscaledTime < readyAt || tutorialStep > 1) return;
            if (tutorialStep == 1 && index != board.TutorialArrow) { Toast("Tap the gold arrow inside the ring"); return; }
            // Blocker and HammerArmed are read before Tap, which can change the session. They then
            // describe the state this tap was judged against.
            var blocker = Run.Blocker(index);
            var hammer = Run.HammerArmed;
            var result = Run.Tap(index);
            if (result == TapResult.Ignored) return;
            // A blocked tap flashes the tapped arrow and the arrow in its way, then plays the
            // blocked cue and vibration.
            if (result == TapResult.Blocked)
            {
                board.Flash(index, blocker); Sound(SoundCue.Blocked); Buzz();
            }
            else
            {
                // One hammer leaves the save only when an armed tap was accepted (neither Ignored
                // nor Blocked).
                if (hammer) { Save.hammer--; Persist(); }
                board.AnimateExit(index, result == TapResult.Smashed);
                Sound(result == TapResult.Smashed ? SoundCue.Hammer : SoundCue.Clear);
                // The first successful tutorial tap moves to page 2. The timer stays stopped until
                // the bubble's last page is closed.
                if (tutorialStep == 1) { tutorialStep = 2; board.TutorialArrow = -1; TutorialBubble(); }
            }
            UpdateGameHud();
            // Tap may have cleared the board or used the last heart. The outcome is then handled
            // once, after the animations.
            if (Run.Status != RunStatus.Playing) ScheduleOutcome();
        }

        void UseTool(int tool)
        {
            // Tools work only during live play with no tutorial and no sheet open.
            if (Run == null || Run.Status != RunStatus.Playing || tutorialStep != 0 || modal) return;
            if (tool == 0)
            {
                if (Save.spotlight <= 0) { Toast("Out of Spotlight · visit the shop"); return; }
                var free = Run.FreeArrows(); if (free.Count == 0) return;
                // Spotlight uses one charge and highlights a random currently free arrow for 4.2
                // s. When no arrow is free, the charge is kept.
                Save.spotlight--; board.highlight = free[random.Next(free.Count)]; board.highlightUntil = Time.unscaledTime + 4.2f; Toast("Follow the golden glow");
                Sound(SoundCue.Hint);
            }
            if (tool == 1)
            {
                if (Save.hammer <= 0) { Toast("Out of Hammer · visit the shop"); return; }
                // Arming only toggles the session flag. The hammer is taken from the save in
                // TapArrow when an armed tap succeeds.
                Run.HammerArmed = !Run.HammerArmed; Toast(Run.HammerArmed ? "Tap an arrow to smash it" : "Hammer cancelled");
            }
            if (tool == 2)
            {
                if (Save.heart <= 0) { Toast("Out of Heart refills · visit the shop"); return; }
                // When RefillHeart refuses because hearts are full, no refill is used.
                if (!Run.RefillHeart()) { Toast("Hearts are full"); return; }
                Save.heart--; Toast("+1 heart"); Sound(SoundCue.Heart);
            }
            // Runs after any branch that did not return, even when nothing in the save changed.
            Persist(); UpdateGameHud();
        }

        /// <summary>
        /// Returns early until the game HUD exists. The timer colour depends on the fraction of the
        /// level's time left: for a 60 s level, 9 s (0.15) is red, 20 s (0.33) gold and 30 s (0.5)
        /// ice.
        /// </summary>
        void UpdateGameHud()
        {
            if (Run == null || !timeText) return;
            timeText.text = Clock(Run.TimeLeft);
            var ratio = Run.TimeLeft / Run.Level.seconds;
            timeText.color = ratio <= .16f ? Color.red : ratio <= .42f ? Neon.Gold : Neon.Ice;
            timeFill.sizeDelta = new Vector2(530 * Mathf.Clamp01(ratio), 13);
            heartsText.text = "× " + Run.Hearts;
            heartsText.color = Run.Hearts <= 1 ? Neon.Pink : Color.white;
            // The heart icon colour is set only when the count changes, so every frame is not
            // spent rewriting it.
            if (lastHearts != Run.Hearts)
            {
                lastHearts = Run.Hearts;
                heartIcon.color = Run.Hearts == 0 ? new Color(.6f, .45f, .65f, .5f) : Color.white;
            }
            leftText.text = Run.Remaining + " LEFT     ━     " + Run.Mistakes + " mistakes";
            toolCounts[0].text = "× " + Save.spotlight;
            toolCounts[1].text = Run.HammerArmed ? "ON" : "× " + Save.hammer;
            toolCounts[2].text = "× " + Save.heart;
            // A heart refill counts as available only when one is owned and the run has fewer than
            // 5 hearts.
            var available = new[] { Save.spotlight > 0, Save.hammer > 0, Save.heart > 0 && Run.Hearts < 5 };
            for (var i = 0; i < 3; i++)
                if (toolButtons[i])
                {
                    toolButtons[i].interactable = available[i];
                    toolButtons[i].GetComponent<CanvasGroup>().alpha = available[i] ? 1 : .38f;
                }
            // The hammer tile is recoloured only when its armed state changes. SetVerticesDirty
            // makes the panel rebuild with the new colour.
            var hammerPanel = toolButtons[1].GetComponent<NeonPanel>();
            var hammerTop = Run.HammerArmed ? ArmedTop : TileTop;
            if (hammerPanel.top != hammerTop)
            {
                hammerPanel.top = hammerTop;
                hammerPanel.SetVerticesDirty();
            }
        }

        void ScheduleOutcome()
        {
            // Runs only once per end of run. ClearScreen and a successful revive clear the flag.
            if (resultScheduled) return;
            resultScheduled = true;
            StartCoroutine(Outcome());
        }

        /// <summary>
        /// Waits 0.42 s of real time, then for every exit animation on the board to finish, then
        /// 0.1 s more. After that it picks the victory or fail sheet from the run's final status.
        /// </summary>
        IEnumerator Outcome()
        {
            yield return new WaitForSecondsRealtime(.42f);
            while (board && board.HasActiveExits) yield return null;
            yield return new WaitForSecondsRealtime(.1f);
            if (Run.Status == RunStatus.Cleared) ShowResult();
            else ShowFail();
        }

        void TutorialBubble()
        {
            // The previous bubble is hidden at once and then destroyed, so two pages never overlap
            // for a frame.
            if (tutorialBubble) { tutorialBubble.gameObject.SetActive(false); Destroy(tutorialBubble.gameObject); }
            tutorialBubble = Panel(screen, "Tutorial", 50, 1050, 650, 272);
            // Both arrays are indexed by tutorialStep, so entry 0 is never shown.
            var titles = new[] { "", "TAP THE GOLD ARROW", "BLOCKED ARROWS COST A HEART", "CLEAR THE WHOLE BOARD" };
            var bodies = new[] { "", "The ring marks its tip.\nTap anywhere on the gold arrow to slide it out.", "Another arrow in the path? You lose a heart.\nYou have three. Look before you tap.", "Remove every arrow before time runs out.\nNo mistakes earns three stars." };
            Label(tutorialBubble, titles[tutorialStep], 15, 18, 620, 35, 23, Neon.Ice, TextAnchor.MiddleCenter);
            Label(tutorialBubble, bodies[tutorialStep], 22, 67, 606, 90, 22, Color.white, TextAnchor.MiddleCenter);
            // Page 1 has no button, because it moves on by tapping the gold arrow. Page 2 opens
            // page 3, and page 3 ends the tutorial.
            if (tutorialStep > 1) Button(tutorialBubble, "Tutorial next", 175, 168, 300, 88, tutorialStep == 2 ? "GOT IT" : "START", () =>
            {
                if (tutorialStep == 2) { tutorialStep = 3; TutorialBubble(); return; }
                // Finishing stores the tutorial flag and removes the bubble. A 0.2 s readyAt keeps
                // the button tap from also counting as board input or time.
                tutorialStep = 0; Save.tutorial = true; Persist(); tutorialBubble.gameObject.SetActive(false); Destroy(tutorialBubble.gameObject); tutorialBubble = null;
                readyAt = Time.unscaledTime + .2f;
            }, true);
        }

        /// <summary>
        /// Builds the back button, logo and lives panel. lastHearts is reset so the new heart icon
        /// gets its colour.
        /// </summary>
        void GameHeader()
        {
            var back = Button(screen, "Back", 30, 38, 80, 80, "", ShowQuit, false, -1);
            Icon(back, 15, 14, 14, 52);
            Logo(screen, 122, 12, 418, 139);
            var panel = Panel(screen, "Lives", 552, 38, 168, 82);
            panel.GetComponent<NeonPanel>().accent = Neon.Pink;
            heartIcon = Icon(panel, 12, 5, 3, 76);
            heartsText = Label(panel, "", 78, 18, 82, 46, 32, Color.white, TextAnchor.MiddleCenter);
            lastHearts = -1;
        }

        /// <summary>
        /// Rounds up and clamps negatives to zero, so 0.2 s shows "0:01", 75.3 s shows "1:16" and
        /// −3 shows "0:00".
        /// </summary>
        static string Clock(float sec) { var s = Mathf.CeilToInt(Mathf.Max(0, sec)); return (s / 60) + ":" + (s % 60).ToString("00"); }

        // BUILDERS
        RectTransform Node(Transform parent, string name, float x, float y, float w, float h)
        {
            // Every builder positions from the parent's top-left with y growing downward. For
            // example, y = 100 becomes anchoredPosition.y = −100.
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0, 1);
            rect.pivot = new Vector2(0, 1);
            rect.anchoredPosition = new Vector2(x, -y);
            rect.sizeDelta = new Vector2(w, h);
            return rect;
        }

        /// <summary>
        /// Panels ignore raycasts by default, and buttons turn raycasts back on. The names "Puzzle
        /// board" and "Board frame" get a special surface and accent, and StartLevel and ShowHelp
        /// rely on those exact names.
        /// </summary>
        RectTransform Panel(Transform parent, string name, float x, float y, float w, float h, bool frame = true)
        {
            var rect = Node(parent, name, x, y, w, h);
            var panel = rect.gameObject.AddComponent<NeonPanel>();
            panel.material = theme.surfaceMaterial;
            panel.frame = frame;
            panel.raycastTarget = false;
            panel.top = Neon.Hex("#29163D");
            panel.bottom = Neon.Hex("#0A0514");
            if (name == "Puzzle board" || name == "Board frame")
            {
                panel.surface = 5; panel.accent = Neon.Hex("#9B64D1");
            }
            return rect;
        }

        Text Label(Transform parent, string content, float x, float y, float w, float h,
                   int size, Color color, TextAnchor alignment = TextAnchor.MiddleCenter)
        {
            // The object is named after its text, or "Text" when the text is empty.
            var rect = Node(parent, string.IsNullOrEmpty(content) ? "Text" : content, x, y, w, h);
            var text = rect.gameObject.AddComponent<Text>();
            text.font = Font; text.text = content; text.fontSize = size; text.fontStyle = FontStyle.Bold; text.color = color;
            text.alignment = alignment; text.raycastTarget = false; text.horizontalOverflow = HorizontalWrapMode.Wrap; text.verticalOverflow = VerticalWrapMode.Truncate;
            // Only labels of 24 points or more get a drop shadow.
            if (size >= 24)
            {
                var shadow = rect.gameObject.AddComponent<Shadow>();
                shadow.effectColor = new Color(.015f, 0, .035f, .6f); shadow.effectDistance = new Vector2(0, -2);
            }
            return text;
        }

        /// <summary>
        /// Framed button with an optional icon id. A trailing int argument picks this overload.
        /// </summary>
        RectTransform Button(Transform parent, string name, float x, float y, float w, float h,
                             string title, Action action, bool primary = false, int icon = -1)
            => MakeButton(parent, name, x, y, w, h, title, action, primary, true, icon);

        /// <summary>
        /// Button with a chosen frame and no icon. A trailing bool argument picks this overload, as
        /// TileButton and BuyButton do.
        /// </summary>
        RectTransform Button(Transform parent, string name, float x, float y, float w, float h,
                             string title, Action action, bool primary, bool frame)
            => MakeButton(parent, name, x, y, w, h, title, action, primary, frame, -1);

        RectTransform MakeButton(Transform parent, string name, float x, float y, float w, float h,
                                 string title, Action action, bool primary, bool frame, int icon)
        {
            // Framed buttons with a title are at least 88×88, so an 80×60 request becomes 88×88.
            // The untitled back button stays 80×80.
            if (frame && !string.IsNullOrEmpty(title)) { h = Mathf.Max(88, h); w = Mathf.Max(88, w); }
            var rect = Panel(parent, name, x, y, w, h, frame);
            var panel = rect.GetComponent<NeonPanel>();
            panel.raycastTarget = true;
            panel.surface = primary ? 3 : 4;
            if (primary) { panel.top = Neon.Hex("#ED259F"); panel.bottom = Neon.Hex("#850057"); }
            else if (!frame) { panel.top = panel.bottom = new Color(0, 0, 0, 0); }
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = panel;
            rect.gameObject.AddComponent<ButtonDepth>();
            var colors = button.colors; colors.highlightedColor = new Color(1, .9f, 1); colors.pressedColor = new Color(.65f, .5f, .75f); button.colors = colors;
            // The tap sound plays even when action is null.
            button.onClick.AddListener(() => { Sound(SoundCue.Tap); action?.Invoke(); });
            if (!string.IsNullOrEmpty(title))
                Label(rect, title, icon >= 0 ? 42 : 10, 4, w - (icon >= 0 ? 58 : 20), h - 8, primary ? 32 : 25, Color.white);
            // The icon is centred vertically: h = 96 puts its top at (96 − 36)/2 = 30, with at
            // least 6.
            if (icon >= 0) Icon(rect, icon, w * .24f, Mathf.Max(6, (h - 36) / 2), 36);
            return rect;
        }

        /// <summary>
        /// The tint defaults to white, and the image never catches taps.
        /// </summary>
        Image Icon(Transform parent, int id, float x, float y, float size, Color? tint = null)
        {
            var rect = Node(parent, "Icon " + id, x, y, size, size);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = icons[id]; image.preserveAspect = true; image.color = tint ?? Color.white; image.raycastTarget = false;
            return image;
        }

        void Logo(Transform parent, float x, float y, float w, float h)
        {
            var rect = Node(parent, "Logo", x, y, w, h);
            var image = rect.gameObject.AddComponent<Image>();
            image.sprite = theme.logo; image.preserveAspect = true; image.raycastTarget = false;
        }

        /// <summary>
        /// A square-cornered frameless panel in the given colour at 0.4 alpha, used as a divider or
        /// marker bar.
        /// </summary>
        void Rule(Transform parent, float x, float y, float w, Color color, float h = 1)
        {
            var rule = Panel(parent, "Etched separator", x, y, w, h, false).GetComponent<NeonPanel>();
            rule.radius = 0;
            rule.top = new Color(color.r, color.g, color.b, .4f); rule.bottom = rule.top;
        }

        public void DebugShowLobby() => ShowLobby();

        // MODALS
        void BeginModal(string id)
        {
            // Closing first keeps only one overlay at a time. The dark full-screen image catches
            // taps so nothing on the screen behind can be pressed.
            CloseModal();
            CurrentModal = id;
            modal = Node(root, "Modal " + id, 0, 0, 750, 1334);
            Stretch(modal);
            modal.gameObject.AddComponent<Image>().color = new Color(.01f, 0, .025f, .88f);
        }

        /// <summary>
        /// With no id, the title becomes CurrentModal, which is why checks look for "DAILY CHEST",
        /// "DAILY CHECK-IN" and "SETTINGS".
        /// </summary>
        RectTransform Sheet(string title, float height = 740, bool dismiss = true, string id = null)
        {
            BeginModal(id ?? title);
            if (dismiss)
            {
                // When dismissable, a tap on the dark backdrop closes the sheet unless a chest
                // animation is running.
                var close = modal.gameObject.AddComponent<Button>(); close.transition = Selectable.Transition.None;
                close.onClick.AddListener(() => { if (!chestBusy) CloseAndRefresh(); });
            }
            var sheet = Panel(modal, title, 0, 0, 680, height);
            Center(sheet);
            sheet.GetComponent<NeonPanel>().raycastTarget = true;
            // The sheet's own transition-less Button is the nearest click handler for taps on the
            // sheet, so they never reach the backdrop's close button.
            sheet.gameObject.AddComponent<Button>().transition = Selectable.Transition.None;
            Label(sheet, title, 30, 24, 530, 52, 30, Color.white, TextAnchor.MiddleLeft);
            Rule(sheet, 30, 104, 620, Neon.Purple);
            if (dismiss) CloseImageButton(sheet);
            return sheet;
        }

        /// <summary>
        /// A transparent 88×88 hitbox takes the taps, while the artwork child is only the button's
        /// tint target.
        /// </summary>
        void CloseImageButton(RectTransform panel)
        {
            var hitbox = Node(panel, "Close", 576, 10, 88, 88);
            var hitGraphic = hitbox.gameObject.AddComponent<Image>();
            hitGraphic.color = Color.clear;
            hitGraphic.raycastTarget = true;
            var artwork = Node(hitbox, "Close artwork", 0, 0, 88, 88).gameObject.AddComponent<Image>();
            artwork.sprite = theme.closeButton;
            artwork.preserveAspect = true;
            artwork.raycastTarget = false;
            var button = hitbox.gameObject.AddComponent<Button>();
            button.targetGraphic = artwork;
            var colors = button.colors;
            colors.pressedColor = new Color(.6f, .45f, .7f);
            button.colors = colors;
            hitbox.gameObject.AddComponent<ButtonDepth>();
            button.onClick.AddListener(() => { Sound(SoundCue.Tap); if (!chestBusy) CloseAndRefresh(); });
        }

        /// <summary>
        /// Places a 96-tall button 128 above the sheet's bottom: a 420-tall sheet puts it at y =
        /// 292, ending at 388. Sheet height is read from its rect, which the centred sheet keeps
        /// equal to its requested size.
        /// </summary>
        RectTransform FooterButton(RectTransform panel, string name, float x, float width,
                                   string title, Action action, bool primary = true)
            => Button(panel, name, x, panel.rect.height - 128, width, 96, title, action, primary, -1);

        /// <summary>
        /// victory is cleared because it lived under the destroyed modal. The balance label is
        /// refreshed so purchases and rewards show up right away.
        /// </summary>
        void CloseModal()
        {
            if (modal) { modal.gameObject.SetActive(false); Destroy(modal.gameObject); modal = null; }
            victory = null;
            CurrentModal = null; if (gemsText) gemsText.text = Save.gems.ToString();
        }

        /// <summary>
        /// Rebuilds the lobby so its balance, stars, badges and preview match any change made in
        /// the sheet.
        /// </summary>
        void CloseAndRefresh() { CloseModal(); if (CurrentScreen == "Lobby") ShowLobby(); }

        /// <summary>
        /// Saves the current sheet and save object, and locks the sheet's controls until the ad
        /// reports back. The grant runs only if this component, that same sheet and that same save
        /// are all still present, so a reset or sheet change in between drops it.
        /// </summary>
        void RequestReward(Action grant)
        {
            if (rewardPending) return;
            var origin = modal;
            var owner = Save;
            rewardPending = true;
            if (!origin.TryGetComponent(out CanvasGroup controls))
                controls = origin.gameObject.AddComponent<CanvasGroup>();
            controls.interactable = false;
            platform.ShowReward(earned =>
            {
                rewardPending = false;
                if (!this || !origin || origin != modal || owner != Save) return;
                controls.interactable = true;
                if (earned) grant();
                else Toast("Ad unavailable or unfinished. Please try again.");
            });
        }

        public void ShowQuit()
        {
            // The quit prompt opens only during live play.
            if (Run == null || CurrentScreen != "Game") return;
            if (Run.Status != RunStatus.Playing) return;
            var sheet = Sheet("LEAVE THIS LEVEL?", 420);
            Label(sheet, "Your progress in this attempt will be lost.\nYour diamonds and cleared levels are safe.", 35, 110, 610, 112, 24, Neon.Muted);
            FooterButton(sheet, "Stay", 32, 290, "STAY", CloseModal, false);
            FooterButton(sheet, "Leave", 352, 295, "LEAVE", ShowLobby);
        }

        public void ShowFail()
        {
            if (Run == null) return;
            // The fail cue is skipped when a fail sheet is already open.
            if (CurrentModal != "Fail") Sound(SoundCue.Fail);
            var timeout = Run.Status == RunStatus.FailedTime;
            // Not dismissable, so the player has to choose home, retry or revive.
            var sheet = Sheet(timeout ? "TIME UP" : "OUT OF HEARTS", 650, false, "Fail");
            Icon(sheet, 12, 273, 88, 130);
            Label(sheet, "Level " + Run.Level.number + " · " + Run.Remaining + " arrows left", 30, 235, 620, 40, 26, Neon.Ice);
            Label(sheet, Run.ReviveUsed ? "Try again from the beginning." :
                timeout ? "Revive with one more heart and 30 seconds."
                        : "Find a clear path and try again.", 30, 286, 620, 56, 22, Neon.Muted);
            if (Run.CanRevive)
            {
                // The grant checks that the same run is still active and that Revive succeeds. It
                // then clears resultScheduled so a later loss or clear is handled again, and gives
                // a 0.35 s start delay.
                var attempt = Run;
                Button(sheet, "Revive", 52, 382, 576, 96, "WATCH AD  ·  +1 HEART", () => RequestReward(() =>
                {
                    if (Run != attempt || !attempt.Revive()) return;
                    Sound(SoundCue.Heart);
                    CloseModal();
                    resultScheduled = false;
                    readyAt = Time.unscaledTime + .35f;
                    UpdateGameHud();
                }));
            }
            FooterButton(sheet, "Lobby", 30, 295, "HOME", ShowLobby, false);
            // Retry reads the level number when tapped, from whatever Run is current.
            FooterButton(sheet, "Retry", 355, 295, "RETRY", () => StartLevel(Run.Level.number));
        }

        public void ShowResult()
        {
            // RewardClaimed stops the clear reward being granted twice for one run. The reward is
            // written before the victory sheet appears.
            if (Run == null || Run.Status != RunStatus.Cleared || Run.RewardClaimed) return;
            var reward = Economy.Clear(Run, Save);
            Persist();
            Sound(SoundCue.Clear);
            PresentVictory(reward);
        }

        void PresentVictory(ClearReward reward)
        {
            BeginModal("Result");
            victory = Instantiate(victoryLayout, modal, false);
            Center((RectTransform)victory.transform);
            var number = Run.Level.number;
            victory.level.text = "LEVEL " + number;
            victory.chapter.text = Book.Chapter(number);
            // For example: 0 gives "No mistakes", 1 gives "1 mistake" and 3 gives "3 mistakes".
            var mistakes = Run.Mistakes == 0 ? "No mistakes" :
                Run.Mistakes == 1 ? "1 mistake" : Run.Mistakes + " mistakes";
            victory.performance.text = mistakes + "    ·    " + Clock(Run.TimeLeft) + " left";
            victory.ShowReward(reward);
            RefreshIdentity();
            // NEXT goes through StartLevel, which refuses a level that is still locked.
            BindAction(victory.next, () => StartLevel(number + 1));
            BindAction(victory.home, ShowLobby);
        }

        public void ShowChest()
        {
            var sheet = Sheet("DAILY CHEST", 720, true);
            var image = Icon(sheet, 8, 220, 128, 240);
            Label(sheet, "20–300 diamonds or power-ups", 40, 392, 600, 48, 27, Neon.Ice);
            Label(sheet, "First chest free each day. Watch an ad for the next.\nEach ad reward starts a 5-minute wait.", 48, 455, 584, 82, 23, Neon.Muted);
            var open = FooterButton(sheet, "Open chest", 80, 520, "OPEN FREE", () => TryOpenChest(image.rectTransform));
            // The chest button and its label are stored so RefreshChestControls can update them
            // every second while this sheet is open.
            chestAction = open.GetComponent<Button>();
            chestActionText = open.GetComponentInChildren<Text>();
            RefreshChestControls(DateTimeOffset.Now, true);
        }

        void RefreshChestControls(DateTimeOffset now, bool force = false)
        {
            // Skips the work within the same Unix second unless forced.
            var second = now.ToUnixTimeSeconds();
            if (!force && second == lastChestDisplaySecond) return;
            lastChestDisplaySecond = second;
            // If the check-in sheet was built on an earlier date, it is rebuilt so the new day's
            // state shows.
            if (CurrentModal == "DAILY CHECK-IN" && checkinDisplayedDate != Today) ShowCheckin();
            var free = Economy.IsFreeChest(Save, now);
            var wait = Economy.ChestWaitSeconds(Save, now);
            // The wait is formatted as minutes:seconds, so 185 s shows "03:05".
            var text = TimeSpan.FromSeconds(wait).ToString(@"mm\:ss");
            // The lobby badge shows a running wait first, then FREE, then AD.
            if (lobby) lobby.chestBadge.text = wait > 0 ? text : free ? "FREE" : "AD";
            if (CurrentModal != "DAILY CHEST" || !chestAction) return;
            // The button unlocks only when no wait is left and no reveal is running.
            chestAction.interactable = wait == 0 && !chestBusy;
            chestActionText.text = wait > 0 ? "READY IN  " + text : free ? "OPEN FREE" : "WATCH AD TO OPEN";
        }

        void TryOpenChest(RectTransform chest)
        {
            var now = DateTimeOffset.Now;
            // Ignored while a reveal or ad is in progress or the cooldown is still running. The
            // free chest opens at once, and a later one needs a finished ad.
            if (chestBusy || rewardPending || Economy.ChestWaitSeconds(Save, now) > 0) return;
            if (Economy.IsFreeChest(Save, now)) GrantChest(chest, false);
            else RequestReward(() => GrantChest(chest, true));
        }

        void GrantChest(RectTransform chest, bool earnedAd)
        {
            var now = DateTimeOffset.Now;
            // Economy gets a random roll in [0, 1) to choose the prize and returns null when it
            // refuses. In that case nothing is saved or shown.
            var prize = Economy.OpenChest(Save, now, earnedAd, random.NextDouble());
            if (prize == null) return;
            // The prize is saved before the animation, so closing or pausing mid-reveal does not
            // lose it.
            Persist();
            chestBusy = true; RefreshChestControls(now, true);
            Sound(SoundCue.ChestOpen);
            StartCoroutine(RevealChest(chest, prize));
        }

        /// <summary>
        /// Wobbles the chest for 0.9 s: scale 1 ± 0.08 and rotation ±4°. If the chest object is
        /// destroyed first, it stops without showing the prize.
        /// </summary>
        IEnumerator RevealChest(RectTransform chest, string prize)
        {
            float t = 0;
            while (t < .9f)
            {
                if (!chest) yield break;
                chest.localScale = Vector3.one * (1 + .08f * Mathf.Sin(t * 45));
                chest.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(t * 55) * 4);
                yield return null; t += Time.unscaledDeltaTime;
            }
            chestBusy = false; Sound(SoundCue.Reward); Buzz();
            var sheet = Sheet("VAULT UNLOCKED", 600, true);
            // The prize text decides the icon: text containing "HAMMER" gets the hammer icon, and
            // anything else gets the diamond icon.
            Icon(sheet, prize.Contains("HAMMER") ? 11 : 1, 243, 100, 194);
            Label(sheet, prize, 25, 324, 630, 68, 29, Neon.Gold);
            // COLLECT reopens the chest sheet, which then shows the new cooldown.
            FooterButton(sheet, "Collect", 100, 480, "COLLECT", ShowChest);
        }

        public void ShowDiamonds()
        {
            var sheet = Sheet("DIAMONDS", 690, true);
            Icon(sheet, 1, 250, 100, 180);
            Label(sheet, Save.gems.ToString(), 25, 296, 630, 75, 54, Color.white);
            Label(sheet, "Earn diamonds by clearing levels,\nchecking in and opening your daily chest.\nSpend them on power-ups in the shop.", 45, 389, 590, 135, 23, Neon.Muted);
            // Going to the shop replaces this sheet.
            FooterButton(sheet, "Open shop", 140, 400, "VISIT SHOP", ShowShop);
        }

        public void ShowProfile()
        {
            var sheet = Sheet("PLAYER PROFILE", 760);
            // The portrait image and name label are stored so RefreshIdentity can update them if
            // the platform profile changes while this sheet is open.
            profilePortrait = Icon(sheet, 0, 250, 94, 180);
            profilePortrait.name = "Avatar portrait";
            profilePortrait.sprite = PlayerPortrait();
            profileName = FittedLabel(Label(sheet, DisplayName, 30, 295, 620, 48, 33, Color.white));
            Label(sheet, "LEVELS CLEARED     " + Save.Cleared + "\nSTARS COLLECTED     " + Save.TotalStars + "\nDIAMONDS EARNED     " + Save.earned + "\nCHECK-INS     " + Save.checkinTotal, 75, 370, 530, 200, 25, Neon.Ice, TextAnchor.MiddleLeft);
            FooterButton(sheet, "Done", 125, 430, "DONE", CloseAndRefresh);
        }

        public void ShowSettings()
        {
            var sheet = Sheet("SETTINGS", 720);
            var names = new[] { "Sound effects", "Music", "Haptics" };
            // A copy of the flags when the sheet was built. Each toggle flips the live save value,
            // applies audio, saves and rebuilds the sheet so labels and styles match.
            var values = new[] { Save.sfx, Save.music, Save.haptics };
            for (var i = 0; i < 3; i++)
            {
                var index = i;
                Label(sheet, names[i], 38, 120 + i * 108, 400, 88, 27, Color.white, TextAnchor.MiddleLeft);
                // Rows sit 108 apart at y = 120, 228 and 336. A toggle that is ON uses the primary
                // style.
                Button(sheet, "Toggle " + names[i], 476, 120 + i * 108, 160, 88,
                       values[i] ? "ON" : "OFF", () => { if (index == 0) Save.sfx = !Save.sfx; if (index == 1) Save.music = !Save.music; if (index == 2) Save.haptics = !Save.haptics; ApplyAudioPreferences(); Persist(); ShowSettings(); }, values[i]);
            }
            Label(sheet, "All progress is saved on this device.\nDiamond Arrow Slide · 1.0", 35, 470, 610, 75, 21, Neon.Muted);
            FooterButton(sheet, "Reset progress", 100, 480, "RESET LOCAL PROGRESS", ShowReset, false);
        }

        void ShowReset()
        {
            var sheet = Sheet("RESET PROGRESS?", 430);
            Label(sheet, "This erases this game's levels, diamonds,\nitems, check-in and profile on this device.", 35, 115, 610, 110, 24, Neon.Muted);
            FooterButton(sheet, "Cancel reset", 30, 295, "CANCEL", ShowSettings, false);
            // The stored file is wiped, and a new guest save replaces the old one. The new save is
            // written back and the app returns to the start screen. Pending ad grants tied to the
            // old save are dropped by RequestReward.
            FooterButton(sheet, "Confirm reset", 355, 295, "RESET", () => { store.Reset(); Save = new PlayerSave(); Save.InitializeGuest(random); ApplyAudioPreferences(); Persist(); ShowStart(); });
        }

        // CONTENT
        void CreateAudio()
        {
            // The audio component starts from the loaded save's music and sfx flags.
            gameAudio = gameObject.AddComponent<GameAudio>();
            gameAudio.Initialize(theme, Save.music, Save.sfx);
        }

        void ApplyAudioPreferences()
        {
            if (gameAudio) gameAudio.ApplyPreferences(Save.music, Save.sfx);
        }

        void Sound(SoundCue cue)
        {
            // Every sound effect goes through here, so the sfx setting silences them all.
            if (Save != null && Save.sfx && gameAudio) gameAudio.Play(cue);
        }

        void CountdownAudio()
        {
            // Rounds up, so 4.3 s counts as 5. A cue plays the first frame each of 5, 4, 3, 2 and
            // 1 appears.
            var second = Mathf.CeilToInt(Run.TimeLeft);
            if (Run.Status == RunStatus.Playing && second >= 1 && second <= 5 && second != lastCountdownSecond)
            { lastCountdownSecond = second; Sound(SoundCue.Countdown); }
        }

        /// <summary>
        /// Vibrates only when haptics are enabled.
        /// </summary>
        void Buzz() { if (Save.haptics) Handheld.Vibrate(); }
        public void ShowCheckin()
        {
            checkinDisplayedDate = Today;
            var today = Save.checkinDate == checkinDisplayedDate;
            // After today's claim, the card shown is one step back around 1..7 from checkinDay: 3
            // gives 2 and 1 gives 7. Before claiming, it is checkinDay itself.
            var shown = today ? (Save.checkinDay + 5) % 7 + 1 : Save.checkinDay;
            var sheet = Sheet("DAILY CHECK-IN", 944);
            for (var i = 1; i <= 7; i++)
            {
                // Cards before the shown day count as claimed, and so does the shown day once
                // claimed today. Only an unclaimed shown day is active.
                var fullWidth = i == 7; var claimed = i < shown || (i == shown && today); var active = i == shown && !today;
                var sheetWidth = sheet.rect.width;
                // On the 680-wide sheet, columns are (680 − 104)/2 = 288 wide at x = 40 and 352,
                // with rows 162 apart from y = 142. Day 7 sits alone on the fourth row at y = 628,
                // 600 wide.
                var columnWidth = (sheetWidth - 80 - 24) / 2;
                var gridLeft = (i - 1) % 2 * (columnWidth + 24);
                var x = 40 + gridLeft; var y = 142 + (i - 1) / 2 * 162;
                var card = Panel(sheet, "Day " + i, x, y, fullWidth ? sheetWidth - 80 : columnWidth, 138, false);
                card.GetComponent<NeonPanel>().top = active ? Neon.Hex("#503649") : fullWidth ? Neon.Hex("#3C2149") : Neon.Hex("#2D1B3B");
                if (active) Rule(card, 6, 36, 4, Neon.Gold, 66);
                var textX = fullWidth ? 182 : 98;
                // Text width is 288 − 98 − 16 = 174 on half cards and 600 − 182 − 16 = 402 on the
                // full-width day 7.
                var textWidth = (fullWidth ? sheetWidth - 80 : columnWidth) - textX - 16;
                var label = "DAY " + i;
                if (active) label = "TODAY  ·  " + label;
                if (claimed) label += "  ·  CLAIMED";
                Label(card, label, textX, 29, textWidth, 28, 18, active ? Neon.Gold : Neon.Muted, TextAnchor.MiddleLeft);
                Label(card, Economy.CheckinLabels[i - 1], textX, 68, textWidth, 40, fullWidth ? 27 : 23, claimed ? Neon.Muted : Color.white, TextAnchor.MiddleLeft);
                if (fullWidth) { Icon(card, 1, 24, 38, 62); Icon(card, 11, 96, 38, 62); } else Icon(card, i == 4 ? 10 : 1, 20, 38, 62);
            }
            // The claim is disabled once today's claim is made. If Economy.CheckIn refuses,
            // nothing is saved or rebuilt.
            FooterButton(sheet, "Claim", 70, 540, today ? "CLAIMED TODAY" : "CLAIM DAY " + shown, () =>
            { if (!Economy.CheckIn(Save, Today)) return; Persist(); Sound(SoundCue.Reward); ShowCheckin(); }, !today).GetComponent<Button>().interactable = !today;
        }

        public void ShowShop()
        {
            var sheet = Sheet("SHOP", 920);
            Icon(sheet, 1, 381, 35, 36);
            Label(sheet, Save.gems.ToString(), 424, 29, 133, 46, 27, Neon.Ice, TextAnchor.MiddleLeft);
            var sheetWidth = sheet.rect.width;
            var cardWidth = sheetWidth - 80;
            // On a 600-wide card the buy button sits at x = 432 and is 144 wide, ending 24 in from
            // the right edge. The text column is 272 wide.
            var buyWidth = cardWidth - 24 - 144;
            var copyWidth = buyWidth - 24 - 136;
            // The bundle (product 3) is listed first. This local icon-id array hides the icons
            // sprite field, which Icon still reads. owned covers products 0–2 only, since the
            // bundle shows no count.
            var order = new[] { 3, 0, 1, 2 }; var icons = new[] { 10, 12, 11, 5 }; var owned = new[] { Save.spotlight, Save.heart, Save.hammer };
            // Cards are 164 tall and 188 apart, starting at y = 144.
            for (var row = 0; row < order.Length; row++)
            {
                var i = order[row];
                var bundle = i == 3;
                var card = Panel(sheet, Economy.Products[i], 40, 144 + row * 188, cardWidth, 164, false);
                card.GetComponent<NeonPanel>().top = Neon.Hex(bundle ? "#493054" : "#30203F");
                Icon(card, icons[i], 30, bundle ? 42 : 27, 80);
                if (!bundle) Label(card, "Owned " + owned[i], 10, 113, 120, 29, 18, Neon.Ice);
                Label(card, Economy.Products[i], 136, 39, copyWidth, 48, 30, Color.white, TextAnchor.MiddleLeft);
                Label(card, new[] { "Find a clear arrow", "Restore one heart", "Break any arrow", "One of each power-up" }[i], 136, 92, copyWidth, 35, 21, Neon.Muted, TextAnchor.MiddleLeft);
                BuyButton(card, i, buyWidth, 38, 144);
            }
        }
        void BuyButton(RectTransform parent, int product, float x, float y, float width)
        {
            // enough only picks the button style. Economy.Buy checks the balance again when
            // tapped.
            var enough = Save.gems >= Economy.Prices[product];
            var buy = Button(parent, "Buy " + Economy.Products[product], x, y, width, 88, "", () =>
            {
                if (!Economy.Buy(Save, product)) { Toast("Not enough diamonds"); return; }
                // After a purchase the shop is rebuilt to show the new balance and counts. The
                // toast comes after the rebuild so it draws on top.
                Persist(); Sound(SoundCue.Reward); ShowShop(); Toast("Added to your inventory");
            }, enough, false);
            var panel = buy.GetComponent<NeonPanel>();
            panel.top = Neon.Hex(enough ? (product == 3 ? "#A82D80" : "#63417D") : "#31253C");
            panel.bottom = Neon.Hex(enough ? "#44254F" : "#251C30");
            Icon(buy, 1, 22, 26, 36);
            Label(buy, Economy.Prices[product].ToString(), 65, 17, width - 77, 54, 27, enough ? Color.white : Neon.Muted, TextAnchor.MiddleLeft);
        }

        public void ShowHelp()
        {
            var sheet = Sheet("HOW TO PLAY", 1020);
            // The practice board uses its own GameSession, not Run. Update never ticks it, so it
            // has no timer.
            var practiceWindow = Panel(sheet, "Practice", 32, 130, 616, 318, false);
            practiceWindow.GetComponent<NeonPanel>().top = Neon.Hex("#352044");
            var practiceBoard = Panel(practiceWindow, "Board frame", 16, 16, 286, 286);
            practiceBoard.gameObject.AddComponent<RectMask2D>();
            var visual = Node(practiceBoard, "Practice arrows", 0, 0, 286, 286).gameObject.AddComponent<ArrowBoard>();
            var data = new LevelData { size = 5, seconds = 60, arrows = new[] {
                new ArrowData { cells = new[] { new Cell(0,3), new Cell(0,2), new Cell(1,2) } },
                new ArrowData { cells = new[] { new Cell(2,3), new Cell(3,3), new Cell(3,2) } },
                new ArrowData { cells = new[] { new Cell(2,1), new Cell(3,1), new Cell(4,1) } }
            } };
            var practice = new GameSession(data);
            visual.Configure(data, practice);
            Label(practiceWindow, "Try the board", 318, 27, 280, 54, 30, Color.white, TextAnchor.MiddleLeft);
            var hint = Label(practiceWindow, "Tap an arrow with a clear path to the edge.", 321, 92, 270, 107, 23, Neon.Ice, TextAnchor.UpperLeft);
            visual.clicked = index =>
            {
                // A blocked arrow only flashes here and is never passed to Tap, so the practice
                // session stays unpenalised.
                var blocker = practice.Blocker(index);
                if (blocker >= 0) { visual.Flash(index, blocker); hint.text = "Blocked. Clear the arrow in front first."; return; }
                if (practice.Tap(index) != TapResult.Removed) return;
                visual.AnimateExit(index, false); hint.text = practice.Remaining == 0 ? "Board cleared!" : "Clear the next arrow.";
            };
            // Reset rebuilds the whole help sheet, which creates a new practice session.
            Button(practiceWindow, "Reset demo", 323, 205, 262, 88, "RESET BOARD", () => ShowHelp(), false);
            Icon(sheet, 12, 42, 474, 70);
            Label(sheet, "Hearts & time", 134, 462, 489, 49, 29, Color.white, TextAnchor.MiddleLeft);
            Label(sheet, "Blocked taps cost one heart. Clear the board before time runs out.", 134, 514, 484, 75, 22, Neon.Muted, TextAnchor.UpperLeft);
            Label(sheet, "Watch an ad to revive once per attempt with +1 heart. A timeout also gives 30 seconds.", 55, 603, 573, 83, 22, Neon.Ice, TextAnchor.UpperLeft);
            Rule(sheet, 40, 699, 600, Neon.Purple);
            var icons = new[] { 10, 11, 12 };
            var rows = new[] { "Reveal a clear arrow", "Break one arrow", "Add a heart (max 5)" };
            for (var i = 0; i < 3; i++)
            {
                // The three power-up columns start at x = 34, 239 and 444, with each icon indented
                // 69 units.
                var x = 34 + i * 205; Icon(sheet, icons[i], x + 69, 716, 64);
                Label(sheet, rows[i], x + 4, 790, 190, 67, 20, Color.white, TextAnchor.UpperCenter);
            }
            Label(sheet, "A flawless clear earns 3 stars. Spare time earns diamonds.", 36, 849, 608, 35, 18, Neon.Muted);
            FooterButton(sheet, "Got it", 95, 490, "GOT IT", CloseAndRefresh);
        }
    }
}
