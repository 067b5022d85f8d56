/*
 * Tests start-up and the loading panel end to end through World. The loader adds the plug-in,
 * which binds its config, builds one panel and patches NetworkConnect.OnDisconnected through
 * Harmony. The panel shows while a level loads, holds the game's cursor and input, and survives
 * the gap when LoadingUI is destroyed for a reload. It hides in menus, outside a room or when
 * ShowPanel is off. The tests also cover the per-player state ladder, the stuck header, the 20-row
 * cap, the disconnect reset, the font choice and the diagnostics log.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace LoadingWidget.Tests
{
    public class PluginTests
    {
        [Fact]
        public void Start_LoaderAddsPlugin_WhichBindsConfig_BuildsPanelOnce_SelectsBackend_AndPatches()
        {
            var loaded = World.Start();

            // Exactly one plug-in class in the assembly carries [BepInPlugin].
            Assert.IsType<Plugin>(Assert.Single(loaded));
            Assert.True(Plugin.ShowPanel.Value);
            Assert.True(Plugin.ShowPlayerHeads.Value);
            Assert.False(Plugin.StateDiagnostics.Value);
            // A second Init must not add another panel.
            LoadingPanel.Init();
            Assert.Single(UnityEngine.Object.FindObjectsOfType<LoadingPanel>());
            var patched = Harmony.GetPatchInfo(typeof(NetworkConnect).GetMethod("OnDisconnected"));
            // The postfix is owned by the Harmony id "LoadingWidget".
            Assert.Equal("LoadingWidget", Assert.Single(patched.Postfixes).owner);

            World.Step();
            Assert.Contains("KICK", World.Row(1));
        }

        [Fact]
        public void Panel_ShowsWhileLoading_KeepsThroughReloadGap_AndTakesOverInputAndCursor()
        {
            World.Start();
            Input.mousePosition = new Vector3(300f, 200f, 0f);
            World.Step();

            Assert.Equal("PLAYERS LOADED  0/3", World.Header);
            // Both timers are held at 0.1 each frame, so the game keeps the cursor unlocked and
            // player input off while the panel shows.
            Assert.Equal(0.1f, SemiFunc.cursorUnlockTimer);
            Assert.Equal(0.1f, PlayerController.instance.InputDisableTimer);
            // The panel's cursor follows the mouse in screen pixels.
            Assert.Equal(new Vector2(300f, 200f), (Vector2)World.Find("Cursor").position);

            // Destroying LoadingUI stands for the reload gap, and the panel stays open through it.
            UnityEngine.Object.Destroy(LoadingUI.instance.gameObject);
            World.Step();
            Assert.NotNull(World.Header);

            // A new LoadingUI that is inactive closes the window, taking the cursor with it.
            new GameObject("LoadingUI").AddComponent<LoadingUI>().gameObject.SetActive(false);
            World.Step();
            Assert.Null(World.Header);
            Assert.Null(World.Find("Cursor"));
        }

        [Fact]
        public void Panel_StaysHidden_InMenus_OutOfRoom_InLobbyMenuWithoutWindow_OrWithShowPanelOff()
        {
            World.Start();
            SemiFunc.menuLevel = true;
            World.Step();
            Assert.Null(World.Header);

            // In the lobby menu the panel stays hidden, because no window was opened there.
            SemiFunc.lobbyMenu = true;
            World.Step();
            Assert.Null(World.Header);

            SemiFunc.menuLevel = SemiFunc.lobbyMenu = false;
            Plugin.ShowPanel.Value = false;
            World.Step();
            Assert.Null(World.Header);

            Plugin.ShowPanel.Value = true;
            World.Step();
            Assert.NotNull(World.Header);
            var room = PhotonNetwork.CurrentRoom;
            PhotonNetwork.CurrentRoom = null;
            World.Step();
            Assert.Null(World.Header);

            // Back in the room, the reload gap alone cannot reopen the window that leaving closed.
            PhotonNetwork.CurrentRoom = room;
            UnityEngine.Object.Destroy(LoadingUI.instance.gameObject);
            World.Step();
            Assert.Null(World.Header);
        }

        [Fact]
        public void States_RiseFromLoadingThroughBuildingToReady_WithTheHeaderCount()
        {
            World.Start();
            var p = World.Players;
            World.Step();
            // Before any avatar exists, every row reads LOADING.
            Assert.Equal(new[] { "P1 (you)", "LOADING" }, World.Row(0));

            // Two avatars plus a level generator give one loaded player in the header count.
            NetworkManager.instance.instantiatedPlayerAvatarsList.AddRange(new[] { p[0], p[1] });
            LevelGenerator.Instance = new LevelGenerator();
            World.Step();
            Assert.Equal("PLAYERS LOADED  1/3", World.Header);
            Assert.Equal(new[] { "BUILDING", "LOADED", "LOADING" }, States());

            LevelGenerator.Instance.SpawnedReadyPlayerList.Add(p[0]);
            World.Step();
            Assert.Equal(new[] { "LOADED", "BUILDING", "LOADING" }, States());

            LevelGenerator.Instance.Level = new Level { HasEnemies = true };
            World.Step();
            // A level with enemies keeps both players with avatars at BUILDING.
            Assert.Equal(new[] { "BUILDING", "BUILDING", "LOADING" }, States());

            LevelGenerator.Instance.Generated = true;
            var avatars = p.Select(World.Avatar).ToArray();
            avatars[0].levelAnimationCompleted = true;
            World.Step();
            Assert.Equal("PLAYERS LOADED  3/3", World.Header);
            Assert.Equal(new[] { "READY", "LOADED", "LOADED" }, States());

            // The End state sends every row back to LOADING.
            GameDirector.instance.currentState = GameDirector.gameState.End;
            World.Step();
            Assert.Equal(new[] { "LOADING", "LOADING", "LOADING" }, States());
        }

        [Fact]
        public void States_InTheReloadGap_ReadOnlyTheReloadReadyList()
        {
            World.Start();
            World.Step();
            UnityEngine.Object.Destroy(LoadingUI.instance.gameObject);
            // In the gap only the reload scene's ready list counts, so Players[0]'s finished
            // animation does not make it ready.
            new GameObject("Reload").AddComponent<ReloadScene>().PlayersReadyList.Add(World.Players[1]);
            World.Avatar(World.Players[0]).levelAnimationCompleted = true;
            World.Step();

            Assert.Equal(new[] { "LOADING", "LOADED", "LOADING" }, States());
        }

        [Fact]
        public void Header_IsStuck_WhenTheGameSays_OrAfter35Seconds()
        {
            World.Start();
            World.Step();
            // 1/60 s plus 34 s stays under the 35-second limit.
            World.Step(1, 34f);
            Assert.DoesNotContain("STUCK", World.Header);

            LoadingUI.instance.stuckActive = true;
            World.Step();
            // The game's own stuck flag marks the header at once.
            Assert.Equal("PLAYERS LOADED  0/3  STUCK", World.Header);

            LoadingUI.instance.stuckActive = false;
            // Clearing the flag does not unmark the header: about 34.03 s plus 1 s passes 35 s, so
            // the header stays STUCK.
            World.Step(1, 1f);
            Assert.EndsWith("STUCK", World.Header);
        }

        [Fact]
        public void Rows_StopAt20_WhileTheHeaderCountsEveryone()
        {
            // 25 players: rows 0 to 19 are built, while the header still counts all 25.
            World.Start(25);
            World.Step();

            Assert.Equal("PLAYERS LOADED  0/25", World.Header);
            Assert.NotEmpty(World.Row(19));
            Assert.Null(World.Find("Row20"));
        }

        [Fact]
        public void Disconnect_ResetsTheWindow_TheLobbyReturn_AndTheVoices()
        {
            World.Start();
            World.Voice(World.Players[1]);
            // Actor 2 gets a voice and a factor of 1.5, both of which the disconnect must clear.
            NativeVoice.SetFactor(2, null, 1.5f);
            World.Step();
            LobbyRescue.ReturnToLobby();
            UnityEngine.Object.Destroy(LoadingUI.instance.gameObject);

            var room = PhotonNetwork.CurrentRoom;
            PhotonNetwork.Disconnect();
            Assert.False(LobbyRescue.ReturnInFlight);
            Assert.False(NativeVoice.HasVoice(2));
            Assert.Equal(1f, NativeVoice.FactorFor(2));

            // Without the reset, the open window would carry the panel through this gap.
            PhotonNetwork.CurrentRoom = room;
            World.Step();
            Assert.Null(World.Header);
        }

        [Fact]
        public void Texts_TakeTheLoadingScreenFont_ElseAMenuPageFont()
        {
            World.Start();
            // The font is cached statically, so it is cleared before each lookup is tested.
            ForgetFont();
            var menuFont = new TMP_FontAsset();
            var page = new GameObject("Page").AddComponent<MenuPage>();
            var label = new GameObject("Label");
            label.transform.SetParent(page.transform, false);
            label.AddComponent<TextMeshProUGUI>().font = menuFont;
            // The label is inactive, yet its font is still picked up.
            label.SetActive(false);
            MenuManager.instance = new MenuManager();
            MenuManager.instance.menuPages.Add(new MenuManager.MenuPages { menuPage = page });
            var levelFont = new TMP_FontAsset();
            LoadingUI.instance.levelNameText = new GameObject("LevelName").AddComponent<TextMeshProUGUI>();
            LoadingUI.instance.levelNameText.font = levelFont;

            World.Step(1, 1f);
            Assert.Same(levelFont, World.Find("Header").GetComponent<TMP_Text>().font);

            ForgetFont();
            // Without the level-name text, the lookup falls back to the menu page's font.
            LoadingUI.instance.levelNameText = null;
            World.Step(1, 1f);
            Assert.Same(menuFont, World.Find("Header").GetComponent<TMP_Text>().font);
        }

        [Fact]
        public void Diagnostics_LogTheLoadStateEvery2Seconds_OnlyWhenOn()
        {
            World.Start();
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                World.Step(1, 3f);
                // Diagnostics are off by default, so nothing is logged.
                Assert.Equal("", log.ToString());

                Plugin.StateDiagnostics.Value = true;
                // 3 s, then 1 s over 60 frames, then 2 s: the 2-second interval gives exactly two
                // report blocks.
                World.Step(1, 3f);
                World.Step(60);
                World.Step(1, 2f);
            }
            finally
            {
                Console.SetOut(console);
            }

            string[] lines = log.ToString().Split('\n');
            Assert.Equal(2, lines.Count(l => l.Contains("[LoadPanel diag] scene=")));
            // Each player line gives actor, name, avatar and state; actor 2 has no avatar yet and
            // reads Loading.
            Assert.Contains(lines, l => l.Contains("actor=2 name=P2 avatar=False") && l.Contains("state=Loading"));
        }

        /// <summary>
        /// The found font is static for the process, as in the game; each case here starts without it.
        /// </summary>
        private static void ForgetFont() =>
            typeof(LoadingPanel).GetField("gameFont", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);

        /// <summary>
        /// Column 1 of each row holds the state text, in Players order.
        /// </summary>
        private static string[] States() => Enumerable.Range(0, World.Players.Length).Select(i => World.Row(i)[1]).ToArray();
    }
}
