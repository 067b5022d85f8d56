using System;
using System.Runtime.CompilerServices;
using Photon.Pun;

namespace LoadingWidget
{
    /// <summary>
    /// The host's way out of a load that never finishes: first the game's own return to the lobby,
    /// then, if that return hangs too, a forced lobby load for everyone.
    /// </summary>
    internal static class LobbyRescue
    {
        /// <summary>
        /// True from a requested return until the game reaches the lobby or the room is gone; the
        /// panel's button reads FORCE meanwhile.
        /// </summary>
        internal static bool ReturnInFlight { get; private set; }

        /// <summary>
        /// Only the host changes the level for everyone; playing alone, the local player is the host.
        /// </summary>
        internal static bool IsMasterOrSingleplayer => PhotonNetwork.OfflineMode || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Runs every frame, outside the panel's try, so a return in flight always ends.
        /// </summary>
        internal static void Tick()
        {
            if (!ReturnInFlight)
            {
                return;
            }

            if (!PhotonNetwork.InRoom)
            {
                ReturnInFlight = false;
                return;
            }

            try
            {
                if (InLobbyRaw())
                {
                    ReturnInFlight = false;
                }
            }
            catch
            {
            }
        }

        internal static void ReturnToLobby()
        {
            try
            {
                ChangeLevelToLobbyRaw();
                ReturnInFlight = true;
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Return to lobby failed: " + ex);
            }
        }

        /// <summary>
        /// For a return stuck on a player who never loads: the lobby loads at once for everyone.
        /// The return stays in flight until the lobby is reached.
        /// </summary>
        internal static void ForceLobbyReload()
        {
            try
            {
                ForceLobbyLoadRaw();
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Forced lobby reload failed: " + ex);
            }
        }

        internal static void Reset()
        {
            ReturnInFlight = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool InLobbyRaw() => SemiFunc.RunIsLobbyMenu();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ChangeLevelToLobbyRaw() => RunManager.instance.ChangeLevelToLobby();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ForceLobbyLoadRaw() => RunManager.instance.ForceLobbyLoad();
    }
}
