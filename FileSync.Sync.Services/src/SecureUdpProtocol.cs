/*
 * Seals and opens the encrypted UDP envelopes. Protect builds a packet through Seal. TryUnprotect
 * parses the header, asks the caller for the share's API key by share name, and decrypts with
 * AES-GCM, using the whole header as associated data. KeyFor derives a share key by HKDF from the
 * API key and a session key from that, caching both in static dictionaries shared by every caller.
 * ForgetSession drops a session's cached keys, and TryPeekShareName lets a receiver learn the
 * share before it has a key.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace FileSync.Sync.Services;

/// <summary>One authenticated, decrypted datagram.</summary>
public sealed class SecureUdpMessage(byte type, byte[] payload, string? sessionId, long sequence, string id)
{
    public byte Type { get; } = type;
    public byte[] Payload { get; } = payload;
    /// <summary>Null for a control message.</summary>
    public string? SessionId { get; } = sessionId;
    public long Sequence { get; } = sequence;
    /// <summary>The envelope's nonce, unique per envelope: what the replay cache remembers.</summary>
    public string Id { get; } = id;
}

/// <summary>
/// The UDP envelope: every datagram is sealed with AES-256-GCM under a key derived from the
/// share's API key, which never travels. Layout:
/// <c>[version 2][name length][share name][session length][session id][nonce 12][ciphertext][tag 16]</c>;
/// the share name and session id are readable but authenticated, and the ciphertext holds
/// <c>[type][sequence int64 BE][payload]</c>. Session messages use a key derived further from
/// their session id. The random nonce makes every envelope unique.
/// </summary>
public static class SecureUdpProtocol
{
    public const byte Version = 2;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    /// <summary>
    /// Once the session cache holds more than this many keys, KeyFor clears it whole, and keys are
    /// then derived again on demand.
    /// </summary>
    private const int MaxSessionKeys = 10_000;
    private static readonly byte[] Salt = "FileSync UDP v2"u8.ToArray();
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private static readonly ConcurrentDictionary<string, byte[]> ShareKeys = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by session id and API key together, so the same session id under two shares yields two
    /// distinct keys.
    /// </summary>
    private static readonly ConcurrentDictionary<(string SessionId, string ApiKey), byte[]> SessionKeys = new();

    /// <summary>At least 32 characters with some variety: what a random 32-byte key gives.</summary>
    public static bool IsStrongKey(string apiKey)
        => apiKey.Length >= 32 && apiKey.Distinct().Count() >= 10;

    public static byte[] Protect(byte type, string shareName, string apiKey, ReadOnlySpan<byte> payload)
        => Seal(type, shareName, apiKey, payload, null, 0);

    /// <summary>
    /// The sequence goes inside the ciphertext, so it is authenticated along with the payload.
    /// </summary>
    public static byte[] Protect(byte type, string shareName, string apiKey, ReadOnlySpan<byte> payload, string sessionId, long sequence)
        => Seal(type, shareName, apiKey, payload, sessionId, sequence);

    public static bool TryPeekShareName(ReadOnlySpan<byte> packet, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string? shareName)
    {
        shareName = TryReadHeader(packet, out var name, out _, out _) ? name : null;
        return shareName is not null;
    }

    public static bool TryUnprotect(ReadOnlySpan<byte> packet, Func<string, string> keyFor, out SecureUdpMessage? message)
    {
        message = null;
        if (!TryReadHeader(packet, out var shareName, out var sessionId, out var headerLength))
            return false;
        var sealedLength = packet.Length - headerLength - TagSize;
        // 9 is the type byte plus the 8-byte sequence, so a shorter ciphertext cannot hold even an
        // empty payload.
        if (sealedLength < 9)
            return false;
        var apiKey = keyFor(shareName!);
        if (string.IsNullOrEmpty(apiKey))
            return false;

        var plain = new byte[sealedLength];
        try
        {
            using var aes = new AesGcm(KeyFor(apiKey, sessionId), TagSize);
            // Every header byte, nonce included, is associated data, so an altered version, share
            // name or session id fails as a tag mismatch.
            aes.Decrypt(packet.Slice(headerLength - NonceSize, NonceSize), packet.Slice(headerLength, sealedLength),
                packet.Slice(headerLength + sealedLength, TagSize), plain, packet[..headerLength]);
        }
        catch (AuthenticationTagMismatchException)
        {
            return false;
        }

        // The Id is the nonce in Base64, so two envelopes with equal content still differ in Id;
        // bytes 1 to 8 hold the sequence.
        message = new SecureUdpMessage(plain[0], plain[9..], sessionId,
            BinaryPrimitives.ReadInt64BigEndian(plain.AsSpan(1)),
            Convert.ToBase64String(packet.Slice(headerLength - NonceSize, NonceSize)));
        return true;
    }

    /// <summary>Drops the keys derived for a session that has ended.</summary>
    public static void ForgetSession(string sessionId)
    {
        // Every cached pair is scanned because the key combines session and API key; a concurrent
        // dictionary allows removal while its keys are enumerated.
        foreach (var key in SessionKeys.Keys)
        {
            if (key.SessionId == sessionId)
                SessionKeys.TryRemove(key, out _);
        }
    }

    private static byte[] Seal(byte type, string shareName, string apiKey, ReadOnlySpan<byte> payload, string? sessionId, long sequence)
    {
        var name = Encoding.UTF8.GetBytes(shareName);
        var session = Encoding.UTF8.GetBytes(sessionId ?? "");
        // Each length is stored in a single byte, so at most 255 UTF-8 bytes fit.
        if (name.Length > byte.MaxValue || session.Length > byte.MaxValue)
            throw new ArgumentException("The share name or session id is too long for a UDP envelope.");

        // For share "docs" and no session, the header is 3 + 4 + 0 + 12 = 19 bytes, and the packet
        // is 19 + 9 + payload + 16 bytes.
        var headerLength = 3 + name.Length + session.Length + NonceSize;
        var packet = new byte[headerLength + 9 + payload.Length + TagSize];
        packet[0] = Version;
        packet[1] = (byte)name.Length;
        name.CopyTo(packet, 2);
        packet[2 + name.Length] = (byte)session.Length;
        session.CopyTo(packet, 3 + name.Length);
        var nonce = packet.AsSpan(headerLength - NonceSize, NonceSize);
        // A fresh random nonce per envelope keeps a key and nonce pair from repeating and gives
        // each message its Id.
        RandomNumberGenerator.Fill(nonce);

        var plain = new byte[9 + payload.Length];
        plain[0] = type;
        BinaryPrimitives.WriteInt64BigEndian(plain.AsSpan(1), sequence);
        payload.CopyTo(plain.AsSpan(9));

        using var aes = new AesGcm(KeyFor(apiKey, sessionId), TagSize);
        aes.Encrypt(nonce, plain, packet.AsSpan(headerLength, plain.Length),
            packet.AsSpan(headerLength + plain.Length, TagSize), packet.AsSpan(0, headerLength));
        return packet;
    }

    private static bool TryReadHeader(ReadOnlySpan<byte> packet, out string? shareName, out string? sessionId, out int headerLength)
    {
        shareName = null;
        sessionId = null;
        headerLength = 0;
        // Only the current version is read; any other first byte fails the parse.
        if (packet.Length < 3 || packet[0] != Version)
            return false;
        int nameLength = packet[1];
        if (packet.Length < 3 + nameLength)
            return false;
        int sessionLength = packet[2 + nameLength];
        headerLength = 3 + nameLength + sessionLength + NonceSize;
        // An empty share name is refused, while an empty session id means a control message. The
        // check also ensures room for the nonce and tag.
        if (nameLength == 0 || packet.Length < headerLength + TagSize)
            return false;
        try
        {
            // The strict decoder throws on invalid UTF-8, which turns into a false result rather
            // than a garbled name.
            shareName = StrictUtf8.GetString(packet.Slice(2, nameLength));
            sessionId = sessionLength == 0 ? null : StrictUtf8.GetString(packet.Slice(3 + nameLength, sessionLength));
            return true;
        }
        catch (DecoderFallbackException)
        {
            shareName = null;
            return false;
        }
    }

    private static byte[] KeyFor(string apiKey, string? sessionId)
    {
        // Share keys are cached per API key for the process's lifetime; the info label separates
        // them from session keys.
        var shareKey = ShareKeys.GetOrAdd(apiKey, key =>
            HKDF.DeriveKey(HashAlgorithmName.SHA256, Encoding.UTF8.GetBytes(key), 32, Salt, "share"u8.ToArray()));
        if (sessionId is null)
            return shareKey;
        if (SessionKeys.Count > MaxSessionKeys)
            SessionKeys.Clear();
        // The session key comes from the share key, with the session id in the info, so one API
        // key gives a distinct key per session.
        return SessionKeys.GetOrAdd((sessionId, apiKey), k =>
            HKDF.DeriveKey(HashAlgorithmName.SHA256, shareKey, 32, Salt, Encoding.UTF8.GetBytes("session " + k.SessionId)));
    }
}
