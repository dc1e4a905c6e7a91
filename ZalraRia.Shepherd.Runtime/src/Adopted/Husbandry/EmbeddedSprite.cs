/*
 * Turns a PNG stored as a manifest resource in an assembly into a centered Unity sprite. Read
 * copies the resource stream into a byte array, and Decode hands it to ImageConversion.LoadImage
 * through reflection. A missing resource or a failed decode destroys the texture and returns null.
 */
using System.IO;
using System.Reflection;
using UnityEngine;

namespace ZalraRia.Shepherd.Runtime.Adopted.Husbandry
{
    public static class EmbeddedSprite
    {
        public static Sprite Load(Assembly assembly, string resource, string spriteName)
        {
            byte[] png = Read(assembly, resource);
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the image.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                filterMode = FilterMode.Trilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            if (png == null || !Decode(texture, png))
            {
                Object.Destroy(texture);
                return null;
            }

            var sprite = Sprite.Create(texture,
                new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = spriteName;
            return sprite;
        }

        private static bool Decode(Texture2D texture, byte[] png)
        {
            var image = System.Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
            var method = image?.GetMethod("LoadImage",
                new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            // The final true asks LoadImage to make the texture non-readable after upload; if the
            // type or method is not found, this returns false.
            return method != null && (bool)method.Invoke(null, new object[] { texture, png, true });
        }

        private static byte[] Read(Assembly assembly, string resource)
        {
            using Stream stream = assembly.GetManifestResourceStream(resource);
            if (stream == null) return null;
            using var memory = new MemoryStream();
            stream.CopyTo(memory);
            return memory.ToArray();
        }
    }
}
