/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: a 1280 x 720
 * scaled 16:9 screen that records custom-sprite draws instead of rendering them.
 */
using System.Drawing;
using System.IO;

namespace GTA.UI
{
    public static class Screen
    {
        public static bool IsFadedIn { get; set; } = true;
        public static float ScaledWidth => 720f * AspectRatio;
        public static float AspectRatio => 16f / 9f;
    }

    /// <summary>
    /// A sprite drawn from an image file, which must exist.
    /// </summary>
    public sealed class CustomSprite
    {
        public CustomSprite(string filename, SizeF size, PointF position, Color color, float rotation, bool centered)
        {
            if (!File.Exists(filename))
            {
                throw new FileNotFoundException("Sprite file not found", filename);
            }

            Filename = filename;
            Size = size;
            Position = position;
            Color = color;
        }

        public string Filename { get; }
        public SizeF Size { get; set; }
        public PointF Position { get; set; }
        public Color Color { get; set; }

        public void ScaledDraw()
        {
            ScriptHost.SpriteDraws.Add(new SpriteDraw(Filename, Position, Size, Color));
        }
    }

    /// <summary>
    /// One custom sprite drawn this frame.
    /// </summary>
    public sealed class SpriteDraw
    {
        internal SpriteDraw(string filename, PointF position, SizeF size, Color color)
        {
            Filename = filename;
            Position = position;
            Size = size;
            Color = color;
        }

        public string Filename { get; }
        public PointF Position { get; }
        public SizeF Size { get; }
        public Color Color { get; }
    }
}
