/*
 * Keeps seat-lease and cleanup timing for one two-seat pose (seats 0 and 1), with all times
 * supplied by the caller in seconds. A claim or observed hold reserves a seat for 8 seconds, and
 * one actor can't hold both seats. An empty pose becomes due for removal 2 seconds after emptying
 * if it was ever occupied, otherwise 60 seconds after creation. At most 3 removal sends are
 * allowed, spaced 3 seconds apart, and joins are refused once the first is sent.
 */
namespace QuavaFen
{
    public sealed class PairRules
    {
        public bool Used { get; private set; }
        public int RemovalAttempts { get; private set; }
        public double RetryAt { get; private set; }
        public readonly ulong[] Holder = new ulong[2], Token = new ulong[2];
        public readonly double[] Until = new double[2];
        private readonly double _created;
        private double _emptySince = double.NaN;
        public PairRules(double created) { _created = created; }
        public bool Reserved(int seat, double now) => Holder[seat] != 0 && now < Until[seat];
        /// <summary>
        /// The sender must be the nonzero creator stated in the message. The first nonzero nonce is
        /// accepted while none is held, and afterwards only the same nonce.
        /// </summary>
        public static bool AcceptAnnouncement(ulong creator, ulong currentNonce, ulong sender, ulong statedCreator, ulong nonce)
            => creator != 0 && creator == sender && creator == statedCreator && nonce != 0 && (currentNonce == 0 || currentNonce == nonce);
        public static bool AcceptLease(ulong creator, ulong nonce, ulong statedCreator, ulong statedNonce)
            => creator != 0 && nonce != 0 && creator == statedCreator && nonce == statedNonce;
        public bool Claim(int seat, ulong actor, ulong token, double now, bool occupied, bool coordinatorAlive)
        {
            if (seat < 0 || seat > 1 || actor == 0 || token == 0 || !coordinatorAlive || occupied || RemovalAttempts != 0) return false;
            if (Reserved(1 - seat, now) && Holder[1 - seat] == actor) return false;
            // A repeat claim by the same actor and token returns true without extending the lease.
            if (Reserved(seat, now)) return Holder[seat] == actor && Token[seat] == token;
            Holder[seat] = actor; Token[seat] = token; Until[seat] = now + 8; _emptySince = double.NaN;
            return true;
        }
        public void ObserveHold(int seat, ulong actor, ulong token, double now)
        { Holder[seat] = actor; Token[seat] = token; Until[seat] = now + 8; _emptySince = double.NaN; }
        public void Release(int seat, ulong actor, ulong token)
        { if (Holder[seat] == actor && Token[seat] == token) { Holder[seat] = Token[seat] = 0; Until[seat] = 0; } }
        public bool CleanupDue(double now, bool occupiedA, bool occupiedB)
        {
            if (occupiedA || occupiedB) { Used = true; _emptySince = double.NaN; return false; }
            if (Reserved(0, now) || Reserved(1, now)) { _emptySince = double.NaN; return false; }
            if (double.IsNaN(_emptySince)) _emptySince = now;
            if (now < RetryAt || RemovalAttempts >= 3) return false;
            // If the pose was used and emptied at 10, now = 12 is due. If it was never used and
            // created at 0, now = 59 is not due.
            return Used ? now - _emptySince >= 2 : now - _created >= 60;
        }
        public void RemovalSent(double now) { RemovalAttempts++; RetryAt = now + 3; }
        public bool CanJoin => RemovalAttempts == 0;
    }
}
