/*
 * Round-trips each packet type through NetSerializer, checking that GetSize equals the written
 * length and that every field comes back unchanged.
 */
using LabFusion.Network.Serialization;
using QuavaFen;
using Xunit;

public class PacketTests
{
    [Fact]
    public void PairPacketSizeMatchesItsBytesAndEveryFieldRoundTrips()
    {
        // Every field gets a distinct non-default value with distinct bytes, so a dropped, swapped
        // or reordered field changes the result.
        var sent = new PairPacket
        {
            Version = 2, Kind = 3, Seat = 1, Mask = 0xA5, Entity = 0xBEEF,
            Nonce = 0x0102030405060708, Token = 0x1112131415161718, Actor = 0x2122232425262728, Creator = 0xF1F2F3F4F5F6F7F8,
        };
        byte[] bytes = NetSerializer.Write(sent);
        // The declared size must equal the number of bytes Write produced.
        Assert.Equal(sent.GetSize(), bytes.Length);
        var got = NetSerializer.Read<PairPacket>(bytes);
        Assert.Equal((sent.Version, sent.Kind, sent.Seat, sent.Mask, sent.Entity), (got.Version, got.Kind, got.Seat, got.Mask, got.Entity));
        Assert.Equal((sent.Nonce, sent.Token, sent.Actor, sent.Creator), (got.Nonce, got.Token, got.Actor, got.Creator));
    }

    [Fact]
    public void FitPacketSizeMatchesItsBytesAndEveryFieldRoundTrips()
    {
        // Scale 1.25 is exactly representable as a float, so exact equality after the round trip
        // holds.
        var sent = new FitPacket
        {
            Version = 2, Kind = 1, Seat = 1, Entity = 0xBEEF, Scale = 1.25f,
            Nonce = 0x0102030405060708, Token = 0x1112131415161718, Actor = 0x2122232425262728, Creator = 0xF1F2F3F4F5F6F7F8,
        };
        byte[] bytes = NetSerializer.Write(sent);
        Assert.Equal(sent.GetSize(), bytes.Length);
        var got = NetSerializer.Read<FitPacket>(bytes);
        Assert.Equal((sent.Version, sent.Kind, sent.Seat, sent.Entity, sent.Scale), (got.Version, got.Kind, got.Seat, got.Entity, got.Scale));
        Assert.Equal((sent.Nonce, sent.Token, sent.Actor, sent.Creator), (got.Nonce, got.Token, got.Actor, got.Creator));
    }
}
