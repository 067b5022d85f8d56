// Stand-in for the game the plug-in loads into: the singletons and fields that the panel reads, which
// the host part sets, and the few calls the plug-in makes (lobby return, kick, ban, voice volume),
// which only record or apply what they are asked. It does not play the game.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;

public sealed class PlayerAvatar
{
    public PhotonView photonView;
    public string playerName;
    public Color playerColor = Color.white;
    public bool outroDone;
    public bool levelAnimationCompleted;
}

/// <summary>
/// One per player, owned through its PhotonView; it outlives level loads.
/// </summary>
public sealed class PlayerVoice : MonoBehaviour
{
    public PhotonView photonView;
    public float loudness;
    public float volume = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
    }
}

public sealed class NetworkConnect : MonoBehaviourPunCallbacks
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDisconnected(DisconnectCause cause)
    {
    }
}

public sealed class NetworkManager
{
    public static NetworkManager instance;
    public List<Player> instantiatedPlayerAvatarsList = new List<Player>();
    public readonly List<PlayerAvatar> kicked = new List<PlayerAvatar>();
    public readonly List<string> banList = new List<string>();

    public void KickPlayer(PlayerAvatar avatar) => kicked.Add(avatar);

    public void BanPlayer(PlayerAvatar avatar)
    {
        kicked.Add(avatar);
        AddToBanList(avatar.photonView.Owner.UserId);
    }

    public void AddToBanList(string userId) => banList.Add(userId);
}

public sealed class RunManager
{
    public static RunManager instance;
    /// <summary>
    /// The host's level changes to the lobby; each waits for every player to load.
    /// </summary>
    public int lobbyChanges;
    /// <summary>
    /// Lobby loads for everyone at once, waiting for nobody.
    /// </summary>
    public int forcedLobbyLoads;

    public void ChangeLevelToLobby() => lobbyChanges++;

    public void ForceLobbyLoad() => forcedLobbyLoads++;
}

public sealed class LoadingUI : MonoBehaviour
{
    public static LoadingUI instance;
    public bool stuckActive;
    public bool levelAnimationCompleted;
    public TMP_Text levelNumberText;
    public TMP_Text levelNameText;

    private void Awake() => instance = this;
}

public sealed class MenuManager
{
    public static MenuManager instance;
    public List<MenuPages> menuPages = new List<MenuPages>();

    public sealed class MenuPages
    {
        public MenuPage menuPage;
    }
}

public sealed class MenuPage : MonoBehaviour
{
}

public sealed class ReloadScene : MonoBehaviour
{
    public List<Player> PlayersReadyList = new List<Player>();
}

public sealed class Level
{
    public bool HasEnemies;
}

public sealed class LevelGenerator
{
    public enum LevelState
    {
        Start,
        Generate,
        Done
    }

    public static LevelGenerator Instance;
    public LevelState State;
    public bool Generated;
    public bool AllPlayersReady;
    public int ModuleAmount;
    public int ModulesSpawned;
    public Level Level;
    public List<Player> SpawnedReadyPlayerList = new List<Player>();
    public List<Player> EnemyReadyPlayerList = new List<Player>();
}

public sealed class GameDirector
{
    public enum gameState
    {
        Load,
        Start,
        Main,
        End,
        EndWait
    }

    public static GameDirector instance;
    public gameState currentState;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();
}

public sealed class PlayerController
{
    public static PlayerController instance;
    public float InputDisableTimer;
}

public static class SemiFunc
{
    public static bool lobbyMenu;
    public static bool menuLevel;
    public static float cursorUnlockTimer;

    public static void CursorUnlock(float time) => cursorUnlockTimer = time;

    public static bool RunIsLobbyMenu() => lobbyMenu;

    public static bool MenuLevel() => menuLevel;
}
