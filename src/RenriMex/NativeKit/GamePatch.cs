using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace RenriMex.NativeKit
{
    /// <summary>
    /// Marks a patch class with the game member it hooks, instead of calling
    /// Harmony directly. <see cref="GamePatches.Apply"/> reads these.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = true)]
    internal sealed class GamePatchAttribute : Attribute
    {
        /// <summary>
        /// The game type that declares the hooked member.
        /// </summary>
        public Type Type { get; }
        public string Member { get; }
        /// <summary>Null for a getter, setter, or anything without overloads.</summary>
        public Type[] Args { get; }
        public GamePatchKind Kind { get; }

        /// <summary>
        /// Leaves Type, Member and Args null and Kind at its default value.
        /// </summary>
        public GamePatchAttribute() { }
        public GamePatchAttribute(Type type, string member)
            : this(type, member, null, GamePatchKind.Method) { }
        public GamePatchAttribute(Type type, string member, Type[] args)
            : this(type, member, args, GamePatchKind.Method) { }
        public GamePatchAttribute(Type type, string member, GamePatchKind kind)
            : this(type, member, null, kind) { }
        public GamePatchAttribute(Type type, string member, Type[] args, GamePatchKind kind)
        { Type = type; Member = member; Args = args; Kind = kind; }
    }

    /// <summary>
    /// The loader's own HarmonyLib.Harmony, driven entirely by reflection.
    /// </summary>
    internal sealed class LoaderCopy
    {
        /// <summary>
        /// An instance of the loader's Harmony type, built with the mod id.
        /// </summary>
        private readonly object _harmony;
        /// <summary>
        /// The loader's HarmonyMethod type, used to wrap each patch method before handing it over.
        /// </summary>
        private readonly Type _method;
        private readonly MethodInfo _patch;

        private LoaderCopy(object harmony, Type method, MethodInfo patch)
        { _harmony = harmony; _method = method; _patch = patch; }

        /// <summary>The loader's Harmony runtime, or null if the hub is absent.</summary>
        internal static LoaderCopy TryCreate(string id)
        {
            try
            {
                var asm = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => a.GetName().Name == "AshHarmony");
                var cls = asm?.GetType("HarmonyLib.Harmony", false);
                var meth = asm?.GetType("HarmonyLib.HarmonyMethod", false);
                // When the name resolves to the bundled Harmony itself, there is no separate copy
                // to drive.
                if (cls == null || meth == null || cls == typeof(Harmony)) return null;
                // Match on the MethodBase being first and a minimum count rather
                // than an exact signature.
                var patch = cls.GetMethods().FirstOrDefault(m =>
                    m.Name == "Patch"
                    && m.GetParameters().Length >= 5
                    && m.GetParameters()[0].ParameterType == typeof(System.Reflection.MethodBase));
                if (patch == null) return null;
                // The loader's Harmony is constructed from the id string alone.
                return new LoaderCopy(Activator.CreateInstance(cls, new object[] { id }), meth, patch);
            }
            catch { return null; }
        }

        internal void Patch(MethodBase original, MethodInfo[] methods)
        {
            // Sized to the loader's Patch overload, so any parameters past the fifth are passed as
            // null.
            var args = new object[_patch.GetParameters().Length];
            args[0] = original;
            // methods needs at least four entries. They go into parameters 1 to 4 in order, and a
            // null entry stays null rather than being wrapped.
            for (int i = 0; i < 4; i++)
                args[i + 1] = methods[i] == null ? null : Activator.CreateInstance(_method, new object[] { methods[i] });
            try { _patch.Invoke(_harmony, args); }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
        }

        /// <summary>
        /// Whether a patch method's signature names a type from the bundled
        /// Harmony assembly.
        /// </summary>
        internal static bool TouchesOwnHarmony(MethodInfo m)
        {
            var own = typeof(Harmony).Assembly;
            if (m == null) return false;
            // A null method counts as not touching the bundled Harmony.
            return Touches(m.ReturnType) || m.GetParameters().Any(p => Touches(p.ParameterType));

            bool Touches(Type t)
            {
                if (t == null) return false;
                // Arrays, by-ref and pointer types are judged by their element type.
                if (t.HasElementType) return Touches(t.GetElementType());
                // A generic type counts if any of its type arguments comes from the bundled
                // assembly, e.g. List<Harmony>.
                if (t.IsGenericType && t.GetGenericArguments().Any(Touches)) return true;
                return t.Assembly == own;
            }
        }
    }

    /// <summary>
    /// Applies every [GamePatch] class of an assembly: the game member named by each attribute gets
    /// the class's static Prefix, Postfix, Transpiler and Finalizer.
    /// </summary>
    internal static class GamePatches
    {
        private const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        /// <summary>
        /// Patches through the loader's copy of Harmony when it is there and no patch method names
        /// a type of the bundled Harmony; else through <paramref name="harmony"/>.
        /// </summary>
        internal static void Apply(Harmony harmony, Assembly assembly)
        {
            var loader = LoaderCopy.TryCreate(harmony.Id);
            foreach (var cls in assembly.GetTypes())
            {
                foreach (var patch in cls.GetCustomAttributes<GamePatchAttribute>(false))
                {
                    string name = $"{patch.Type?.FullName}.{patch.Member} ({patch.Kind})";
                    MethodBase original;
                    try { original = Find(patch); }
                    catch (Exception e) { throw new GamePatchException("could not find " + name, e); }
                    if (original == null) throw new GamePatchException(name + " is not there", null);
                    var methods = new[] { "Prefix", "Postfix", "Transpiler", "Finalizer" }
                        .Select(m => cls.GetMethod(m, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)).ToArray();
                    try
                    {
                        if (loader != null && !methods.Any(LoaderCopy.TouchesOwnHarmony)) loader.Patch(original, methods);
                        else harmony.Patch(original, Wrap(methods[0]), Wrap(methods[1]), Wrap(methods[2]), Wrap(methods[3]));
                    }
                    catch (Exception e) { throw new GamePatchException("could not patch " + name, e); }
                }
            }
        }

        private static MethodBase Find(GamePatchAttribute patch)
        {
            switch (patch.Kind)
            {
                case GamePatchKind.Getter: return patch.Type.GetProperty(patch.Member, All)?.GetGetMethod(true);
                case GamePatchKind.Setter: return patch.Type.GetProperty(patch.Member, All)?.GetSetMethod(true);
                case GamePatchKind.Constructor:
                    return patch.Type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, patch.Args ?? Type.EmptyTypes, null);
                default:
                    return patch.Args == null ? patch.Type.GetMethod(patch.Member, All) : patch.Type.GetMethod(patch.Member, All, null, patch.Args, null);
            }
        }

        private static HarmonyMethod Wrap(MethodInfo m) => m == null ? null : new HarmonyMethod(m);
    }

    /// <summary>
    /// Patching could not proceed.
    /// </summary>
    internal sealed class GamePatchException : Exception
    {
        public GamePatchException(string message, Exception inner) : base(message, inner) { }
    }
}
