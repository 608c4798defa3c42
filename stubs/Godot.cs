/*
 * STAND-IN for the Godot engine (GodotSharp), which needs the native engine to run. Only what the
 * mod calls: vectors, the integer RandRange, and textures read from disk or from the game's own
 * res:// folder.
 */
using System;
using System.IO;

namespace Godot
{
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public static Vector3 Zero => new Vector3(0, 0, 0);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public struct Vector3I
    {
        public int X, Y, Z;
        public Vector3I(int x, int y, int z) { X = x; Y = y; Z = z; }
        public static Vector3I operator -(Vector3I a, Vector3I b) => new Vector3I(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public static class GD
    {
        /// <summary>A random integer from <paramref name="from"/> to <paramref name="to"/>, both included, in either order.</summary>
        public static int RandRange(int from, int to) => Random.Shared.Next(Math.Min(from, to), Math.Max(from, to) + 1);
    }

    public class Texture2D { }

    public sealed class Image
    {
        public byte[] Data { get; private set; }
        public static Image LoadFromFile(string path) => new Image { Data = File.ReadAllBytes(path) };
    }

    public sealed class ImageTexture : Texture2D
    {
        public Image Image { get; private set; }
        public static ImageTexture CreateFromImage(Image image) => new ImageTexture { Image = image };
    }

    public static class ResourceLoader
    {
        /// <summary>The game's folder that res:// paths point into.</summary>
        public static string ResourceRoot = AppContext.BaseDirectory;

        /// <summary>A texture from the game's res:// folder, or null when the file is not there.</summary>
        public static T Load<T>(string path) where T : class
        {
            string file = Path.Combine(ResourceRoot, path.Replace("res://", ""));
            return File.Exists(file) ? ImageTexture.CreateFromImage(Image.LoadFromFile(file)) as T : null;
        }
    }
}
