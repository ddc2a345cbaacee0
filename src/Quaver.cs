using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TALTATO.TotemOfSongs
{
    // The note picture, read once from the embedded quaver.png. Only its alpha is kept as a mask, and each
    // texture made from it is the mask tinted with one colour.
    internal static class Quaver
    {
        private const string Resource = "quaver.png";

        // Every texture made so far, one per colour, size and mipmap setting.
        private static readonly Dictionary<string, Texture2D> s_made = new Dictionary<string, Texture2D>();

        // The alpha channel of the picture, row by row, and the length of one side of it.
        private static float[] s_mask;
        private static int s_maskSize;
        private static bool s_tried;

        /// <returns>
        /// A square texture of the note in the given colour. Null when the picture could not be read
        /// or its size is not a multiple of the one asked for.
        /// </returns>
        internal static Texture2D Texture(Color32 colour, int size, bool mipmaps)
        {
            // The key leaves out the colour's alpha, so two colours differing only in alpha share
            // one texture.
            string key = colour.r + "," + colour.g + "," + colour.b + ":" + size + (mipmaps ? "m" : "");
            Texture2D made;
            // A cached texture destroyed by Unity compares equal to null and is made again.
            if (s_made.TryGetValue(key, out made) && made != null)
            {
                return made;
            }
            // Only whole blocks are averaged: with a 256-pixel picture, 64 gives blocks of 4 by 4,
            // while 100 gives null.
            if (!Mask() || size <= 0 || s_maskSize % size != 0)
            {
                return null;
            }

            // Every texel is the average of the block of the picture's own pixels it covers.
            int step = s_maskSize / size;
            made = new Texture2D(size, size, TextureFormat.ARGB32, mipmaps, false);
            made.name = "TALTATO_Quaver";
            made.wrapMode = TextureWrapMode.Clamp;
            made.filterMode = FilterMode.Point;

            Color32[] pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float sum = 0f;
                    for (int v = 0; v < step; v++)
                    {
                        for (int u = 0; u < step; u++)
                        {
                            sum += s_mask[(y * step + v) * s_maskSize + x * step + u];
                        }
                    }
                    float alpha = sum / (step * step);
                    // The colour is premultiplied by coverage, so a half-covered texel of (58,
                    // 182, 208) becomes about (29, 91, 104, 127).
                    pixels[y * size + x] = new Color32((byte)(colour.r * alpha), (byte)(colour.g * alpha),
                        (byte)(colour.b * alpha), (byte)(255f * alpha));
                }
            }
            made.SetPixels32(pixels);
            // Passing false leaves the texture readable, so its pixels stay in memory alongside
            // the uploaded copy.
            made.Apply(mipmaps, false);

            s_made[key] = made;
            return made;
        }

        private static bool Mask()
        {
            if (s_mask != null)
            {
                return true;
            }
            if (s_tried)
            {
                return false;
            }
            // Set before reading, so a failed read is tried only once and every later call returns
            // false at once.
            s_tried = true;

            Texture2D png = null;
            try
            {
                byte[] bytes;
                using (Stream stream = typeof(Quaver).Assembly.GetManifestResourceStream(Resource))
                {
                    if (stream == null)
                    {
                        throw new FileNotFoundException("quaver.png not embedded");
                    }
                    bytes = new byte[stream.Length];
                    int read = 0;
                    // A single Read may return fewer bytes than asked, so reading goes on until
                    // the buffer is full.
                    while (read < bytes.Length)
                    {
                        read += stream.Read(bytes, read, bytes.Length - read);
                    }
                }

                png = new Texture2D(2, 2, TextureFormat.ARGB32, false, false);
                // LoadImage resizes the 2 by 2 placeholder to the picture's own size; only a
                // square picture fits the one side length kept.
                if (!ImageConversion.LoadImage(png, bytes) || png.width != png.height)
                {
                    throw new InvalidDataException("quaver.png unreadable");
                }
                Color32[] pixels = png.GetPixels32();
                float[] mask = new float[pixels.Length];
                for (int i = 0; i < pixels.Length; i++)
                {
                    mask[i] = pixels[i].a / 255f;
                }

                // Set only after the whole mask is built, so a failure leaves both fields as they
                // were.
                s_maskSize = png.width;
                s_mask = mask;
                return true;
            }
            catch (Exception e)
            {
                if (Plugin.Instance != null)
                {
                    Plugin.Instance.Warn("quaver", e);
                }
                return false;
            }
            finally
            {
                if (png != null)
                {
                    // The decoded picture is only needed for its alpha, so it is destroyed on
                    // every path.
                    UnityEngine.Object.Destroy(png);
                }
            }
        }
    }
}
