using System.Collections.Concurrent;

namespace FileSync.Sync.Services;

/// <summary>The client's freshness guard: accepted sequence numbers per session, each a
/// sliding window 4096 sequence numbers wide. A sequence number already accepted, or one
/// too far behind the highest seen, is refused.</summary>
sealed class SessionReplayWindows
{
    const long Width = 64 * 64;

    readonly ConcurrentDictionary<string, Window> _windows = new();

    public bool TryAccept(string key, long sequence) =>
        _windows.GetOrAdd(key, _ => new Window()).TryAccept(sequence);

    /// <summary>Drops sessions idle since before <paramref name="cutoff"/>; the windows
    /// would otherwise accumulate forever.</summary>
    public void Sweep(DateTime cutoff)
    {
        foreach (var entry in _windows)
        {
            if (entry.Value.LastActivityUtc < cutoff)
            {
                // Removing during enumeration is allowed by ConcurrentDictionary; a session that
                // arrives later simply starts a fresh window.
                _windows.TryRemove(entry.Key, out _);
            }
        }
    }

    internal sealed class Window
    {
        const int Words = (int)(Width / 64);
        readonly ulong[] _bits = new ulong[Words];
        readonly object _gate = new();
        long _highest;

        /// <summary>UTC time of the last sequence offered, compared against the sweep
        /// cutoff.</summary>
        public DateTime LastActivityUtc { get; private set; } = DateTime.UtcNow;

        public bool TryAccept(long sequence)
        {
            lock (_gate)
            {
                LastActivityUtc = DateTime.UtcNow;

                // Sequences start at 1; with a highest of 5000, anything at or below 904 is too
                // old to track and is refused.
                if (sequence <= 0 || sequence <= _highest - Width)
                {
                    return false;
                }

                if (sequence > _highest)
                {
                    // A jump of a full width or more leaves no earlier slot in range, so the whole
                    // bitmap is reset at once.
                    if (sequence - _highest >= Width)
                    {
                        Array.Clear(_bits);
                    }
                    else
                    {
                        // Slots for the new numbers may still hold bits from sequences one width
                        // earlier; clearing them stops those being read as replays.
                        for (var s = _highest + 1; s <= sequence; s++)
                        {
                            _bits[Index(s)] &= ~Mask(s);
                        }
                    }

                    _highest = sequence;
                }
                else if ((_bits[Index(sequence)] & Mask(sequence)) != 0)
                {
                    return false;
                }

                _bits[Index(sequence)] |= Mask(sequence);
                return true;
            }
        }

        /// <summary>
        /// The bitmap is a ring of 64 words of 64 bits; e.g. sequence 4160 maps to word 1, bit 0,
        /// the same slot as 64.
        /// </summary>
        static int Index(long sequence) => (int)((sequence / 64) % Words);
        static ulong Mask(long sequence) => 1UL << (int)(sequence % 64);
    }
}
