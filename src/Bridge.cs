/*
 * Routes every panel query and action through one replaceable backend held in a static field, so
 * callers keep using Bridge's static methods while Select swaps what answers them. Until Select
 * runs, the private inert backend answers with zero, false, null or no effect, and passes names
 * through unchanged.
 */
using Photon.Realtime;
using UnityEngine;

namespace LoadingWidget
{
    // Stable surface between LoadingPanel and whichever backend is selected.
    // The default answers are deliberately inert: with no backend wired the
    // panel grants no role, kicks nobody and draws no head.
    internal static class Bridge
    {
        private static IPanelBackend active = new InertBackend();

        /// <summary>
        /// The reference is stored as given, so passing null makes every later forwarding call
        /// throw a NullReferenceException.
        /// </summary>
        internal static void Select(IPanelBackend backend) => active = backend;

        internal static int RoleTier(Player player) => active.RoleTier(player);
        internal static string SanitizeName(string name, string fallback = "Unknown") => active.SanitizeName(name, fallback);
        internal static bool CanKick(PlayerAvatar target) => active.CanKick(target);
        internal static bool CanKickActor(Player target) => active.CanKickActor(target);
        internal static void Kick(PlayerAvatar target, bool ban) => active.Kick(target, ban);
        internal static void KickGhost(Player ghost, bool ban) => active.KickGhost(ghost, ban);
        internal static RectTransform CreateHead(RectTransform parent, float size) => active.CreateHead(parent, size);
        internal static bool UpdateHead(RectTransform head, Player player, PlayerAvatar avatar, float loudness)
            => active.UpdateHead(head, player, avatar, loudness);

        private sealed class InertBackend : IPanelBackend
        {
            public int RoleTier(Player player) => 0;
            /// <summary>
            /// Picks the first non-null of name, fallback and the empty string without altering it;
            /// for example, SanitizeName(null, null) returns "".
            /// </summary>
            public string SanitizeName(string name, string fallback = "Unknown") => name ?? fallback ?? "";
            public bool CanKick(PlayerAvatar target) => false;
            public bool CanKickActor(Player target) => false;
            public void Kick(PlayerAvatar target, bool ban) { }
            public void KickGhost(Player ghost, bool ban) { }
            public RectTransform CreateHead(RectTransform parent, float size) => null;
            public bool UpdateHead(RectTransform head, Player player, PlayerAvatar avatar, float loudness) => false;
        }
    }
}
