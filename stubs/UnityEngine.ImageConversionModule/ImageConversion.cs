// Stand-in for Unity's ImageConversion (UnityEngine.ImageConversionModule): decodes PNG data with StbImageSharp.
using StbImageSharp;

namespace UnityEngine
{
    public static class ImageConversion
    {
        /// <summary>Resizes <paramref name="tex"/> to the image and stores its pixels; false on bad data.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            ImageResult image;
            try { image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha); }
            catch (System.Exception) { return false; }
            int w = image.Width, h = image.Height;
            var pixels = new Color32[w * h];
            // Image rows start at the top; texture row 0 is the bottom one.
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.Reinitialize(w, h);
            tex.SetPixels32(pixels);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }
}
