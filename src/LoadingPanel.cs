/*
 * Draws a screen-space overlay while a level loads. It lists each room player with a load state, a
 * smoothed voice meter with a per-player volume slider, and two-click kick, ban and lobby-return
 * buttons. Init creates one hidden persistent host, and each Update asks IsLevelLoading whether
 * the loading window is open. While it is open, the game is snapshotted into static actor sets,
 * each player's LoadState is derived from those sets, and up to twenty pooled rows are drawn. Game
 * fields are read through small non-inlined wrappers whose callers catch failures and fall back to
 * defaults. Static timers and caches persist across frames until ResetWindow clears them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

namespace LoadingWidget
{
    /// <summary>
    /// Whole-lobby loading overlay: ready statuses, mic meters, per-player volume, and the
    /// native kick/ban. Everything below [NoInlining] touches game types directly.
    /// </summary>
    internal sealed class LoadingPanel : MonoBehaviour
    {
        /// <summary>
        /// Singleton guard: Init only builds the host while this is null.
        /// </summary>
        private static LoadingPanel instance;
        /// <summary>
        /// Length of the window in which a second click on the lobby button confirms the first.
        /// </summary>
        private const float LobbyArmSeconds = 3f;

        /// <summary>
        /// Confirmation window for kick and ban; one arm is shared across all rows, so arming one
        /// action replaces any other.
        /// </summary>
        private const float ActionArmSeconds = 3f;
        /// <summary>
        /// Raw voice amplitude is multiplied by this and clamped to 0..1, so an amplitude of 0.1
        /// gives 0.5 and anything at or above 0.2 fills the meter.
        /// </summary>
        internal const float LoudnessScale = 5f;
        /// <summary>
        /// Lerp rate per second for the meter: at 60 fps the step is 0.2, so the meter covers a
        /// fifth of the remaining gap each frame; frames longer than about 83 ms give a step above
        /// 1, which Mathf.Lerp clamps, so the meter snaps to target.
        /// </summary>
        private const float SmoothSpeed = 12f;
        /// <summary>
        /// How long a clicked button keeps its click colour, in unscaled seconds.
        /// </summary>
        private const float ClickFlashSeconds = 0.12f;

        /// <summary>
        /// Row pool size; players past the twentieth still count in the header total but get no
        /// row.
        /// </summary>
        private const int MaxRows = 20;
        private const float PanelW = 820f;
        private const float RowH = 42f;
        private const float HeaderH = 52f;
        private const float Pad = 16f;
        private const float HeadSize = 24f;

        private const float FontHeader = 30f;
        private const float FontRow = 24f;
        private const float FontSmall = 18f;

        /// <summary>
        /// 16 + 24 + 8 = 48, so names start just right of the head column.
        /// </summary>
        private const float ColName = Pad + HeadSize + 8f;
        private const float ColState = 246f;
        private const float ColSlider = 352f;
        /// <summary>
        /// 352 + 210 + 10 = 572, placing the percent label 10 px after the slider track ends.
        /// </summary>
        private const float ColPercent = ColSlider + RowWidget.TrackW + 10f;
        private const float ColKick = 628f;
        private const float ColBan = 712f;

        private const float WName = 190f;
        private const float WState = 96f;
        private const float WPercent = 46f;
        private const float WKick = 76f;
        private const float WBan = 66f;
        /// <summary>
        /// Rows are created once in BuildUi and only shown, hidden and rewritten afterwards.
        /// </summary>
        private readonly RowWidget[] rows = new RowWidget[MaxRows];
        /// <summary>
        /// Per-frame states from the first pass of SyncAndDraw, indexed like PlayerList and reused
        /// by DrawRow.
        /// </summary>
        private readonly LoadState[] frameStates = new LoadState[MaxRows];
        /// <summary>
        /// Every text made by MakeText is kept here so EnsureFont can swap the font in later.
        /// </summary>
        private readonly List<TMP_Text> allTexts = new List<TMP_Text>();

        /// <summary>
        /// Centre of the head slot and the anchor for the small role badges; the large role icons
        /// use (31, -21), half of RowH.
        /// </summary>
        private static readonly Vector2 HeadCenter = new Vector2(31f, -24f);
        /// <summary>
        /// Moves a badge to the lower right of the head, giving (41, -33).
        /// </summary>
        private static readonly Vector2 BadgeOffset = new Vector2(10f, -9f);
        /// <summary>
        /// Smoothed 0..1 loudness per actor number; static, cleared when the panel hides or the
        /// window resets.
        /// </summary>
        private static readonly Dictionary<int, float> Loudness = new Dictionary<int, float>();
        /// <summary>
        /// Actor whose slider owns the current mouse drag, or -1; only one slider can be dragged at
        /// a time.
        /// </summary>
        private static int sliderDragActor = -1;

        /// <summary>
        /// Actor with a pending kick or ban, or -1; armedIsBan says which of the two.
        /// </summary>
        private static int armedActor = -1;

        /// <summary>
        /// Unscaled time at which the lobby button's arm expires; 0 means disarmed.
        /// </summary>
        private static float lobbyArmedUntil;

        /// <summary>
        /// Last values written into the header; -1 forces the first frame to build the text.
        /// </summary>
        private static int lastHeaderLoaded = -1;
        private static int lastHeaderTotal = -1;
        /// <summary>
        /// Switching between LOBBY and FORCE modes disarms the button, so a click armed in one mode
        /// can't confirm the other.
        /// </summary>
        private static bool lastForceMode;
        private static bool armedIsBan;
        private static float actionArmedUntil;
        private static bool lastHeaderStuck;

        /// <summary>
        /// Rebuilt every shown frame from GameDirector.PlayerList, keyed by the owning actor number
        /// of each avatar's PhotonView.
        /// </summary>
        private static readonly Dictionary<int, PlayerAvatar> ActorAvatars = new Dictionary<int, PlayerAvatar>();

        /// <summary>
        /// These four sets are cleared and refilled by BuildLoadSnapshot each frame; a source that
        /// can't be read leaves its set empty.
        /// </summary>
        private static readonly HashSet<int> SceneLoadedActors = new HashSet<int>();
        private static readonly HashSet<int> SpawnedReadyActors = new HashSet<int>();
        private static readonly HashSet<int> EnemyReadyActors = new HashSet<int>();
        private static readonly HashSet<int> ReloadReadyActors = new HashSet<int>();

        private GameObject root;
        private Canvas canvas;
        private RectTransform panelRect;
        private TMP_Text headerText;
        private TextButton lobbyButton;
        private Image hoverFill;
        private RectTransform cursorRect;
        /// <summary>
        /// Set by the first exception from UpdateCore; only that first failure is logged.
        /// </summary>
        private static bool updateFaulted;

        /// <summary>
        /// Unscaled time the current loading window was first drawn, or -1; it drives the
        /// panel-side stuck timer.
        /// </summary>
        private static float windowOpenSince = -1f;

        /// <summary>
        /// Text-only button: manual hit test, shared hover highlight and a short colour flash on
        /// click.
        /// </summary>
        private sealed class TextButton
        {
            internal readonly GameObject Go;
            internal readonly RectTransform Rect;

            private readonly TMP_Text tmp;
            private float clickFlashUntil;
            /// <summary>
            /// Switches idle and hover colours to the danger palette; a click flash uses the same
            /// colour either way.
            /// </summary>
            internal bool Danger;

            /// <summary>
            /// Label is assigned every frame, so the text component is only written when the string
            /// actually differs.
            /// </summary>
            internal string Label

            {
                get => label;
                set
                {
                    if (label != value)
                    {
                        label = value;
                        tmp.text = value;
                    }
                }
            }

            private string label = "";

            internal TextButton(GameObject go, TMP_Text tmp)
            {
                Go = go;
                Rect = (RectTransform)go.transform;
                this.tmp = tmp;
            }

            internal void SetVisible(bool visible) => LoadingPanel.SetActiveIfChanged(Go, visible);

            /// <summary>
            /// Returns true only on the frame the mouse button goes down over the visible button;
            /// colour priority is flash, then hover, then idle.
            /// </summary>
            internal bool Tick(ref bool anyHover, Image hoverFill)
            {
                bool click = TickHit(Go, Rect, ref clickFlashUntil, ref anyHover, hoverFill, out bool hovered, out bool flashing);
                if (flashing) 
                {
                    tmp.color = LoadingWidgetStyle.NativeBtnClick;
                }
                else if (hovered)
                {
                    tmp.color = Danger ? LoadingWidgetStyle.DangerTextHover : LoadingWidgetStyle.NativeBtnHover;
                }
                else
                {
                    tmp.color = Danger ? LoadingWidgetStyle.DangerText : LoadingWidgetStyle.NativeBtnIdle;
                }

                return click;
            }
        }

        /// <summary>
        /// One pooled row; the Last* fields hold what was last written, so unchanged values skip UI
        /// writes.
        /// </summary>
        private sealed class RowWidget
        {
            /// <summary>
            /// The track spans a volume factor of 0 to 2, so 105 px marks 100%.
            /// </summary>
            internal const float TrackW = 210f;
            internal const float TrackH = 14f;
            internal const float MeterH = 6f;

            internal GameObject Go;
            internal RectTransform Rect;
            internal RectTransform Head;
            /// <summary>
            /// Indexed by role tier 0..3; RoleBadges[0] is never built, so tier 0 gets no badge.
            /// </summary>
            internal readonly GameObject[] RoleIcons = new GameObject[4];
            internal readonly GameObject[] RoleBadges = new GameObject[4];
            internal TMP_Text State;
            internal TMP_Text Name;
            internal GameObject VolumeGroup;
            internal Image SliderTrack;
            internal Image SliderFill;
            internal Image Meter;
            internal RectTransform SliderHit;
            internal RectTransform Thumb;
            internal TMP_Text Percent;
            internal TextButton Kick;
            internal TextButton Ban;

            /// <summary>
            /// -1 forces the first SetTier call through.
            /// </summary>
            private int lastTier = -1;
            private bool lastHeadShown;
            /// <summary>
            /// NaN never equals anything, so the first position comparison always writes.
            /// </summary>
            internal float LastY = float.NaN;
            /// <summary>
            /// -1 forces the first fill write; LastMeterW starts at 0, which matches the meter's
            /// built width.
            /// </summary>
            internal float LastFill = -1f;
            internal float LastMeterW;
            internal int LastPercent = -1;
            internal int LastNameActor = -1;
            internal string LastRawName;
            internal bool LastIsLocal;

            internal void SetVisible(bool visible) => LoadingPanel.SetActiveIfChanged(Go, visible);

            internal void SetVolumeVisible(bool visible) => LoadingPanel.SetActiveIfChanged(VolumeGroup, visible);

            /// <summary>
            /// With the head hidden, the large icon for the tier fills the head slot; with the head
            /// shown, a small badge sits over it instead, except for tier 0. For example, tier 2
            /// with the head shown leaves only RoleBadges[2] active.
            /// </summary>
            internal void SetTier(int tier, bool headShown)
            {
                if (tier == lastTier && headShown == lastHeadShown)
                {
                    return;
                }

                lastTier = tier;
                lastHeadShown = headShown;
                for (int i = 0; i < RoleIcons.Length; i++)
                {
                    GameObject icon = RoleIcons[i];
                    if (icon != null)
                    {
                        LoadingPanel.SetActiveIfChanged(icon, !headShown && i == tier);
                    }

                    GameObject badge = RoleBadges[i];
                    if (badge != null)
                    {
                        LoadingPanel.SetActiveIfChanged(badge, headShown && i == tier && i > 0);
                    }
                }
            }
        }

        /// <summary>
        /// Per-player progress as shown in the STATE column; StateOf chooses one value per actor
        /// each frame.
        /// </summary>
        private enum LoadState
        {
            Loading,
            Generating,
            Loaded,
            Ready
        }

        /// <summary>
        /// Actor number of the Photon master client, or -1; StateOf uses it to show the builder
        /// while no one has spawned.
        /// </summary>
        private static int masterActor = -1;

        /// <summary>
        /// While no ReloadScene is found, FindObjectOfType runs at most once every 0.25 s.
        /// </summary>
        private const float ReloadSearchSeconds = 0.25f;
        private static ReloadScene reloadSceneCache;
        private static float nextReloadSearchTime;
        /// <summary>
        /// After 35 s with the window open, the load counts as stuck even if the game's loading UI
        /// doesn't flag it.
        /// </summary>
        private const float PanelStuckSeconds = 35f;
        /// <summary>
        /// Latched when the loading screen is seen active; it keeps the panel up through the gap
        /// when LoadingUI is missing.
        /// </summary>
        private static bool windowOpen;
        private static float nextDiagTime;
        private static bool levelGeneratorPresent;
        private static bool levelGenerated;
        private static bool levelHasEnemies;
        private static bool gameStuck;
        private static bool loadStuck;
        private static bool reloadScenePresent;
        private static bool outroInFlight;
        /// <summary>
        /// True while the window is open and no LoadingUI exists; only then is ReloadScene probed.
        /// </summary>
        private static bool inReloadGap;

        /// <summary>
        /// Enum values looked up by name at runtime; outroTierAlive is false when the lookup
        /// failed, which turns the outro check off.
        /// </summary>
        private static int outroEndValue;
        private static int outroEndWaitValue;
        private static bool outroEnumResolved;
        private static bool outroTierAlive;

        /// <summary>
        /// Safe to call repeatedly. HideAndDontSave keeps the host out of the hierarchy, and
        /// DontDestroyOnLoad keeps it across scene loads.
        /// </summary>
        internal static void Init()
        {
            if (instance != null)
            {
                return;
            }

            GameObject host = new GameObject("LoadingWidgetPanel");
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            instance = host.AddComponent<LoadingPanel>();
        }

        /// <summary>
        /// Runs during AddComponent, so the UI exists before the first Update.
        /// </summary>
        private void Awake()
        {
            BuildUi();
        }
        
        /// <summary>
        /// LobbyRescue.Tick runs before and outside the guard. A failed frame hides the panel and
        /// cursor so a half-drawn overlay doesn't stay on screen.
        /// </summary>
        private void Update()
        {
            LobbyRescue.Tick();
            try
            {
                UpdateCore();
            }
            catch (Exception ex)
            {
                if (root != null && root.activeSelf)
                {
                    root.SetActive(false);
                }

                if (cursorRect != null && cursorRect.gameObject.activeSelf)
                {
                    cursorRect.gameObject.SetActive(false);
                }

                if (!updateFaulted)
                {
                    updateFaulted = true;
                    Plugin.Logger.LogWarning("LoadingPanel update failed (bridge or game drift?) - panel hidden: " + ex);
                }
            }
        }

        /// <summary>
        /// Order matters: visibility and resets come first, then game-side cursor and input, font,
        /// avatar map and load snapshot. Only after that do loudness, rows and cursor follow,
        /// because StateOf and DrawRow read the avatar map and sets filled just before them.
        /// </summary>
        private void UpdateCore()
        {
            // Computed before the root check so IsLevelLoading's window bookkeeping runs every
            // frame regardless of config.
            bool show = Plugin.ShowPanel.Value && IsLevelLoading();

            if (root == null)
            {
                return;
            }

            SetActiveIfChanged(root, show);
            if (cursorRect != null)
            {
                SetActiveIfChanged(cursorRect.gameObject, show);
            }

            // Hidden frames drop the drag, both arms and the open timer, so the next window starts
            // fresh.
            if (!show)
            {
                sliderDragActor = -1;
                lobbyArmedUntil = 0f;
                DisarmAction();
                windowOpenSince = -1f;
                // Stale meters would briefly show on the next level's first frames.
                Loudness.Clear();
                return;
            }

            // Cursor unlock and input disable are re-applied on each shown frame; their failures
            // are swallowed so they never stop drawing.
            try
            {
                CursorUnlockRaw();
            }
            catch
            {
            }

            try
            {
                DisablePlayerInputRaw();
            }
            catch
            {
            }


            EnsureFont();

            // Cleared before the rebuild. If BuildActorAvatarMap throws, rows fall back to
            // nicknames and the avatar-less kick path.
            ActorAvatars.Clear();

            try
            {
                BuildActorAvatarMap();
            }
            catch
            {
            }

            BuildLoadSnapshot();

            // PlayerList order decides row order and which twenty players get rows.
            var players = PhotonNetwork.PlayerList;
            SmoothLoudness(players);
            SyncAndDraw(players);
            UpdateCursor();
        }

        /// <summary>
        /// Exponential approach toward the scaled target: from 0 toward 1 with step 0.2 it reads
        /// 0.2, 0.36, 0.488 on successive frames.
        /// </summary>
        private void SmoothLoudness(Player[] players)
        {
            float step = Time.unscaledDeltaTime * SmoothSpeed;

            foreach (var p in players)
            {
                float target = Mathf.Clamp01(NativeVoice.AmplitudeFor(p.ActorNumber) * LoudnessScale);
                Loudness.TryGetValue(p.ActorNumber, out float cur);
                Loudness[p.ActorNumber] = Mathf.Lerp(cur, target, step);
            }
        }

        /// <summary>
        /// The first loop covers all players, including any beyond MaxRows, so the header count is
        /// complete; only Loaded and Ready count as loaded.
        /// </summary>
        private void SyncAndDraw(Player[] players)
        {
            bool anyHover = false;
            int loadedCount = 0;

            LogDiagnostics(players);
            for (int k = 0; k < players.Length; k++)
            {
                var ls = StateOf(players[k].ActorNumber);
                if (k < MaxRows)
                {
                    frameStates[k] = ls;
                }

                if (ls == LoadState.Loaded || ls == LoadState.Ready)
                {
                    loadedCount++;
                }
            }

            // Rebuilt only when loaded count, total or stuck flag change, for example "3/4", with
            // a STUCK tag appended while stuck.
            if (loadedCount != lastHeaderLoaded || players.Length != lastHeaderTotal || loadStuck != lastHeaderStuck)
            {
                lastHeaderLoaded = loadedCount;
                lastHeaderTotal = players.Length;
                lastHeaderStuck = loadStuck;
                string countColor = loadStuck ? "#F0736B" : "#FF8500";
                string tail = loadStuck
                    ? $"  <size={(int)FontSmall}><color=#F0736B>STUCK</color></size>"
                    : "";
                SetText(headerText, $"PLAYERS LOADED  <color={countColor}>{loadedCount}/{players.Length}</color>{tail}");
            }

            // Only the master client or a singleplayer session sees the lobby button; for anyone
            // else the arm is cleared.
            if (lobbyButton != null)
            {
                bool master = LobbyRescue.IsMasterOrSingleplayer;
                lobbyButton.SetVisible(master);
                if (!master)
                {
                    lobbyArmedUntil = 0f;
                }
                else
                {
                    // While a lobby return is already in flight the button becomes FORCE and calls
                    // ForceLobbyReload instead of ReturnToLobby.
                    bool forceMode = LobbyRescue.ReturnInFlight;
                    if (forceMode != lastForceMode)
                    {
                        lobbyArmedUntil = 0f;
                        lastForceMode = forceMode;
                    }

                    // An expired arm is zeroed, so the button label and colour fall back on the
                    // same frame.
                    bool lobbyArmed = Time.unscaledTime < lobbyArmedUntil;
                    if (!lobbyArmed)
                    {
                        lobbyArmedUntil = 0f;
                    }

                    // Red when forcing, armed or stuck.
                    lobbyButton.Danger = forceMode || lobbyArmed || loadStuck;
                    lobbyButton.Label = forceMode
                        ? (lobbyArmed ? "FORCE?" : "FORCE")
                        : (lobbyArmed ? "LOBBY?" : "LOBBY");
                    // The first click arms for 3 s and shows the "?" label; a click inside that
                    // window disarms and runs the action.
                    if (lobbyButton.Tick(ref anyHover, hoverFill))
                    {
                        if (!lobbyArmed)
                        {
                            lobbyArmedUntil = Time.unscaledTime + LobbyArmSeconds;
                        }
                        else
                        {
                            lobbyArmedUntil = 0f;
                            if (forceMode)
                            {
                                LobbyRescue.ForceLobbyReload();
                            }
                            else
                            {
                                LobbyRescue.ReturnToLobby();
                            }
                        }
                    }
                }
            }

            int count = Mathf.Min(players.Length, MaxRows);

            // A pending kick or ban is dropped when its player no longer has a visible row or the
            // 3 s window has passed.
            if (armedActor >= 0)
            {
                bool stillThere = false;
                for (int k = 0; k < count; k++)
                {
                    if (players[k].ActorNumber == armedActor)
                    {
                        stillThere = true;
                        break;
                    }
                }

                if (!stillThere || Time.unscaledTime >= actionArmedUntil)
                {
                    DisarmAction();
                }
            }

            // 52 + 16 + n·42 + 16, so four players give 252; the panel's centred pivot makes it
            // grow evenly up and down.
            float panelH = HeaderH + Pad + count * RowH + Pad;
            if (panelRect != null && !Mathf.Approximately(panelRect.sizeDelta.y, panelH))
            {
                panelRect.sizeDelta = new Vector2(PanelW, panelH);
            }

            // The first row's top sits at -68, below the header and padding.
            float headerOffset = -(HeaderH + Pad);

            for (int i = 0; i < MaxRows; i++)
            {
                RowWidget row = rows[i];
                bool active = i < count;
                row.SetVisible(active);
                if (!active)
                {
                    continue;
                }

                if (row.LastY != headerOffset)
                {
                    row.LastY = headerOffset;
                    row.Rect.anchoredPosition = new Vector2(0f, headerOffset);
                }

                DrawRow(row, players[i], frameStates[i], ref anyHover);
                headerOffset -= RowH;
            }

            // Hover is decided per frame by whichever control the cursor sits on.
            if (!anyHover && hoverFill != null)
            {
                // TickHit turns the fill on and moves it; if no control claimed hover this frame,
                // it is hidden here.
                hoverFill.enabled = false;
            }
        }

        /// <summary>
        /// Clears the single kick/ban arm shared by all rows.
        /// </summary>
        private static void DisarmAction()
        {
            armedActor = -1;
            actionArmedUntil = 0f;
        }

        /// <summary>
        /// The head is drawn first because whether it shows decides between a role icon and a
        /// badge. The display name is rebuilt only when the actor, the local flag or the raw name
        /// changes.
        /// </summary>
        private void DrawRow(RowWidget row, Player p, LoadState state, ref bool anyHover)
        {
            int actor = p.ActorNumber;
            ActorAvatars.TryGetValue(actor, out var avatar);

            int tier = Bridge.RoleTier(p);
            bool headShown = DrawHead(row, p, avatar);
            row.SetTier(tier, headShown);

            SetText(row.State, StateLabel(state));
            // Blocking states turn the accent colour while the load is stuck, pointing at who is
            // holding it up.
            row.State.color = StateColor(state, loadStuck && IsBlocking(state));

            string rawName = NameOf(avatar, p);
            if (row.LastNameActor != actor || row.LastIsLocal != p.IsLocal || row.LastRawName != rawName)
            {
                row.LastNameActor = actor;
                row.LastIsLocal = p.IsLocal;
                row.LastRawName = rawName;
                // SanitizeName falls back to Player_<actor> for this row.
                string baseName = Bridge.SanitizeName(rawName, $"Player_{actor}");
                SetText(row.Name, p.IsLocal ? $"{baseName} <color=#9aa4ad>(you)</color>" : baseName);
            }

            DrawVolume(row, p, avatar);
            DrawRowActions(row, p, avatar, ref anyHover);
        }

        /// <summary>
        /// With heads enabled, the head is activated before Bridge.UpdateHead and kept active only
        /// if that reports success. With heads disabled, or without a head object, the role icon
        /// takes the slot.
        /// </summary>
        private static bool DrawHead(RowWidget row, Player p, PlayerAvatar avatar)
        {
            RectTransform head = row.Head;
            if (head == null)
            {
                return false;
            }

            bool headShown = false;
            if (Plugin.ShowPlayerHeads.Value)
            {
                SetActiveIfChanged(head.gameObject, true);
                headShown = Bridge.UpdateHead(head, p, avatar, NativeVoice.AmplitudeFor(p.ActorNumber));
            }

            SetActiveIfChanged(head.gameObject, headShown);
            return headShown;
        }

        /// <summary>
        /// The local player and players without a voice get no slider. If the dragged player loses
        /// voice, the drag is released.
        /// </summary>
        private void DrawVolume(RowWidget row, Player p, PlayerAvatar avatar)
        {
            int actor = p.ActorNumber;
            bool hasVoice = !p.IsLocal && NativeVoice.HasVoice(actor);
            row.SetVolumeVisible(hasVoice);
            if (!hasVoice)
            {
                if (sliderDragActor == actor)
                {
                    sliderDragActor = -1;
                }

                return;
            }

            float factor = NativeVoice.FactorFor(actor);
            RectTransform trackRect = row.SliderTrack.rectTransform;
            // A press over the full-height hit strip starts the drag. After that the drag follows
            // the track rect even when the pointer leaves the strip, until the button is released.
            if (Input.GetMouseButtonDown(0) && Hovered(row.SliderHit))
            {
                sliderDragActor = actor;
            }

            if (sliderDragActor == actor)
            {
                if (!Input.GetMouseButton(0))
                {
                    sliderDragActor = -1;
                }
                else if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                             trackRect, Input.mousePosition, null, out Vector2 local))
                {
                    // Maps the pointer across the track to 0..1 and then to a factor of 0..2. A
                    // point 105 px in gives t = 0.5, a factor of 1.0 and 100%.
                    float t = Mathf.Clamp01((local.x - trackRect.rect.xMin) / trackRect.rect.width);
                    factor = t * 2f;
                    NativeVoice.SetFactor(actor, avatar, factor);
                }
            }

            // A factor of 1.5 gives 0.75, so the fill is 157.5 px wide and the thumb is centred at
            // 157.5 px.
            float fillFrac = Mathf.Clamp01(factor / 2f);
            if (row.LastFill != fillFrac)
            {
                row.LastFill = fillFrac;
                row.SliderFill.rectTransform.sizeDelta = new Vector2(RowWidget.TrackW * fillFrac, RowWidget.TrackH);
                row.Thumb.anchoredPosition = new Vector2(RowWidget.TrackW * fillFrac, 0f);
            }

            // Values under 0.005 snap to 0 so the lerp tail stops resizing the meter; under 0.02
            // the meter is fully transparent.
            Loudness.TryGetValue(actor, out float loud);
            if (loud < 0.005f)
            {
                loud = 0f;
            }

            float meterW = RowWidget.TrackW * Mathf.Clamp01(loud);
            if (row.LastMeterW != meterW)
            {
                row.LastMeterW = meterW;
                row.Meter.rectTransform.sizeDelta = new Vector2(meterW, RowWidget.MeterH);
            }

            row.Meter.color = loud > 0.02f
                ? LoadingWidgetStyle.GetVolumeColor(loud)
                : Color.clear;

            // The percent shown is the factor read this frame, or the one just set by dragging.
            int percent = Mathf.RoundToInt(factor * 100f);
            if (row.LastPercent != percent)
            {
                row.LastPercent = percent;
                SetText(row.Percent, $"{percent}%");
            }
        }

        /// <summary>
        /// Kick and ban show only if Bridge allows it, checked by avatar or by player when there is
        /// no avatar. Both share one arm: clicking BAN after KICK moves the arm to BAN and relabels
        /// KICK.
        /// </summary>
        private void DrawRowActions(RowWidget row, Player p, PlayerAvatar avatar, ref bool anyHover)
        {
            bool canKick = avatar != null ? Bridge.CanKick(avatar) : Bridge.CanKickActor(p);
            row.Kick.SetVisible(canKick);
            row.Ban.SetVisible(canKick);
            if (!canKick)
            {
                // A player who stops being kickable also loses any pending arm.
                if (armedActor == p.ActorNumber)
                {
                    DisarmAction();
                }

                return;
            }

            int actor = p.ActorNumber;
            bool kickArmed = armedActor == actor && !armedIsBan;
            bool banArmed = armedActor == actor && armedIsBan;
            row.Kick.Label = kickArmed ? "KICK?" : "KICK";
            row.Ban.Label = banArmed ? "BAN?" : "BAN";
            if (row.Kick.Tick(ref anyHover, hoverFill))
            {
                if (kickArmed)
                {
                    // The arm is cleared before acting, so the same confirmation can't fire twice.
                    DisarmAction();
                    DoKick(p, avatar, false);
                }
                else
                {
                    ArmAction(actor, false);
                }
            }

            if (row.Ban.Tick(ref anyHover, hoverFill))
            {
                if (banArmed)
                {
                    DisarmAction();
                    DoKick(p, avatar, true);
                }
                else
                {
                    ArmAction(actor, true);
                }
            }
        }

        private static void ArmAction(int actor, bool ban)
        {
            armedActor = actor;
            armedIsBan = ban;
            actionArmedUntil = Time.unscaledTime + ActionArmSeconds;
        }

        /// <summary>
        /// Players with an avatar go through Bridge.Kick; players missing from the avatar map go
        /// through KickGhost.
        /// </summary>
        private static void DoKick(Player p, PlayerAvatar avatar, bool ban)
        {
            if (avatar != null)
            {
                Bridge.Kick(avatar, ban);
            }
            else
            {
                Bridge.KickGhost(p, ban);
            }
        }

        /// <summary>
        /// The cursor is anchored at the canvas's bottom-left, so screen pixels divided by the
        /// scale factor give its position. At 2560×1440 the scale is 1.333, so the mouse at (1280,
        /// 720) maps to (960, 540).
        /// </summary>
        private void UpdateCursor()
        {
            if (cursorRect == null)
            {
                return;
            }

            float scale = canvas != null ? canvas.scaleFactor : 1f;
            cursorRect.anchoredPosition = (Vector2)Input.mousePosition / scale;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void CursorUnlockRaw() => SemiFunc.CursorUnlock(0.1f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DisablePlayerInputRaw()
        {
            if (PlayerController.instance != null)
            {
                PlayerController.instance.InputDisableTimer = 0.1f;
            }
        }

        /// <summary>
        /// Loudness is static, so it is cleared when the component goes away.
        /// </summary>
        private void OnDestroy()
        {
            Loudness.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool RunIsLobbyMenuRaw() => SemiFunc.RunIsLobbyMenu();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool MenuLevelRaw() => SemiFunc.MenuLevel();

        /// <summary>
        /// Checks run in order. With a ReloadScene present, only its ready list decides Loaded or
        /// Loading. An actor with neither an instantiated avatar nor a mapped one is Loading.
        /// During an outro, a mapped avatar whose outro isn't done is Loading. A finished level
        /// animation means Ready. While the level is still generating, spawn and enemy readiness
        /// decide between Generating and Loaded, and anything else is Loaded.
        /// </summary>
        private static LoadState StateOf(int actor)
        {
            if (reloadScenePresent)
            {
                return ReloadReadyActors.Contains(actor) ? LoadState.Loaded : LoadState.Loading;
            }

            ActorAvatars.TryGetValue(actor, out var avatar);
            bool avatarUp = SceneLoadedActors.Contains(actor) || avatar != null;
            if (!avatarUp)
            {
                return LoadState.Loading;
            }

            if (outroInFlight && avatar != null)
            {
                try
                {
                    if (!AvatarOutroDone(avatar))
                        return LoadState.Loading;
                }
                catch
                {
                }
            }

            try
            {
                if (avatar != null && AvatarReady(avatar))
                {
                    return LoadState.Ready;
                }
            }
            catch
            {
            }


            if (levelGeneratorPresent && !levelGenerated)
            {
                // Before anyone has spawned, the master shows BUILDING and everyone else shows
                // LOADED.
                if (SpawnedReadyActors.Count == 0)
                {
                    return actor == masterActor ? LoadState.Generating : LoadState.Loaded;
                }

                if (!SpawnedReadyActors.Contains(actor))
                {

                    return LoadState.Generating;
                }

                if (levelHasEnemies && !EnemyReadyActors.Contains(actor))
                {
                    return LoadState.Generating;
                }
            }

            return LoadState.Loaded;
        }

        /// <summary>
        /// Used only for stuck colouring. During reload or outro, only Loading blocks; while
        /// generating, Loading and Generating block; otherwise any state short of Ready blocks.
        /// </summary>
        private static bool IsBlocking(LoadState s)
        {
            if (reloadScenePresent || outroInFlight)
            {
                return s == LoadState.Loading;
            }

            return levelGeneratorPresent && !levelGenerated
                ? s == LoadState.Loading || s == LoadState.Generating
                : s != LoadState.Ready;
        }

        /// <summary>
        /// A stuck blocker takes the accent colour whatever its state.
        /// </summary>
        private static Color StateColor(LoadState s, bool stuckBlocker)
        {

            if (stuckBlocker)
            {
                return LoadingWidgetStyle.NativeAccent;
            }

            switch (s)
            {
                case LoadState.Ready: return Color.white;
                case LoadState.Loaded: return new Color(0.78f, 0.80f, 0.82f);
                case LoadState.Generating: return LoadingWidgetStyle.StateGenerating;
                default: return LoadingWidgetStyle.NativeAccent;
            }
        }

        private static string StateLabel(LoadState s)
        {
            switch (s)
            {
                case LoadState.Ready: return "READY";
                case LoadState.Loaded: return "LOADED";
                case LoadState.Generating: return "BUILDING";
                default: return "LOADING";
            }
        }

        /// <summary>
        /// Prefers the avatar's name; if there is no avatar or the read throws, the Photon nickname
        /// is used.
        /// </summary>
        private static string NameOf(PlayerAvatar avatar, Player p)
        {
            if (avatar != null)
            {
                try
                {
                    return AvatarName(avatar);
                }
                catch
                {
                }
            }

            return p.NickName;
        }

        /// <summary>
        /// Runs only when the config entry exists and is on, at most every 2 s. Each game probe has
        /// its own try, so a failing one logs its exception type name while the others still
        /// report.
        /// </summary>
        private void LogDiagnostics(Player[] players)
        {
            if (Plugin.StateDiagnostics == null || !Plugin.StateDiagnostics.Value)
            {
                return;
            }

            if (Time.unscaledTime < nextDiagTime)
            {
                return;
            }

            nextDiagTime = Time.unscaledTime + 2.0f;
            try
            {
                string scene = SceneManager.GetActiveScene().name;
                string nm = "err", gd = "err", lg = "err", ui = "err";
                try
                {
                    nm = NetworkManagerDiagRaw();
                }
                catch (Exception ex)
                {
                    nm = ex.GetType().Name;
                }
                try
                {
                    gd = GameDirectorDiagRaw();
                }
                catch (Exception ex)
                {
                    gd = ex.GetType().Name;
                }
                try
                {
                    lg = LevelGeneratorDiagRaw();
                }
                catch (Exception ex)
                {
                    lg = ex.GetType().Name;
                }
                try
                {
                    ui = LoadingUiDiagRaw();
                }
                catch (Exception ex)
                {
                    ui = ex.GetType().Name;
                }


                // Summary line with window, reload, outro and stuck flags plus the master, local
                // and room counts.
                Plugin.Logger.LogInfo(
                    $"[LoadPanel diag] scene={scene} gap={inReloadGap} reloadPresent={reloadScenePresent} " +
                    $"reloadCache={reloadSceneCache != null} outro={outroInFlight} stuck={loadStuck}(game={gameStuck}) " +
                    $"master={masterActor} local={PhotonNetwork.LocalPlayer?.ActorNumber} roomCount={PhotonNetwork.CurrentRoom?.PlayerCount}");
                Plugin.Logger.LogInfo($"[LoadPanel diag]   ui: {ui}");
                Plugin.Logger.LogInfo($"[LoadPanel diag]   nm: {nm}");
                Plugin.Logger.LogInfo($"[LoadPanel diag]   gd: {gd}");
                Plugin.Logger.LogInfo($"[LoadPanel diag]   lg: {lg}");
                Plugin.Logger.LogInfo(
                    $"[LoadPanel diag]   sceneLoaded=[{string.Join(",", SceneLoadedActors)}] spawnedReady=[{string.Join(",", SpawnedReadyActors)}] " +
                    $"enemyReady=[{string.Join(",", EnemyReadyActors)}] reloadReady=[{string.Join(",", ReloadReadyActors)}] " +
                    $"inFlight={LobbyRescue.ReturnInFlight}");
                // Per-player lines with avatar flags, the derived state, and the voice description
                // with its smoothed and shown levels.
                foreach (var q in players)
                {
                    ActorAvatars.TryGetValue(q.ActorNumber, out var av);
                    string outroDone = "n/a", animDone = "n/a";
                    if (av != null)
                    {
                        try
                        {
                            outroDone = AvatarOutroDone(av).ToString();
                        }
                        catch
                        {
                            outroDone = "err";
                        }

                        try
                        {
                            animDone = AvatarReady(av).ToString();
                        }
                        catch
                        {
                            animDone = "err";
                        }
                    }

                    Plugin.Logger.LogInfo(
                        $"[LoadPanel diag]   actor={q.ActorNumber} name={Bridge.SanitizeName(q.NickName, "Unknown")} " +
                        $"avatar={av != null} outroDone={outroDone} animDone={animDone} state={StateOf(q.ActorNumber)}");

                    Loudness.TryGetValue(q.ActorNumber, out float loud);
                    Plugin.Logger.LogInfo(
                        $"[LoadPanel diag]     voice: {NativeVoice.DescribeFor(q.ActorNumber)} " +
                        $"smoothed={loud:0.####} shownPct={Mathf.RoundToInt(NativeVoice.FactorFor(q.ActorNumber) * 100f)}");
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Lists the actor numbers in the instantiated avatar list, using "?" for null entries.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string NetworkManagerDiagRaw()
        {
            var nm = NetworkManager.instance;
            if (nm == null)
            {
                return "instance=NULL (scene-bound: destroyed or Start not run yet)";
            }

            var l = nm.instantiatedPlayerAvatarsList;
            if (l == null)
            {
                return "instance=ok list=NULL";
            }

            return $"instance=ok listCount={l.Count} actors=[{string.Join(",", l.ConvertAll(p => p?.ActorNumber.ToString() ?? "?"))}]";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string GameDirectorDiagRaw()
        {
            var gd = GameDirector.instance;
            if (gd == null)
            {
                return "instance=NULL";
            }

            return $"instance=ok state={gd.currentState} playerListCount={(gd.PlayerList == null ? -1 : gd.PlayerList.Count)}";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LevelGeneratorDiagRaw()
        {
            var lg = LevelGenerator.Instance;
            if (lg == null)
            {
                return "instance=NULL";
            }

            return $"instance=ok phase={lg.State} generated={lg.Generated} allPlayersReady={lg.AllPlayersReady} " +
                   $"moduleAmount={lg.ModuleAmount} modulesSpawned={lg.ModulesSpawned} " +
                   $"hasEnemies={(lg.Level != null ? lg.Level.HasEnemies : false)}";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string LoadingUiDiagRaw()
        {
            var ui = LoadingUI.instance;
            if (ui == null)
            {
                return "instance=NULL (scene-swap gap)";
            }

            return $"instance=ok active={ui.gameObject.activeInHierarchy} stuckActive={ui.stuckActive} " +
                   $"animCompleted={ui.levelAnimationCompleted}";
        }

        /// <summary>
        /// Starts the open timer on the first shown frame, then refills every set from scratch.
        /// Each source is guarded so one failure doesn't block the rest.
        /// </summary>
        private static void BuildLoadSnapshot()
        {
            if (windowOpenSince < 0f)
            {
                windowOpenSince = Time.unscaledTime;
            }


            SceneLoadedActors.Clear();
            SpawnedReadyActors.Clear();
            EnemyReadyActors.Clear();
            ReloadReadyActors.Clear();

            // -1 when there is no master client.
            masterActor = PhotonNetwork.MasterClient?.ActorNumber ?? -1;

            try
            {
                SnapshotSceneLoaded();
            }
            catch
            {
            }

            try
            {
                // On failure all three generator flags are cleared, so StateOf skips its
                // generation rules.
                levelGeneratorPresent = SnapshotLevelProgress();
            }
            catch
            {

                levelGeneratorPresent = false;
                levelHasEnemies = false;
                levelGenerated = false;
            }

            try
            {
                gameStuck = LoadingStuckRaw();
            }
            catch
            {
                gameStuck = false;
            }

            // Opened at t = 100, the panel calls the load stuck from t = 135 on its own.
            bool panelTimerStuck = Time.unscaledTime - windowOpenSince >= PanelStuckSeconds;
            loadStuck = gameStuck || panelTimerStuck;


            outroInFlight = OutroNow();

            // Reset every frame; ReloadScene is only probed during the reload gap.
            reloadScenePresent = false;
            if (inReloadGap)
            {
                try
                {
                    reloadScenePresent = SnapshotReloadReady();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Looked up by name, so a missing member throws here and is caught by EnsureOutroEnum.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ResolveOutroEnumRaw()
        {
            outroEndValue = Convert.ToInt32(Enum.Parse(typeof(GameDirector.gameState), "End"));
            outroEndWaitValue = Convert.ToInt32(Enum.Parse(typeof(GameDirector.gameState), "EndWait"));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool OutroInFlightRaw()
        {
            var gd = GameDirector.instance;
            if (gd == null)
            {
                return false;
            }

            int st = (int)gd.currentState;
            return st == outroEndValue || st == outroEndWaitValue;
        }

        /// <summary>
        /// A single attempt: the resolved flag is set before trying, so a failed lookup is never
        /// retried.
        /// </summary>
        private static void EnsureOutroEnum()
        {
            if (outroEnumResolved)
            {
                return;
            }

            outroEnumResolved = true;
            try
            {
                ResolveOutroEnumRaw();
                outroTierAlive = true;
            }
            catch
            {
                outroTierAlive = false;
            }
        }

        /// <summary>
        /// False whenever the enum lookup failed or GameDirector can't be read.
        /// </summary>
        private static bool OutroNow()
        {
            EnsureOutroEnum();
            if (!outroTierAlive)
            {
                return false;
            }

            try
            {
                return OutroInFlightRaw();
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reuses the cached ReloadScene and searches for a new one at most every 0.25 s. It
        /// returns true once the scene and its list exist, even if the list is empty, which leaves
        /// every player Loading.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SnapshotReloadReady()
        {
            var scene = reloadSceneCache;
            if (scene == null)
            {
                if (Time.unscaledTime < nextReloadSearchTime)
                {
                    return false;
                }

                // Unity's null comparison treats a destroyed cached object as null, so a destroyed
                // scene leads to a fresh search.
                scene = FindObjectOfType<ReloadScene>();
                reloadSceneCache = scene;
                if (scene == null)
                {
                    nextReloadSearchTime = Time.unscaledTime + ReloadSearchSeconds;
                    return false;
                }
            }

            var ready = scene.PlayersReadyList;
            if (ready == null)
            {
                return false;
            }

            foreach (Player p in ready)
            {
                if (p != null)
                {
                    ReloadReadyActors.Add(p.ActorNumber);
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AvatarOutroDone(PlayerAvatar a) => a.outroDone;

        /// <summary>
        /// Records every actor in NetworkManager's instantiated list; StateOf treats them as having
        /// their avatar up.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SnapshotSceneLoaded()
        {
            NetworkManager nm = NetworkManager.instance;
            if (nm == null || nm.instantiatedPlayerAvatarsList == null)
            {
                return;
            }

            foreach (Player p in nm.instantiatedPlayerAvatarsList)
            {
                if (p != null)
                {
                    SceneLoadedActors.Add(p.ActorNumber);
                }
            }
        }

        /// <summary>
        /// Returns whether a LevelGenerator exists, and fills the generated and enemy flags plus
        /// the spawn- and enemy-ready sets from it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool SnapshotLevelProgress()
        {
            LevelGenerator lg = LevelGenerator.Instance;
            if (lg == null)
            {
                levelHasEnemies = false;
                levelGenerated = false;
                return false;
            }

            levelGenerated = lg.Generated;

            levelHasEnemies = lg.Level != null && lg.Level.HasEnemies;
            if (lg.SpawnedReadyPlayerList != null)
            {
                foreach (Player p in lg.SpawnedReadyPlayerList)
                {
                    if (p != null)
                    {
                        SpawnedReadyActors.Add(p.ActorNumber);
                    }
                }
            }

            if (lg.EnemyReadyPlayerList != null)
            {
                foreach (Player p in lg.EnemyReadyPlayerList)
                {
                    if (p != null)
                    {
                        EnemyReadyActors.Add(p.ActorNumber);
                    }
                }
            }

            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AvatarReady(PlayerAvatar a)
        {
            return a.levelAnimationCompleted;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string AvatarName(PlayerAvatar a) => a.playerName;

        /// <summary>
        /// Maps each avatar to its PhotonView owner; a later avatar with the same owner replaces an
        /// earlier one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void BuildActorAvatarMap()
        {
            GameDirector gd = GameDirector.instance;
            if (gd == null || gd.PlayerList == null)
            {
                return;
            }

            foreach (PlayerAvatar avatar in gd.PlayerList)
            {
                if (avatar == null)
                {
                    continue;
                }

                PhotonView view = avatar.photonView;
                if (view != null && view.Owner != null)
                {
                    ActorAvatars[view.Owner.ActorNumber] = avatar;
                }
            }
        }

        /// <summary>
        /// Decides whether the panel shows and keeps the window latch. Leaving the room, an
        /// unreadable LoadingUI or a plain menu close the window. An active loading screen opens
        /// it, unless this is a lobby-menu load with no window already open and no outro running. A
        /// missing LoadingUI keeps an open window up as a reload gap, and an inactive one closes
        /// it.
        /// </summary>
        private static bool IsLevelLoading()
        {
            try
            {
                if (!PhotonNetwork.InRoom)
                {
                    ResetWindow();
                    return false;
                }

                int gapScreenState;
                try
                {
                    gapScreenState = LoadingScreenStateRaw();
                }
                catch
                {
                    ResetWindow();
                    return false;
                }

                bool lobbyMenu;
                try
                {
                    lobbyMenu = RunIsLobbyMenuRaw();
                }
                catch
                {
                    lobbyMenu = false;
                }

                bool inMenu;
                try
                {
                    inMenu = MenuLevelRaw() && !lobbyMenu;
                }
                catch
                {
                    inMenu = false;
                }

                if (inMenu)
                {
                    ResetWindow();
                    return false;
                }

                // Loading screen active: the window opens or stays open, and any reload gap ends.
                if (gapScreenState == 1)
                {
                    if (lobbyMenu
                        && !windowOpen
                        && !OutroNow())
                    {
                        return false;
                    }

                    inReloadGap = false;
                    windowOpen = true;
                    return true;
                }

                // Past this point the loading screen is not active, so only a window that is
                // already open can stay up.
                if (!windowOpen)
                {
                    return false;
                }

                // No LoadingUI at all while the window is open is treated as the gap between
                // scenes.
                if (gapScreenState == -1)
                {
                    if (PhotonNetwork.InRoom)
                    {
                        inReloadGap = true;
                        return true;
                    }

                    ResetWindow();
                    return false;
                }

                ResetWindow();
                return false;
            }
            catch
            {
                return false;
            }
        }



        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool LoadingStuckRaw()
        {
            LoadingUI ui = LoadingUI.instance;
            return ui != null && ui.stuckActive;
        }

        /// <summary>
        /// -1 when no LoadingUI exists, 1 when it is active in the hierarchy, 0 otherwise.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int LoadingScreenStateRaw()
        {
            LoadingUI ui = LoadingUI.instance;
            if (ui == null)
            {
                return -1;
            }

            return ui.gameObject.activeInHierarchy ? 1 : 0;
        }

        /// <summary>
        /// Entry point for other code to drop all window state.
        /// </summary>
        internal static void ResetSession()
        {
            ResetWindow();
        }

        /// <summary>
        /// Clears the latch, timers, caches, arms, drag and loudness. The header cache goes back to
        /// -1 so the next window rebuilds its text.
        /// </summary>
        private static void ResetWindow()
        {
            windowOpen = false;
            windowOpenSince = -1f;

            inReloadGap = false;
            reloadSceneCache = null;
            nextReloadSearchTime = 0f;
            masterActor = -1;
            lobbyArmedUntil = 0f;
            lastForceMode = false;
            Loudness.Clear();
            DisarmAction();
            sliderDragActor = -1;
            lastHeaderLoaded = -1;
            lastHeaderTotal = -1;
            lastHeaderStuck = false;
            gameStuck = false;
            loadStuck = false;
        }

        /// <summary>
        /// A null camera is correct for this screen-space overlay canvas.
        /// </summary>
        private static bool Hovered(RectTransform rt) =>
            RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, null);

        /// <summary>
        /// Skips SetActive when the state already matches, since rows and buttons are set every
        /// frame.
        /// </summary>
        private static void SetActiveIfChanged(GameObject go, bool value)
        {
            if (go.activeSelf != value)
            {
                go.SetActive(value);
            }
        }

        /// <summary>
        /// Only an active button can be hovered. A click is the mouse-down frame while hovered, and
        /// it starts the flash. The hover fill is moved onto the button, grown by 8×4 and shifted
        /// (-4, +2), so with both pivots at top-left it overhangs 4 px on each side and 2 px above
        /// and below.
        /// </summary>
        private static bool TickHit(GameObject go, RectTransform rect, ref float clickFlashUntil,
            ref bool anyHover, Image hoverFill, out bool hovered, out bool flashing)
        {
            hovered = go.activeSelf && Hovered(rect);
            bool click = hovered && Input.GetMouseButtonDown(0);
            if (click) 
            {
                clickFlashUntil = Time.unscaledTime + ClickFlashSeconds;
            }

            flashing = Time.unscaledTime < clickFlashUntil;

            if (hovered && hoverFill != null)
            {
                anyHover = true;
                hoverFill.enabled = true;
                RectTransform hoverRect = hoverFill.rectTransform;
                hoverRect.position = rect.position;
                hoverRect.sizeDelta = rect.sizeDelta + new Vector2(8f, 4f);
                hoverRect.anchoredPosition += new Vector2(-4f, 2f);
            }

            return click;
        }

        /// <summary>
        /// Builds the whole hierarchy once: an overlay canvas scaled by screen height from 1080, a
        /// centred panel, header, lobby button, twenty rows and a software cursor. Everything
        /// starts hidden until the first loading frame.
        /// </summary>
        private void BuildUi()
        {
            GameObject canvasGo = new GameObject("Canvas");
            canvasGo.transform.SetParent(transform, false);
            canvas = canvasGo.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Under the game's loading UI (32767), so its banners and bars stay on top.
            canvas.sortingOrder = 32700;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            root = new GameObject("Panel");
            root.transform.SetParent(canvasGo.transform, false);
            panelRect = root.AddComponent<RectTransform>();
            // The height of 200 is a placeholder; SyncAndDraw resizes the panel to the row count
            // on the first shown frame.
            panelRect.sizeDelta = new Vector2(PanelW, 200f);
            MakeImage(root, new Color(0f, 0f, 0f, 0.35f));

            // Created before the header and rows so, as an earlier sibling, it renders behind
            // their text.
            var hoverFillGo = Child(root, "HoverFill", new Vector2(0f, 0f), new Vector2(10f, 10f));
            hoverFill = MakeImage(hoverFillGo, LoadingWidgetStyle.NativeHoverFill);
            hoverFill.enabled = false;

            headerText = MakeText(Child(root, "Header", new Vector2(Pad + 4f, -Pad), new Vector2(640f, HeaderH)), FontHeader, TextAlignmentOptions.MidlineLeft);
            headerText.color = Color.white;
            headerText.characterSpacing = 4f;

            // At x = 684 the 120 px button ends at 804, inside the 820 px panel.
            lobbyButton = MakeButton(root, "Lobby", TopLeft(684f, -22f), new Vector2(120f, 34f), 20f);


            for (int i = 0; i < MaxRows; i++)
            {
                rows[i] = BuildRow(i);
            }

            // Cursor: dark diamond with a white inner diamond, so it stays legible on any backdrop.
            var cursorGo = Child(canvasGo, "Cursor", Vector2.zero, new Vector2(14f, 14f));
            cursorRect = (RectTransform)cursorGo.transform;
            // Bottom-left anchors let UpdateCursor write canvas-unit mouse positions directly; the
            // 45° turn makes the square a diamond.
            cursorRect.anchorMin = cursorRect.anchorMax = Vector2.zero;
            cursorRect.pivot = new Vector2(0.5f, 0.5f);
            cursorRect.localRotation = Quaternion.Euler(0f, 0f, 45f);
            MakeImage(cursorGo, new Color(0f, 0f, 0f, 0.9f));
            var cursorInner = Child(cursorGo, "Inner", new Vector2(3f, -3f), new Vector2(8f, 8f));
            MakeImage(cursorInner, Color.white);
            cursorGo.SetActive(false);

            root.SetActive(false);
        }

        /// <summary>
        /// Builds one row under the panel: role icons and badges, optional head, name, state, the
        /// volume group, and kick and ban buttons.
        /// </summary>
        private RowWidget BuildRow(int index)
        {
            RowWidget row = new RowWidget();
            row.Go = Child(root, "Row" + index, new Vector2(0f, 0f), new Vector2(PanelW, RowH));
            row.Rect = (RectTransform)row.Go.transform;

            // Icon size grows with tier (9, 13, 16, 19), and only the top tier gets a centre pip.
            Vector2 headCenter = new Vector2(31f, -(RowH * 0.5f));
            row.RoleIcons[0] = BuildRoleIcon(row.Go, headCenter, 9f, LoadingWidgetStyle.RoleNone, false);
            row.RoleIcons[1] = BuildRoleIcon(row.Go, headCenter, 13f, LoadingWidgetStyle.RoleModUser, false);
            row.RoleIcons[2] = BuildRoleIcon(row.Go, headCenter, 16f, LoadingWidgetStyle.RoleModerator, false);
            row.RoleIcons[3] = BuildRoleIcon(row.Go, headCenter, 19f, LoadingWidgetStyle.RoleHost, true);

            foreach (var icon in row.RoleIcons)
                if (icon != null) icon.SetActive(false);

            // Bridge.CreateHead may return null; that row then never shows a head, and DrawHead
            // returns false.
            row.Head = Bridge.CreateHead(row.Rect, HeadSize);
            if (row.Head != null)
            {
                row.Head.anchorMax = row.Head.anchorMin = new Vector2(0f, 1f);
                row.Head.anchoredPosition = HeadCenter;
                row.Head.gameObject.SetActive(false);
            }

            row.RoleBadges[1] = BuildRoleIcon(row.Go, HeadCenter + BadgeOffset, 7f, LoadingWidgetStyle.RoleModUser, false);
            row.RoleBadges[2] = BuildRoleIcon(row.Go, HeadCenter + BadgeOffset, 8f, LoadingWidgetStyle.RoleModerator, false);
            row.RoleBadges[3] = BuildRoleIcon(row.Go, HeadCenter + BadgeOffset, 9.5f, LoadingWidgetStyle.RoleHost, true);
            foreach (var badge in row.RoleBadges)
                if (badge != null) badge.SetActive(false);

            row.Name = MakeText(Child(row.Go, "Name", new Vector2(ColName, 0f), new Vector2(WName, RowH)), FontRow, TextAlignmentOptions.MidlineLeft);
            row.Name.color = Color.white;

            row.State = MakeText(Child(row.Go, "State", new Vector2(ColState, 0f), new Vector2(WState, RowH)), FontSmall, TextAlignmentOptions.MidlineLeft);
            row.State.characterSpacing = 2f;

            row.VolumeGroup = Child(row.Go, "Volume", new Vector2(0f, 0f), new Vector2(PanelW, RowH));

            float midY = -(RowH * 0.5f);

            // midY + 7 = -14 puts the top of the 14 px track there, centring it in the 42 px row.
            row.SliderTrack = MakeImage(Child(row.VolumeGroup, "Track", new Vector2(ColSlider, midY + RowWidget.TrackH * 0.5f), new Vector2(RowWidget.TrackW, RowWidget.TrackH)), LoadingWidgetStyle.BarTrack);

            // Fill and meter are anchored at the track's left middle with a left pivot, so
            // changing their width grows them rightward from the track start.
            var fillGo = Child(row.SliderTrack.gameObject, "Fill", Vector2.zero, new Vector2(0f, RowWidget.TrackH));
            var fillRect = (RectTransform)fillGo.transform;
            fillRect.anchorMin = fillRect.anchorMax = new Vector2(0f, 0.5f);
            fillRect.pivot = new Vector2(0f, 0.5f);
            fillRect.anchoredPosition = Vector2.zero;
            row.SliderFill = MakeImage(fillGo, LoadingWidgetStyle.SliderFill);

            var meterGo = Child(row.SliderTrack.gameObject, "Meter", Vector2.zero, new Vector2(0f, RowWidget.MeterH));
            var meterRect = (RectTransform)meterGo.transform;
            meterRect.anchorMin = meterRect.anchorMax = new Vector2(0f, 0.5f);
            meterRect.pivot = new Vector2(0f, 0.5f);
            meterRect.anchoredPosition = Vector2.zero;
            row.Meter = MakeImage(meterGo, new Color(0f, 0f, 0f, 0f));

            // Centre pivot, so setting its x to the fill width centres the thumb on the fill's
            // end.
            var thumbGo = Child(row.SliderTrack.gameObject, "Thumb", Vector2.zero, new Vector2(10f, RowWidget.TrackH + 8f));
            var thumbRect = (RectTransform)thumbGo.transform;
            thumbRect.anchorMin = thumbRect.anchorMax = new Vector2(0f, 0.5f);
            thumbRect.pivot = new Vector2(0.5f, 0.5f);
            MakeImage(thumbGo, Color.white);
            row.Thumb = thumbRect;

            // Invisible hit strip the full row tall - the track itself stays 14px.
            row.SliderHit = (RectTransform)Child(row.VolumeGroup, "TrackHit", new Vector2(ColSlider, midY + RowH * 0.5f), new Vector2(RowWidget.TrackW, RowH)).transform;

            row.Percent = MakeText(Child(row.VolumeGroup, "Percent", new Vector2(ColPercent, 0f), new Vector2(WPercent, RowH)), FontSmall, TextAlignmentOptions.MidlineLeft);
            row.Percent.color = Color.white;

            // A y of -4 with height 34 leaves 4 px above and below inside the 42 px row.
            row.Kick = MakeButton(row.Go, "KICK", TopLeft(ColKick, -4f), new Vector2(WKick, 34f), FontSmall);
            row.Kick.Danger = true;
            row.Ban = MakeButton(row.Go, "BAN", TopLeft(ColBan, -4f), new Vector2(WBan, 34f), FontSmall);
            row.Ban.Danger = true;

            return row;
        }

        private static Vector2 TopLeft(float x, float y) => new Vector2(x, y);

        /// <summary>
        /// Top-left anchors and pivot: positive x moves right and negative y moves down from the
        /// parent's top-left corner.
        /// </summary>
        private static GameObject Child(GameObject parent, string name, Vector2 pos, Vector2 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            return go;
        }

        /// <summary>
        /// Raycasts are off because hit testing is done by Hovered and TickHit, not the event
        /// system.
        /// </summary>
        private static Image MakeImage(GameObject go, Color color)
        {
            var img = go.AddComponent<Image>();
            img.color = color;
            img.raycastTarget = false;
            return img;
        }

        /// <summary>
        /// Single-line text with ellipsis on overflow. It uses the game font if already resolved,
        /// and registers itself so EnsureFont can apply the font later.
        /// </summary>
        private TMP_Text MakeText(GameObject go, float size, TextAlignmentOptions align)
        {
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.fontSize = size;
            tmp.alignment = align;
            tmp.richText = true;
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Ellipsis;
            if (gameFont != null)
            {
                tmp.font = gameFont;
            }

            allTexts.Add(tmp);
            return tmp;
        }



        /// <summary>
        /// The button's hit area is the text object's own rect.
        /// </summary>
        private TextButton MakeButton(GameObject parent, string label, Vector2 pos, Vector2 size, float fontSize)
        {
            GameObject go = Child(parent, "Btn_" + label, pos, size);
            TMP_Text tmp = MakeText(go, fontSize, TextAlignmentOptions.Midline);

            return new TextButton(go, tmp) { Label = label };
        }

        /// <summary>
        /// Centre pivot, so the 45° rotation in BuildRoleIcon turns the square about its middle.
        /// </summary>
        private static GameObject CenteredChild(GameObject parent, string name, Vector2 center, Vector2 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var rt = go.AddComponent<RectTransform>();

            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = center;
            rt.sizeDelta = size;

            return go;
        }

        /// <summary>
        /// Centred inside its parent, so it inherits the parent's rotation about the same point.
        /// </summary>
        private static GameObject InnerGlyph(GameObject parent, string name, Vector2 offset, Vector2 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = offset;
            rt.sizeDelta = size;
            return go;
        }

        /// <summary>
        /// A square rotated 45°; when pip is set, a white dot 42% of its size is placed at the
        /// centre.
        /// </summary>
        private GameObject BuildRoleIcon(GameObject parent, Vector2 center, float size, Color color, bool pip)
        {
            GameObject diamond = CenteredChild(parent, "RoleIcon", center, new Vector2(size, size));
            diamond.transform.localRotation = Quaternion.Euler(0f, 0f, 45f);
            MakeImage(diamond, color);

            if (pip)
            {
                GameObject dot = InnerGlyph(diamond, "Pip", Vector2.zero, new Vector2(size * 0.42f, size * 0.42f));
                MakeImage(dot, new Color(1f, 1f, 1f, 0.92f));
            }

            return diamond;
        }

        /// <summary>
        /// Null-safe, and writes only when the text differs.
        /// </summary>
        private static void SetText(TMP_Text tmp, string text)
        {
            if (tmp != null && tmp.text != text)
            {
                tmp.text = text;
            }
        }

        /// <summary>
        /// Next unscaled time a font lookup may run; lookups repeat every 0.5 s until one succeeds.
        /// </summary>
        private static float nextFontAttemptTime;

        private const float FontRetrySeconds = 0.5f;




        private static TMP_FontAsset gameFont;

        /// <summary>
        /// Tries the loading screen's level texts first, then the first text found under the menu
        /// pages. Once a font is found it is kept in a static field and applied to every registered
        /// text, after which later calls return at once.
        /// </summary>
        private void EnsureFont()
        {
            if (gameFont != null)
            {
                return;
            }

            if (Time.unscaledTime < nextFontAttemptTime)
            {
                return;
            }

            nextFontAttemptTime = Time.unscaledTime + FontRetrySeconds;
            try
            {
                gameFont = ResolveFontRaw();
            }
            catch
            {
            }

            if (gameFont == null)
            {
                try
                {
                    gameFont = ResolveFontFallbackRaw();
                }
                catch
                {
                }
            }

            if (gameFont == null)
            {
                return;
            }

            foreach (TMP_Text tmp in allTexts)
            {
                if (tmp != null)
                {
                    tmp.font = gameFont;
                }
            }
        }




        /// <summary>
        /// Prefers the level number text's font, then the level name text's; returns null when
        /// LoadingUI is absent.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TMP_FontAsset ResolveFontRaw()
        {
            LoadingUI ui = LoadingUI.instance;
            if (ui == null)
            {
                return null;
            }

            if (ui.levelNumberText != null && ui.levelNumberText.font != null)
            {
                return ui.levelNumberText.font;
            }

            if (ui.levelNameText != null && ui.levelNameText.font != null)
            {
                return ui.levelNameText.font;
            }

            return null;
        }




        /// <summary>
        /// Walks the menu pages in order, including inactive children, and returns the first text
        /// font it finds.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static TMP_FontAsset ResolveFontFallbackRaw()
        {
            MenuManager mm = MenuManager.instance;
            if (mm == null || mm.menuPages == null)
            {
                return null;
            }

            foreach (MenuManager.MenuPages mp in mm.menuPages)
            {
                if (mp == null || mp.menuPage == null)
                {
                    continue;
                }

                TMP_Text txt = mp.menuPage.GetComponentInChildren<TMP_Text>(true);
                if (txt != null && txt.font != null)
                {
                    return txt.font;
                }
            }

            return null;
        }
    }
}
