using HarmonyLib;

namespace LoadingWidget
{
    // On disconnect, reset the panel session, the lobby rescue state and the
    // voice registry.
    [HarmonyPatch(typeof(NetworkConnect), "OnDisconnected")]
    internal static class DisconnectReset
    {
        /// <summary>
        /// Runs after the game's own handler; HarmonyWrapSafe catches exceptions thrown by the
        /// resets.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyWrapSafe]
        private static void OnDisconnected_Postfix()
        {
            LoadingPanel.ResetSession();
            LobbyRescue.Reset();
            VoiceRegistry.Clear();
        }
    }
}
