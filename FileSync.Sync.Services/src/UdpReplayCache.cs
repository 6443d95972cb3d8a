namespace FileSync.Sync.Services;

/// <summary>
/// The identities of the session-less envelopes accepted so far: a repeat is refused. Bounded;
/// the oldest identity is forgotten first.
/// </summary>
internal sealed class UdpReplayCache(int capacity)
{
    private readonly HashSet<string> _seen = new(StringComparer.Ordinal);
    private readonly Queue<string> _order = new();

    public bool TryAccept(SecureUdpMessage message)
    {
        lock (_seen)
        {
            if (!_seen.Add(message.Id))
                return false;
            _order.Enqueue(message.Id);
            if (_order.Count > capacity)
                _seen.Remove(_order.Dequeue());
            return true;
        }
    }
}
