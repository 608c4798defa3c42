/*
 * Tests the mod's support kit. They cover how GamePatches applies attribute-declared Harmony
 * postfixes and rejects a member that does not exist, how DelegateHost forwards calls to a table
 * of hub delegates, how a published capability is cached, refreshed and replaced by its fallback,
 * and how event delivery carries on past a subscriber that throws. Most tests first bring the game
 * up through the Game helpers, so the mod's own patches and its Companion.Host are in place before
 * anything is checked.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Ascent.Worlds;
using HarmonyLib;
using RenriMex.NativeKit;
using Xunit;

namespace RenriMex.Raiders.Tests
{
    public class Kit
    {
        [Fact]
        public void GamePatchesAppliesTheKitsPatchesAndRefusesAMemberThatIsNotThere()
        {
            Game.Start();
            // Starting the game has to leave a postfix owned by "renrimex.raiders" on each of
            // World.Tick, Save and Load.
            foreach (string member in new[] { "Tick", "Save", "Load" })
                Assert.Contains(Harmony.GetPatchInfo(typeof(World).GetMethod(member)).Postfixes, p => p.owner == "renrimex.raiders");
            // Named as the tests are, so that the mod's internal GamePatchAttribute is visible to it.
            var patches = AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("RenriMex.Raiders.Tests"), AssemblyBuilderAccess.Run);
            // Abstract plus sealed is how a static class looks in IL, matching the shape of the
            // real patch classes. The attribute added next targets World.Missing, a method World
            // does not have.
            TypeBuilder type = patches.DefineDynamicModule("Patches").DefineType("Missing", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
            // Uses the (Type, string) constructor, the same overload the named-member patches
            // below use.
            type.SetCustomAttribute(new CustomAttributeBuilder(typeof(GamePatchAttribute).GetConstructor(new[] { typeof(Type), typeof(string) }), new object[] { typeof(World), "Missing" }));
            Assembly created = type.CreateType().Assembly;
            // Applying the assembly must throw GamePatchException, and its message must name the
            // full path of the member it could not find.
            var e = Assert.Throws<GamePatchException>(() => GamePatches.Apply(new Harmony("tests.missing"), created));
            Assert.Contains("Ascent.Worlds.World.Missing", e.Message);
        }

        /// <summary>
        /// Every member is NoInlining so calls reach the real method bodies, where Harmony's
        /// postfixes run; an inlined call would skip the patch.
        /// </summary>
        public class Target
        {
            public bool Made;
            [MethodImpl(MethodImplOptions.NoInlining)] public Target() { }
            public int Value { [MethodImpl(MethodImplOptions.NoInlining)] get => 1; }
            [MethodImpl(MethodImplOptions.NoInlining)] public int Twice(int x) => 2 * x;
            /// <summary>
            /// This string overload makes the overload patch choose by argument types; since it is
            /// left unpatched, Twice("x") stays 0.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)] public int Twice(string s) => 0;
        }

        /// <summary>
        /// The Getter kind patches the property's get accessor, turning Value's 1 into 10.
        /// </summary>
        [GamePatch(typeof(Target), nameof(Target.Value), GamePatchKind.Getter)]
        private static class GetterPatch { private static void Postfix(ref int __result) => __result = 10; }

        /// <summary>
        /// Only Twice(int) is patched: Twice(2) gives 4, and the postfix raises it to 5.
        /// </summary>
        [GamePatch(typeof(Target), nameof(Target.Twice), new[] { typeof(int) })]
        private static class OverloadPatch { private static void Postfix(ref int __result) => __result++; }

        /// <summary>
        /// A null member name with the Constructor kind patches the constructor, so every new
        /// Target comes out with Made set.
        /// </summary>
        [GamePatch(typeof(Target), null, GamePatchKind.Constructor)]
        private static class ConstructorPatch { private static void Postfix(Target __instance) => __instance.Made = true; }

        [Fact]
        public void GamePatchesFindsAGetterAConstructorAndAnOverloadByItsArgs()
        {
            Game.Start();
            // typeof(Starting).Assembly is this test assembly, so the nested patch classes above
            // are the ones applied.
            GamePatches.Apply(new Harmony("tests.kinds"), typeof(Starting).Assembly);
            var target = new Target();
            Assert.Equal((true, 10, 5, 0), (target.Made, target.Value, target.Twice(2), target.Twice("x")));
        }

        [Fact]
        public void DelegateHostHandsOnInFrameworkTypesAndLogsADelegateTheHubLacks()
        {
            var log = new List<string>();
            SaveLoad loaded = null;
            // The host is built from a name-to-delegate table plus a log sink. AddToggle is left
            // out on purpose.
            var host = new DelegateHost(new Dictionary<string, object>
            {
                ["TryQuery"] = new Func<string, string, int, object>((owner, name, version) => 0.5),
                ["RegisterSaveData"] = new Action<string, int, Func<string>, Action<bool, string>>((key, version, save, load) => load(true, save())),
            }, log.Add);
            // Calling a delegate the table lacks returns null and writes a log line naming it,
            // instead of throwing.
            Assert.Null(host.AddToggle("enabled", "Raids enabled", true));
            Assert.Contains(log, l => l.Contains("AddToggle"));
            // The hub's TryQuery returns 0.5, a double, so asking for a string fails and asking
            // for a double succeeds.
            Assert.False(host.TryQuery("o", "n", 1, out string _));
            Assert.True(host.TryQuery("o", "n", 1, out double value));
            // The hub's RegisterSaveData calls load(true, save()) at once, so loaded ends up with
            // Existed true and Data "14|10".
            host.RegisterSaveData("k", 1, () => "14|10", s => loaded = s);
            Assert.Equal((0.5, true, "14|10"), (value, loaded.Existed, loaded.Data));
        }
        [Fact]
        public void ACapabilityIsCachedUntilItsRefreshAndServesItsFallbackWhereProvideFailsOrIsRefused()
        {
            Game.NewGame();
            double next = 0.5;
            // The provider throws once next is above 2, and the validator v <= 1 refuses anything
            // above 1. Either way the query serves -1 until the next 10-tick refresh.
            Companion.Host.PublishCapability("companion", "share", 1, () => next > 2 ? throw new InvalidOperationException() : next, -1d, v => v <= 1, refreshEveryTicks: 10);
            Companion.Host.TryQuery("companion", "share", 1, out double first);
            var seen = new List<double> { first };
            // Trace of each round, cached value then refreshed value: 0.7 gives (0.5, 0.7); 1.5 is
            // refused, giving (0.7, -1); 3 makes the provider throw, giving (-1, -1). Together
            // with the first 0.5 this yields the expected seven values.
            foreach (double value in new[] { 0.7, 1.5, 3 })
            {
                next = value;
                Companion.Host.TryQuery("companion", "share", 1, out double cached);
                Game.Ticks(10);
                Companion.Host.TryQuery("companion", "share", 1, out double refreshed);
                seen.AddRange(new[] { cached, refreshed });
            }
            Assert.Equal(new[] { 0.5, 0.5, 0.7, 0.7, -1, -1, -1 }, seen);
            // The capability holds doubles, so asking for it as a string fails.
            Assert.False(Companion.Host.TryQuery("companion", "share", 1, out string _));
        }

        [Fact]
        public void ASubscriberThatThrowsDoesNotKeepAnEventFromTheOthers()
        {
            Game.Start();
            var got = new List<object>();
            // This first subscriber throws, yet the second one still receives the 7.
            Companion.Host.Subscribe("Ping", _ => throw new InvalidOperationException());
            Companion.Host.Subscribe("Ping", got.Add);
            Companion.Host.Emit("Ping", 7);
            Assert.Equal(new object[] { 7 }, got);
        }
    }
}
