using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using Xunit;

// LoadingPanel keeps static state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoadingWidget.Tests
{
    /// <summary>
    /// The host's part for a test: a fresh room with the game's loading screen up, the plug-in
    /// loaded as the loader does, and ways to read and click the panel.
    /// </summary>
    internal static class World
    {
        internal static Player[] Players;

        internal static List<BaseUnityPlugin> Start(int count = 3, int master = 1)
        {
            // A fresh game: the last one's objects and patches go, as when the process ends.
            PhotonNetwork.Disconnect();
            new Harmony("LoadingWidget").UnpatchAll("LoadingWidget");
            foreach (Transform t in Object.FindObjectsOfType<Transform>().Where(t => t.parent == null))
            {
                Object.Destroy(t.gameObject);
            }

            Input.leftButtonHeld = false;
            SemiFunc.lobbyMenu = SemiFunc.menuLevel = false;
            NetworkManager.instance = new NetworkManager();
            GameDirector.instance = new GameDirector();
            RunManager.instance = new RunManager();
            PlayerController.instance = new PlayerController();
            LevelGenerator.Instance = null;
            MenuManager.instance = null;

            Players = Enumerable.Range(1, count).Select(i => new Player(i, "P" + i, i == 1)).ToArray();
            PhotonNetwork.CurrentRoom = new Room { MasterClientId = master };
            foreach (Player p in Players)
            {
                PhotonNetwork.CurrentRoom.AddPlayer(p);
            }

            new GameObject("NetworkConnect").AddComponent<NetworkConnect>();
            new GameObject("LoadingUI").AddComponent<LoadingUI>();
            return Chainloader.LoadPlugins(typeof(Plugin).Assembly);
        }

        internal static void Step(int frames = 1, float seconds = 1f / 60f)
        {
            for (int i = 0; i < frames; i++)
            {
                Frame.Step(seconds);
            }
        }

        internal static PlayerAvatar Avatar(Player p)
        {
            var avatar = new PlayerAvatar { photonView = new PhotonView { Owner = p }, playerName = p.NickName };
            GameDirector.instance.PlayerList.Add(avatar);
            return avatar;
        }

        internal static PlayerVoice Voice(Player p, float loudness = 0f)
        {
            var voice = new GameObject("Voice").AddComponent<PlayerVoice>();
            voice.photonView = new PhotonView { Owner = p };
            voice.loudness = loudness;
            return voice;
        }

        /// <summary>
        /// The visible object of that name, in the given row or anywhere with -1.
        /// </summary>
        internal static RectTransform Find(string name, int row = -1) =>
            Object.FindObjectsOfType<RectTransform>().FirstOrDefault(t => t.name == name && (row < 0 || InRow(t, row)));

        internal static string Header => Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.name == "Header")?.GetParsedText();

        /// <summary>
        /// A row's visible texts as a reader sees them.
        /// </summary>
        internal static string[] Row(int row) =>
            Object.FindObjectsOfType<TMP_Text>().Where(t => InRow(t.transform, row)).Select(t => t.GetParsedText()).ToArray();

        internal static string Label(string name, int row = -1) => Find(name, row)?.GetComponent<TMP_Text>().text;

        internal static void Click(string name, int row = -1) => Press(Center(Find(name, row)), Center(Find(name, row)));

        /// <summary>
        /// Presses at one point, holds for a frame at another, and releases there.
        /// </summary>
        internal static void Press(Vector2 at, Vector2 to)
        {
            Input.mousePosition = at;
            Input.leftButtonHeld = true;
            Step();
            Input.mousePosition = to;
            Step();
            Input.leftButtonHeld = false;
            Step();
        }

        internal static Vector2 Center(RectTransform rt)
        {
            Rect r = rt.rect;
            Vector3 pivot = rt.position;
            return new Vector2(pivot.x + r.xMin + r.width / 2f, pivot.y + r.yMin + r.height / 2f);
        }

        private static bool InRow(Transform t, int row)
        {
            for (; t != null; t = t.parent)
            {
                if (t.name == "Row" + row)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
