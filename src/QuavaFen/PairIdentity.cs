/*
 * Holds a fixed table of 64 unsigned 32-bit constants and a 32-bit rotate helper, and derives a
 * player's 64-bit pair identity from the SHA-256 digest of the platform ID.
 */
namespace QuavaFen
{
    internal static class PairIdentity
    {
        private static readonly uint[] K =
        {
            1116352408u, 1899447441u, 3049323471u, 3921009573u, 961987163u, 1508970993u, 2453635748u, 2870763221u,
            3624381080u, 310598401u, 607225278u, 1426881987u, 1925078388u, 2162078206u, 2614888103u, 3248222580u,
            3835390401u, 4022224774u, 264347078u, 604807628u, 770255983u, 1249150122u, 1555081692u, 1996064986u,
            2554220882u, 2821834349u, 2952996808u, 3210313671u, 3336571891u, 3584528711u, 113926993u, 338241895u,
            666307205u, 773529912u, 1294757372u, 1396182291u, 1695183700u, 1986661051u, 2177026350u, 2456956037u,
            2730485921u, 2820302411u, 3259730800u, 3345764771u, 3516065817u, 3600352804u, 4094571909u, 275423344u,
            430227734u, 506948616u, 659060556u, 883997877u, 958139571u, 1322822218u, 1537002063u, 1747873779u,
            1955562222u, 2024104815u, 2227730452u, 2361852424u, 2428436474u, 2756734187u, 3204031479u, 3329325298u
        };

        /// <summary>
        /// Rotates x right by n bits, so bits leaving the low end reappear at the top;
        /// RotateRight(1, 1) = 0x80000000. C# masks uint shift counts to five bits, so n = 0 returns
        /// x unchanged.
        /// </summary>
        private static uint RotateRight(uint x, int n) => (x >> n) | (x << (32 - n));

        /// <summary>
        /// Returns the first 8 bytes, big-endian, of the SHA-256 digest of the platform ID's UTF-8
        /// bytes.
        /// </summary>
        internal static ulong Key(string platformId)
        {
            byte[] data = System.Text.Encoding.UTF8.GetBytes(platformId ?? "");
            // Padding: a 0x80 byte, zeros up to 56 mod 64, then the bit length as 8 big-endian bytes.
            byte[] message = new byte[(data.Length + 72) / 64 * 64];
            System.Array.Copy(data, message, data.Length);
            message[data.Length] = 0x80;
            ulong bits = (ulong)data.Length * 8;
            for (int i = 0; i < 8; i++) message[message.Length - 1 - i] = (byte)(bits >> (8 * i));
            uint[] h = { 0x6a09e667, 0xbb67ae85, 0x3c6ef372, 0xa54ff53a, 0x510e527f, 0x9b05688c, 0x1f83d9ab, 0x5be0cd19 };
            uint[] w = new uint[64];
            for (int block = 0; block < message.Length; block += 64)
            {
                for (int t = 0; t < 16; t++)
                    w[t] = (uint)(message[block + 4 * t] << 24 | message[block + 4 * t + 1] << 16 | message[block + 4 * t + 2] << 8 | message[block + 4 * t + 3]);
                for (int t = 16; t < 64; t++)
                    w[t] = (RotateRight(w[t - 2], 17) ^ RotateRight(w[t - 2], 19) ^ (w[t - 2] >> 10)) + w[t - 7]
                        + (RotateRight(w[t - 15], 7) ^ RotateRight(w[t - 15], 18) ^ (w[t - 15] >> 3)) + w[t - 16];
                uint a = h[0], b = h[1], c = h[2], d = h[3], e = h[4], f = h[5], g = h[6], k = h[7];
                for (int t = 0; t < 64; t++)
                {
                    uint t1 = k + (RotateRight(e, 6) ^ RotateRight(e, 11) ^ RotateRight(e, 25)) + ((e & f) ^ (~e & g)) + K[t] + w[t];
                    uint t2 = (RotateRight(a, 2) ^ RotateRight(a, 13) ^ RotateRight(a, 22)) + ((a & b) ^ (a & c) ^ (b & c));
                    k = g; g = f; f = e; e = d + t1; d = c; c = b; b = a; a = t1 + t2;
                }
                h[0] += a; h[1] += b; h[2] += c; h[3] += d; h[4] += e; h[5] += f; h[6] += g; h[7] += k;
            }
            return (ulong)h[0] << 32 | h[1];
        }
    }
}
