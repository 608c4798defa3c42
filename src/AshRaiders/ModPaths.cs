using System;
using System.IO;
using System.Reflection;
using Godot;

namespace AshRaiders
{
    /// <summary>Where this build's own files live on disk.</summary>
    internal static class ModPaths
    {
        /// <summary>
        /// Caches the empty result as well, so a failed lookup is logged once and never retried.
        /// </summary>
        private static string _root;

        /// <summary>The mod folder, e.g. <c>.../mods/AshRaiders</c>, or empty when it cannot be told.</summary>
        internal static string Root()
        {
            if (_root != null) return _root;
            try
            {
                // Location can be empty when the assembly was loaded from bytes.
                string home = Assembly.GetExecutingAssembly().Location;
                if (!string.IsNullOrEmpty(home))
                {
                    // The dll sits one folder below the root.
                    string root = Path.GetDirectoryName(Path.GetDirectoryName(home));
                    if (root != null && Directory.Exists(root)) return _root = root;
                }
            }
            catch { }
            RaidersMod.Log("[icon] could not locate our own mod folder");
            return _root = "";
        }

        internal static string Texture(string file)
        {
            string root = Root();
            // An unknown root yields an empty path, never a relative one.
            return string.IsNullOrEmpty(root) ? "" : Path.Combine(root, "Textures", file);
        }

        /// <summary>Load a shipped texture from disk, or null when it is not there.</summary>
        internal static Texture2D LoadTexture(string file)
        {
            try
            {
                string path = Texture(file);
                if (string.IsNullOrEmpty(path) || !File.Exists(path)) return null;
                var image = Image.LoadFromFile(path);
                // Read straight from disk and wrapped in an ImageTexture, without going through
                // Godot's resource loader.
                return image == null ? null : ImageTexture.CreateFromImage(image);
            }
            catch (Exception e)
            {
                RaidersMod.Log($"[icon] load of {file} failed: {e.Message}");
                return null;
            }
        }
    }
}
