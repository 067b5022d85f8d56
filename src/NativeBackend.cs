using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace LoadingWidget
{
    /// <summary>
    /// The backend Plugin selects: roles, names, kicks and heads from the game itself.
    /// </summary>
    internal sealed class NativeBackend : IPanelBackend
    {
        /// <summary>
        /// The game has no roles but the host, so tiers 1 and 2 are never granted.
        /// </summary>
        private const int HostTier = 3;
        private const float TalkGrowth = 0.2f;

        /// <summary>
        /// Rich-text tags, which would let a name restyle the panel.
        /// </summary>
        private static readonly Regex Tags = new Regex("<[^>]*>");

        public int RoleTier(Player player)
        {
            Player master = PhotonNetwork.MasterClient;
            return player != null && master != null && player.ActorNumber == master.ActorNumber ? HostTier : 0;
        }

        /// <summary>
        /// Never returns null: a name that is null or empty once cleaned gives the fallback, and a
        /// null fallback an empty string.
        /// </summary>
        public string SanitizeName(string name, string fallback = "Unknown")
        {
            string clean = name == null ? "" : Tags.Replace(name, "").Trim();
            return clean.Length > 0 ? clean : fallback ?? "";
        }

        public bool CanKick(PlayerAvatar target)
        {
            try
            {
                return CanKickActor(OwnerRaw(target));
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the host kicks, and never itself.
        /// </summary>
        public bool CanKickActor(Player target) => target != null && !target.IsLocal && PhotonNetwork.IsMasterClient;

        public void Kick(PlayerAvatar target, bool ban)
        {
            try
            {
                KickRaw(target, ban);
            }
            catch (Exception ex)
            {
                Plugin.Logger.LogWarning("Kick failed: " + ex);
            }
        }

        /// <summary>
        /// A player with no avatar is unknown to the game's kick, so Photon removes them; a ban
        /// still goes on the game's ban list.
        /// </summary>
        public void KickGhost(Player ghost, bool ban)
        {
            if (ban)
            {
                try
                {
                    AddToBanListRaw(ghost);
                }
                catch (Exception ex)
                {
                    Plugin.Logger.LogWarning("Ban list failed: " + ex);
                }
            }

            PhotonNetwork.CloseConnection(ghost);
        }

        public RectTransform CreateHead(RectTransform parent, float size)
        {
            var go = new GameObject("Head");
            go.transform.SetParent(parent, false);
            var rect = go.AddComponent<RectTransform>();
            rect.sizeDelta = new Vector2(size, size);
            go.AddComponent<Image>().raycastTarget = false;
            return rect;
        }

        /// <summary>
        /// Tinted with the player's colour and swelling a little as they talk; false without an
        /// avatar, so the row shows the role icon instead.
        /// </summary>
        public bool UpdateHead(RectTransform head, Player player, PlayerAvatar avatar, float loudness)
        {
            if (avatar == null)
            {
                return false;
            }

            try
            {
                head.GetComponent<Image>().color = ColorRaw(avatar);
            }
            catch
            {
                return false;
            }

            head.localScale = Vector3.one * (1f + TalkGrowth * Mathf.Clamp01(loudness * LoadingPanel.LoudnessScale));
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Player OwnerRaw(PlayerAvatar avatar) => avatar.photonView.Owner;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void KickRaw(PlayerAvatar avatar, bool ban)
        {
            if (ban)
            {
                NetworkManager.instance.BanPlayer(avatar);
            }
            else
            {
                NetworkManager.instance.KickPlayer(avatar);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void AddToBanListRaw(Player player) => NetworkManager.instance.AddToBanList(player.UserId);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Color ColorRaw(PlayerAvatar avatar) => avatar.playerColor;
    }
}
