using System.Runtime.CompilerServices;

namespace LoadingWidget
{
    /// <summary>
    /// Each player's voice as the game plays it: its loudness for the meter, and a volume factor
    /// from the panel's slider applied to its playback.
    /// </summary>
    internal static class NativeVoice
    {
        internal static bool HasVoice(int actor) => VoiceRegistry.VoiceFor(actor) != null;

        /// <summary>
        /// 0 without a voice, or when the game's loudness cannot be read.
        /// </summary>
        internal static float AmplitudeFor(int actor)
        {
            PlayerVoice voice = VoiceRegistry.VoiceFor(actor);
            if (voice == null)
            {
                return 0f;
            }

            try
            {
                return LoudnessRaw(voice);
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// 1, that is 100%, until the slider sets another factor.
        /// </summary>
        internal static float FactorFor(int actor) => VoiceRegistry.TryGetFactor(actor, out float factor) ? factor : 1f;

        /// <summary>
        /// The voice is found by actor, since it outlives the avatar.
        /// </summary>
        internal static void SetFactor(int actor, PlayerAvatar avatar, float factor)
        {
            VoiceRegistry.SetFactor(actor, factor);
            PlayerVoice voice = VoiceRegistry.VoiceFor(actor);
            if (voice == null)
            {
                return;
            }

            try
            {
                ApplyVolumeRaw(voice, factor);
            }
            catch
            {
            }
        }

        internal static string DescribeFor(int actor)
        {
            PlayerVoice voice = VoiceRegistry.VoiceFor(actor);
            return $"found={voice != null} loudness={AmplitudeFor(actor):0.####} factor={FactorFor(actor):0.##}";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static float LoudnessRaw(PlayerVoice voice) => voice.loudness;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyVolumeRaw(PlayerVoice voice, float factor) => voice.volume = factor;
    }
}
