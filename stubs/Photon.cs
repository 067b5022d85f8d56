// Stand-in for Photon PUN and Photon Realtime: one room of players held in memory, with its local and
// master client. Nothing goes over a network; the host part fills the room.
using System.Collections.Generic;
using Photon.Realtime;
using UnityEngine;

namespace Photon.Realtime
{
    public sealed class Player
    {
        public Player(int actorNumber, string nickName, bool isLocal = false)
        {
            ActorNumber = actorNumber;
            NickName = nickName;
            IsLocal = isLocal;
            UserId = "user" + actorNumber;
        }

        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public string UserId { get; }
    }

    public sealed class Room
    {
        internal readonly List<Player> players = new List<Player>();

        public int MasterClientId { get; set; }

        public int PlayerCount => players.Count;

        public void AddPlayer(Player player) => players.Add(player);
    }

    public enum DisconnectCause
    {
        DisconnectByClientLogic
    }
}

namespace Photon.Pun
{
    public sealed class PhotonView
    {
        public Player Owner { get; set; }
    }

    public class MonoBehaviourPunCallbacks : MonoBehaviour
    {
        public virtual void OnDisconnected(DisconnectCause cause)
        {
        }
    }

    public static class PhotonNetwork
    {
        public static Room CurrentRoom { get; set; }

        public static bool OfflineMode { get; set; }

        public static bool InRoom => CurrentRoom != null;

        public static Player[] PlayerList => CurrentRoom != null ? CurrentRoom.players.ToArray() : new Player[0];

        public static Player LocalPlayer => CurrentRoom?.players.Find(p => p.IsLocal);

        public static Player MasterClient => CurrentRoom?.players.Find(p => p.ActorNumber == CurrentRoom.MasterClientId);

        public static bool IsMasterClient => LocalPlayer != null && LocalPlayer == MasterClient;

        /// <summary>
        /// Only the master client may remove another player from the room.
        /// </summary>
        public static bool CloseConnection(Player player)
        {
            return IsMasterClient && CurrentRoom.players.Remove(player);
        }

        /// <summary>
        /// Leaves the room and tells the callback targets, as the client does.
        /// </summary>
        public static void Disconnect()
        {
            CurrentRoom = null;
            foreach (MonoBehaviourPunCallbacks target in Object.FindObjectsOfType<MonoBehaviourPunCallbacks>())
            {
                target.OnDisconnected(DisconnectCause.DisconnectByClientLogic);
            }
        }
    }
}
