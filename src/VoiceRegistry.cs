using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;

namespace LoadingWidget
{
    /// <summary>
    /// The game's voice objects, registered as they wake, and the volume factor set for each actor.
    /// A voice is matched to its actor when asked, since its PhotonView owner is set after Awake.
    /// </summary>
    [HarmonyPatch(typeof(PlayerVoice), "Awake")]
    internal static class VoiceRegistry
    {
        private static readonly List<PlayerVoice> Voices = new List<PlayerVoice>();
        private static readonly Dictionary<int, float> Factors = new Dictionary<int, float>();

        [HarmonyPostfix]
        private static void Awake_Postfix(PlayerVoice __instance)
        {
            if (!Voices.Contains(__instance))
            {
                Voices.Add(__instance);
            }
        }

        /// <summary>
        /// Destroyed voices are dropped on the way; null when the actor has none.
        /// </summary>
        internal static PlayerVoice VoiceFor(int actor)
        {
            Voices.RemoveAll(v => v == null);
            foreach (PlayerVoice voice in Voices)
            {
                try
                {
                    if (OwnerActorRaw(voice) == actor)
                    {
                        return voice;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        internal static bool TryGetFactor(int actor, out float factor) => Factors.TryGetValue(actor, out factor);

        internal static void SetFactor(int actor, float factor) => Factors[actor] = factor;

        /// <summary>
        /// Actor numbers start again in the next room, so nothing is kept across it.
        /// </summary>
        internal static void Clear()
        {
            Voices.Clear();
            Factors.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int OwnerActorRaw(PlayerVoice voice) => voice.photonView.Owner.ActorNumber;
    }
}
