// The host's part, and no more: a room of three with the local player as host, the game's loading
// screen up, the plug-in loaded as the loader does, and frames stepped through a level load.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

Screen.width = 1920;
Screen.height = 1080;

var players = new[] { new Player(1, "Host", true), new Player(2, "Bob"), new Player(3, "<b>Cleo</b>") };
PhotonNetwork.CurrentRoom = new Room { MasterClientId = 1 };
foreach (Player p in players)
{
    PhotonNetwork.CurrentRoom.AddPlayer(p);
}

NetworkManager.instance = new NetworkManager();
GameDirector.instance = new GameDirector();
new GameObject("NetworkConnect").AddComponent<NetworkConnect>();
new GameObject("LoadingUI").AddComponent<LoadingUI>();

Chainloader.LoadPlugins(Assembly.Load("LoadingWidget"));

// Bob talks; his voice object lives beside the level.
var voice = new GameObject("Voice2").AddComponent<PlayerVoice>();
voice.photonView = new PhotonView { Owner = players[1] };
voice.loudness = 0.1f;

Show("loading");

NetworkManager.instance.instantiatedPlayerAvatarsList.AddRange(new[] { players[0], players[1] });
LevelGenerator.Instance = new LevelGenerator();
Show("building");

NetworkManager.instance.instantiatedPlayerAvatarsList.Add(players[2]);
LevelGenerator.Instance.Generated = true;
foreach (Player p in players)
{
    GameDirector.instance.PlayerList.Add(new PlayerAvatar { photonView = new PhotonView { Owner = p }, playerName = p.NickName });
}

Show("loaded");

GameDirector.instance.PlayerList.ForEach(a => a.levelAnimationCompleted = true);
Show("ready");

LoadingUI.instance.gameObject.SetActive(false);
Show("loading screen hidden");

/// <summary>
/// Steps a few frames, then prints the visible texts as a reader would see them (tags gone, spaces
/// collapsed), one line for the header and one for each player's row.
/// </summary>
static void Show(string step)
{
    for (int i = 0; i < 10; i++)
    {
        Frame.Step();
    }

    var lines = new List<KeyValuePair<Transform, List<string>>>();
    foreach (TMP_Text text in UnityEngine.Object.FindObjectsOfType<TMP_Text>())
    {
        Transform owner = text.transform;
        while (owner.parent != null && owner.name != "Panel" && !owner.name.StartsWith("Row"))
        {
            owner = owner.parent;
        }

        if (lines.Count == 0 || lines[lines.Count - 1].Key != owner)
        {
            lines.Add(new KeyValuePair<Transform, List<string>>(owner, new List<string>()));
        }

        lines[lines.Count - 1].Value.Add(Regex.Replace(text.GetParsedText(), " +", " "));
    }

    Console.WriteLine($"-- {step}");
    if (lines.Count == 0)
    {
        Console.WriteLine("   (no panel)");
    }

    foreach (var line in lines)
    {
        Console.WriteLine("   " + string.Join(" | ", line.Value));
    }
}
