/*
 * Defines the two fixed-layout packets for seat claims and avatar size, the module handlers that
 * read and filter them, and two Harmony patches into game and LabFusion code. Incoming messages
 * must have a sender, must not be server-handled, must be version 1 and must have an in-range
 * kind. They are then queued on PosesTestMod.PairOwner rather than acted on inline, and dropped
 * when that owner is null. Every callback runs inside PairSafety.Run with PairWarning as the
 * reporter.
 */
using HarmonyLib;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Modules;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;

namespace QuavaFen
{
    public sealed class PairPacket : INetSerializable
    {
        /// <summary>
        /// Size check for GetSize: four bytes, one ushort and four ulongs give 4 + 2 + 32 = 38.
        /// </summary>
        public byte Version = 1, Kind, Seat, Mask;
        public ushort Entity;
        public ulong Nonce, Token, Actor, Creator;
        public int? GetSize() => 38;
        /// <summary>
        /// The call order here is the wire order, and reader and writer share this method, so
        /// reordering or adding a field changes the format and GetSize.
        /// </summary>
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Version); s.SerializeValue(ref Kind);
            s.SerializeValue(ref Entity); s.SerializeValue(ref Nonce);
            s.SerializeValue(ref Token); s.SerializeValue(ref Actor);
            s.SerializeValue(ref Creator); s.SerializeValue(ref Seat); s.SerializeValue(ref Mask);
        }
    }

    public sealed class FitPacket : INetSerializable
    {
        public byte Version = 1, Kind, Seat;
        public ushort Entity;
        public ulong Nonce, Token, Actor, Creator;
        public float Scale = 1f;
        /// <summary>
        /// Three bytes, one ushort, four ulongs and one float give 3 + 2 + 32 + 4 = 41.
        /// </summary>
        public int? GetSize() => 41;
        public void Serialize(INetSerializer s)
        {
            s.SerializeValue(ref Version); s.SerializeValue(ref Kind);
            s.SerializeValue(ref Entity); s.SerializeValue(ref Nonce);
            s.SerializeValue(ref Token); s.SerializeValue(ref Actor);
            s.SerializeValue(ref Creator); s.SerializeValue(ref Seat); s.SerializeValue(ref Scale);
        }
    }

    public sealed class SimplePosesPairMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            PairSafety.Run("module message", () =>
            {
            if (!received.Sender.HasValue || received.IsServerHandled) return;
            var p = received.ReadData<PairPacket>();
            // Only kinds 0 to 6 pass; anything else is dropped silently.
            if (p.Version != 1 || p.Kind > 6) return;
            PosesTestMod.PairOwner?.EnqueuePairMessage(p, received.Sender.Value);
            }, PosesTestMod.PairWarning);
        }
    }

    public sealed class SimplePosesFitMessage : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            PairSafety.Run("fit module message", () =>
            {
                if (!received.Sender.HasValue || received.IsServerHandled) return;
                var p = received.ReadData<FitPacket>();
                // Besides kinds 0 to 2, the scale must be finite and above zero; NaN, infinity, 0
                // and negative values are dropped.
                if (p.Version != 1 || p.Kind > 2 || !FitRules.Valid(p.Scale)) return;
                PosesTestMod.PairOwner?.EnqueueFitMessage(p, received.Sender.Value);
            }, PosesTestMod.PairWarning);
        }
    }

    [HarmonyPatch(typeof(Seat), "OnTriggerStay")]
    internal static class PairedAutoSeatPatch
    {
        /// <summary>
        /// Harmony skips Seat.OnTriggerStay whenever this prefix returns false. The decision comes
        /// from PairSafety.AllowOriginal given the paired-seat test.
        /// </summary>
        private static bool Prefix(Seat __instance) => PairSafety.AllowOriginal(() => PosesTestMod.IsPairedSeat(__instance), PosesTestMod.PairWarning);
    }

    [HarmonyPatch(typeof(LabFusion.Network.SpawnResponseMessage), "OnSpawnFinished")]
    internal static class PairSpawnIdentityPatch
    {
        private static void Postfix(SpawnResponseData data, Poolee poolee)
        {
            PairSafety.Run("spawn postfix", () =>
            {
                // Runs after LabFusion finishes a spawn and reports the spawned poolee with its
                // owner and entity IDs, skipping a destroyed poolee or missing data.
                if (poolee && data != null) PosesTestMod.PairOwner?.ObservePairSpawn(poolee, data.OwnerID, data.EntityID);
            }, PosesTestMod.PairWarning);
        }
    }
}
