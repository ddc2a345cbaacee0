/*
 * Makes greyscale copies of Unity textures and sprites and caches them by source instance and
 * settings. Grey copies pixels back from the GPU through Readable, sets each pixel to one grey
 * level and uploads the result. GreySprite builds a new sprite over Grey's texture, keeping the
 * source's rect, pivot and border. SavePng also reads through Readable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace TALTATO.TotemOfSongs
{
    internal static class Textures
    {
        internal static Texture2D Grey(Texture src, bool luma, float lift = 0f)
        {
            if (src == null) return null;
            string key = src.GetInstanceID() + (luma ? ":l:" : ":b:") + lift;
            if (s_grey.TryGetValue(key, out Texture2D tex)) return tex;
            // A null placeholder is stored before the work starts, so a failed conversion stays
            // cached as null and is not retried.
            s_grey[key] = null;
            try
            {
                tex = Readable(src);
                Color32[] pix = tex.GetPixels32();
                for (int i = 0; i < pix.Length; i++)
                {
                    // luma for real art; max-channel for 1-pixel flat fills.
                    float v = luma
                        ? 0.299f * pix[i].r + 0.587f * pix[i].g + 0.114f * pix[i].b
                        : Math.Max(pix[i].r, Math.Max(pix[i].g, pix[i].b));
                    // lift pulls every channel toward white in proportion to
                    // how dark it is: a shade sits visibly on its black bg.
                    v += (255f - v) * lift;
                    // The cast truncates: v = 100 with lift 0.5 becomes 177.5, stored as 177.
                    // Clamp keeps lifts outside 0 to 1 within byte range.
                    byte b = (byte)Mathf.Clamp(v, 0f, 255f);
                    pix[i] = new Color32(b, b, b, pix[i].a);
                }
                tex.SetPixels32(pix);
                // Rebuilds mipmaps and drops the CPU copy, so the cached texture can no longer be
                // read back with GetPixels.
                tex.Apply(true, true);
                tex.name = src.name + "_taltato_grey";
                tex.filterMode = src.filterMode;
                tex.wrapMode = src.wrapMode;
                s_grey[key] = tex;
            }
            catch (Exception e) { tex = null; if (Plugin.Instance != null) Plugin.Instance.Warn("grey texture", e); }
            return tex;
        }

        // Pulls the pixels through the GPU and returns a CPU-readable copy at
        // the texture's own size. Safe on non-readable textures.
        private static Texture2D Readable(Texture src)
        {
            // The caller's render target is saved and restored in finally, so a Blit failure
            // leaves rendering state unchanged.
            var prev = RenderTexture.active;
            RenderTexture rt = null;
            try
            {
                rt = RenderTexture.GetTemporary(src.width, src.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(src, rt);
                RenderTexture.active = rt;
                var tex = new Texture2D(src.width, src.height, TextureFormat.RGBA32, true, false);
                // Copies from the active RenderTexture into the CPU-side pixels. Apply is left to
                // the caller.
                tex.ReadPixels(new Rect(0, 0, src.width, src.height), 0, 0);
                return tex;
            }
            finally
            {
                RenderTexture.active = prev;
                if (rt != null) RenderTexture.ReleaseTemporary(rt);
            }
        }

        internal static void SavePng(Texture src, string path)
        {
            // The temporary copy is destroyed even if the write throws.
            Texture2D tex = Readable(src);
            try { File.WriteAllBytes(path, tex.EncodeToPNG()); }
            finally { UnityEngine.Object.Destroy(tex); }
        }

        internal static Sprite GreySprite(Sprite s, float lift)
        {
            if (s == null) return null;
            // No luma flag in the key because this path always uses luma.
            string key = s.GetInstanceID() + ":" + lift;
            if (s_sprites.TryGetValue(key, out Sprite spr)) return spr;
            s_sprites[key] = null;
            try
            {
                Texture2D tex = Grey(s.texture, true, lift);
                // The null placeholder stays cached, so this sprite is not retried.
                if (tex == null) return null;
                Rect r = s.packed ? s.textureRect : s.rect;
                // The pivot is normalised by rect size: pivot (16, 8) in a 32×32 rect gives (0.5,
                // 0.25).
                spr = Sprite.Create(tex, r,
                    new Vector2(s.pivot.x / s.rect.width, s.pivot.y / s.rect.height),
                    s.pixelsPerUnit, 0u, SpriteMeshType.FullRect, s.border);
                spr.name = s.name + "_taltato_grey";
                s_sprites[key] = spr;
            }
            catch (Exception e) { spr = null; if (Plugin.Instance != null) Plugin.Instance.Warn("grey sprite", e); }
            return spr;
        }

        private static readonly Dictionary<string, Texture2D> s_grey = new Dictionary<string, Texture2D>();
        private static readonly Dictionary<string, Sprite> s_sprites = new Dictionary<string, Sprite>();
    }
}
