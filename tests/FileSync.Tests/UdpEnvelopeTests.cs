/*
 * Checks SecureUdpProtocol's envelopes and UdpReplayCache. A protected packet carries its type,
 * payload, session id and sequence back out, and its share name can be read before any key is
 * looked up. A wrong key or any flipped bit makes it unreadable. Two envelopes built from the same
 * input differ, and the cache refuses one it has already accepted. IsStrongKey turns down both
 * short and repetitive keys.
 */
using FileSync.Sync.Services;

namespace FileSync.Tests;

public class UdpEnvelopeTests
{
    private const string Key = "k3y-0123456789-abcdefghij-KLMNOPQRSTUV";

    [Fact]
    public void A_session_message_round_trips_and_the_share_name_is_readable_without_the_key()
    {
        var packet = SecureUdpProtocol.Protect(16, "Photos", Key, [1, 2, 3], "0123abcd", 7);

        Assert.True(SecureUdpProtocol.TryPeekShareName(packet, out var name));
        Assert.Equal("Photos", name);
        // The resolver maps a share name to its key, and any other share gets an empty key.
        Assert.True(SecureUdpProtocol.TryUnprotect(packet, share => share == "Photos" ? Key : "", out var message));
        Assert.Equal((byte)16, message!.Type);
        Assert.Equal([1, 2, 3], message.Payload);
        Assert.Equal("0123abcd", message.SessionId);
        Assert.Equal(7, message.Sequence);
        // The packet is cut into pieces of the key's length, and none of them may equal the key's
        // bytes.
        Assert.DoesNotContain(System.Text.Encoding.UTF8.GetBytes(Key), packet.Chunk(Key.Length));
    }

    [Fact]
    public void A_wrong_key_or_any_changed_byte_is_refused()
    {
        var packet = SecureUdpProtocol.Protect(18, "Photos", Key, "{\"PublicPort\":1}"u8);

        Assert.False(SecureUdpProtocol.TryUnprotect(packet, _ => Key + "x", out _));
        // Each byte in turn, header included, is altered, so that every position is covered by the
        // integrity check.
        for (var i = 0; i < packet.Length; i++)
        {
            var tampered = (byte[])packet.Clone();
            tampered[i] ^= 0x40;
            Assert.False(SecureUdpProtocol.TryUnprotect(tampered, _ => Key, out _), $"byte {i}");
        }
    }

    [Fact]
    public void Every_control_envelope_is_unique_and_a_replayed_one_is_refused()
    {
        var cache = new UdpReplayCache(2);
        var first = SecureUdpProtocol.Protect(18, "Photos", Key, [9]);
        var second = SecureUdpProtocol.Protect(18, "Photos", Key, [9]);
        Assert.NotEqual(first, second);

        SecureUdpMessage Open(byte[] p) => SecureUdpProtocol.TryUnprotect(p, _ => Key, out var m) ? m! : throw new Xunit.Sdk.XunitException("not opened");
        Assert.True(cache.TryAccept(Open(first)));
        Assert.True(cache.TryAccept(Open(second)));
        // The first envelope is accepted once already, so opening it again counts as a replay.
        Assert.False(cache.TryAccept(Open(first)));
    }

    [Theory]
    [InlineData("short", false)]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa", false)]
    [InlineData("k3y-0123456789-abcdefghij-KLMNOPQRSTUV", true)]
    public void Weak_keys_are_told_apart(string key, bool strong) => Assert.Equal(strong, SecureUdpProtocol.IsStrongKey(key));
}
