using SkiaSharp;

namespace FileSync.Tests;

/// <summary>Real photos made with SkiaSharp, with an EXIF segment written here when asked.</summary>
public static class TestPhotos
{
    /// <summary>
    /// A dark photo with a white square (a "face" to the test detector) at <paramref name="face"/>
    /// and a red block in the stored top-left corner.
    /// </summary>
    public static byte[] Encode(SKEncodedImageFormat format, int width, int height, SKRectI? face = null, byte[]? exif = null)
    {
        using var bitmap = new SKBitmap(width, height);
        using (var canvas = new SKCanvas(bitmap))
        {
            canvas.Clear(new SKColor(10, 20, 60));
            using var paint = new SKPaint { Color = SKColors.Red };
            canvas.DrawRect(0, 0, width / 8f, height / 8f, paint);
            paint.Color = SKColors.White;
            if (face is { } f) canvas.DrawRect(f, paint);
        }
        var bytes = bitmap.Encode(format, 95).ToArray();
        // The APP1 segment goes right after the JPEG's start-of-image marker.
        return exif is null ? bytes : [.. bytes[..2], .. exif, .. bytes[2..]];
    }

    /// <summary>
    /// An EXIF APP1 segment (little-endian TIFF): orientation; optionally DateTimeOriginal
    /// ("yyyy:MM:dd HH:mm:ss") and OffsetTimeOriginal ("+hh:mm"); optionally a GPS fix with its UTC clock.
    /// </summary>
    public static byte[] Exif(int orientation, string? taken = null, string? offset = null, (double Lat, double Lon, DateTime Utc)? gps = null)
    {
        var sub = new List<Entry>();
        if (taken is not null) sub.Add(Ascii(0x9003, taken));
        if (offset is not null) sub.Add(Ascii(0x9011, offset));
        var gpsIfd = new List<Entry>();
        if (gps is { } g)
        {
            gpsIfd.AddRange([Ascii(1, g.Lat < 0 ? "S" : "N"), new(2, 5, 3, Dms(g.Lat)), Ascii(3, g.Lon < 0 ? "W" : "E"), new(4, 5, 3, Dms(g.Lon)),
                new(7, 5, 3, Rationals((g.Utc.Hour, 1), (g.Utc.Minute, 1), (g.Utc.Second, 1))), Ascii(0x1D, g.Utc.ToString("yyyy:MM:dd"))]);
        }
        var ifd0 = new List<Entry> { new(0x0112, 3, 1, BitConverter.GetBytes((ushort)orientation)) };
        if (sub.Count > 0) ifd0.Add(new(0x8769, 4, 1, new byte[4]));
        if (gpsIfd.Count > 0) ifd0.Add(new(0x8825, 4, 1, new byte[4]));

        // IFD0 at 8, then the Exif sub-IFD, then the GPS IFD; an IFD's size does not depend on where it sits.
        var subAt = 8 + Ifd(0, ifd0).Length;
        var gpsAt = subAt + (sub.Count > 0 ? Ifd(0, sub).Length : 0);
        for (var i = 0; i < ifd0.Count; i++)
            if (ifd0[i].Tag is 0x8769 or 0x8825) ifd0[i] = ifd0[i] with { Value = BitConverter.GetBytes(ifd0[i].Tag == 0x8769 ? subAt : gpsAt) };
        byte[] tiff = [.. "II*\0"u8, .. BitConverter.GetBytes(8), .. Ifd(8, ifd0),
            .. sub.Count > 0 ? Ifd(subAt, sub) : [], .. gpsIfd.Count > 0 ? Ifd(gpsAt, gpsIfd) : []];
        var length = 2 + 6 + tiff.Length;
        return [0xFF, 0xE1, (byte)(length >> 8), (byte)length, .. "Exif\0\0"u8, .. tiff];
    }

    private sealed record Entry(ushort Tag, ushort Type, int Count, byte[] Value);

    private static Entry Ascii(ushort tag, string text) => new(tag, 2, text.Length + 1, [.. System.Text.Encoding.ASCII.GetBytes(text), 0]);

    private static byte[] Dms(double degrees)
    {
        var d = Math.Abs(degrees);
        var minutes = (d - Math.Floor(d)) * 60;
        return Rationals(((int)d, 1), ((int)minutes, 1), ((int)Math.Round((minutes - Math.Floor(minutes)) * 60 * 1000), 1000));
    }

    private static byte[] Rationals(params (int Num, int Den)[] values)
        => values.SelectMany(v => BitConverter.GetBytes(v.Num).Concat(BitConverter.GetBytes(v.Den))).ToArray();

    /// <summary>One IFD at offset <paramref name="at"/>: its entries, no next IFD, then the values longer than four bytes.</summary>
    private static byte[] Ifd(int at, List<Entry> entries)
    {
        var data = at + 2 + 12 * entries.Count + 4;
        var head = new List<byte>(BitConverter.GetBytes((ushort)entries.Count));
        var tail = new List<byte>();
        foreach (var e in entries)
        {
            head.AddRange([.. BitConverter.GetBytes(e.Tag), .. BitConverter.GetBytes(e.Type), .. BitConverter.GetBytes(e.Count)]);
            if (e.Value.Length <= 4)
            {
                head.AddRange([.. e.Value, .. new byte[4 - e.Value.Length]]);
                continue;
            }
            head.AddRange(BitConverter.GetBytes(data + tail.Count));
            tail.AddRange(e.Value);
            if (tail.Count % 2 == 1) tail.Add(0);
        }
        return [.. head, .. new byte[4], .. tail];
    }
}
