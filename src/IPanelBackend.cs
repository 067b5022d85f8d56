using Photon.Realtime;
using UnityEngine;

namespace LoadingWidget
{
    /// <summary>
    /// What LoadingPanel asks of a backend through Bridge: roles, names, kicks and heads.
    /// </summary>
    internal interface IPanelBackend
    {
        int RoleTier(Player player);
        string SanitizeName(string name, string fallback = "Unknown");
        bool CanKick(PlayerAvatar target);
        bool CanKickActor(Player target);
        void Kick(PlayerAvatar target, bool ban);
        void KickGhost(Player ghost, bool ban);
        RectTransform CreateHead(RectTransform parent, float size);
        bool UpdateHead(RectTransform head, Player player, PlayerAvatar avatar, float loudness);
    }
}
