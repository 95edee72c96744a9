/*
 * Checks that PairIdentity.Key equals the first eight bytes of the SHA-256 digest of the ID's
 * UTF-8 bytes, read big-endian, for an empty, a typical and a two-block ID.
 */
using System.Security.Cryptography;
using System.Text;
using QuavaFen;
using Xunit;

public class IdentityTests
{
    [Theory]
    [InlineData("")]
    [InlineData("76561190000000001")]
    [InlineData("a platform ID that is longer than one 64-byte block of SHA-256 input, so it takes two")]
    public void KeyIsTheFirstEightBytesOfTheSha256Digest(string id)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(id));
        ulong expected = 0;
        for (int i = 0; i < 8; i++) expected = expected << 8 | digest[i];
        Assert.Equal(expected, PairIdentity.Key(id));
    }
}
