using UnityEngine;

namespace LoadingWidget
{
    /// <summary>
    /// The panel's colours in one place, so its buttons and states match the game's own menus.
    /// </summary>
    internal static class LoadingWidgetStyle
    {
        /// <summary>
        /// #FF8500, the game's accent; the header's loaded count uses it too.
        /// </summary>
        internal static readonly Color NativeAccent = new Color(1f, 0.522f, 0f);
        /// <summary>
        /// #F0736B, the danger colour of the header's STUCK mark.
        /// </summary>
        internal static readonly Color DangerText = new Color(0.941f, 0.451f, 0.42f);
        internal static readonly Color DangerTextHover = new Color(1f, 0.62f, 0.58f);

        internal static readonly Color NativeBtnIdle = new Color(0.85f, 0.85f, 0.85f);
        internal static readonly Color NativeBtnHover = NativeAccent;
        internal static readonly Color NativeBtnClick = Color.white;
        internal static readonly Color NativeHoverFill = new Color(1f, 1f, 1f, 0.08f);

        internal static readonly Color StateGenerating = new Color(1f, 0.82f, 0.35f);

        internal static readonly Color RoleNone = new Color(0.55f, 0.58f, 0.62f);
        internal static readonly Color RoleModUser = new Color(0.4f, 0.75f, 1f);
        internal static readonly Color RoleModerator = new Color(0.65f, 0.5f, 1f);
        internal static readonly Color RoleHost = NativeAccent;

        internal static readonly Color BarTrack = new Color(0.12f, 0.12f, 0.14f, 0.9f);
        internal static readonly Color SliderFill = new Color(0.45f, 0.5f, 0.56f);

        /// <summary>
        /// Green when quiet, yellow at half, red at full loudness, so a loud player stands out.
        /// </summary>
        internal static Color GetVolumeColor(float loudness)
        {
            float t = Mathf.Clamp01(loudness);
            return t < 0.5f
                ? new Color(t * 2f, 1f, 0f)
                : new Color(1f, 2f - t * 2f, 0f);
        }
    }
}
