// Stand-in for Unity UI (UnityEngine.UI) and Unity's SceneManagement: graphics hold their colour and
// draw nothing; the CanvasScaler works out the canvas scale from the screen size.
using System;

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;

        public bool raycastTarget { get; set; } = true;

        public RectTransform rectTransform => (RectTransform)transform;
    }

    public sealed class Image : Graphic
    {
    }

    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode
        {
            ConstantPixelSize,
            ScaleWithScreenSize
        }

        public ScaleMode uiScaleMode { get; set; }

        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);

        public float matchWidthOrHeight { get; set; }

        /// <summary>
        /// Blends the width and height ratios in log space, so a match of 1 follows the height.
        /// </summary>
        internal float ScaleFor(int width, int height)
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize)
            {
                return 1f;
            }

            double logWidth = Math.Log2(width / referenceResolution.x);
            double logHeight = Math.Log2(height / referenceResolution.y);
            return (float)Math.Pow(2, logWidth + (logHeight - logWidth) * matchWidthOrHeight);
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; set; }
    }

    public static class SceneManager
    {
        public static Scene activeScene;

        public static Scene GetActiveScene() => activeScene;
    }
}
