using System.IO;

namespace Quabetro.Hardware.Services;

// A pre-rotated JPEG can carry an EXIF Orientation tag; printing spoolers read that and
// rotate the image a second time. These rewrite the tag in place inside its own APP1
// segment - the pixel data is never touched, so there is no recompression loss.
internal static class JpegOrientation
{
    private const ushort OrientationTag = 0x0112;

    // The orientation value (1-8), or null for no tag at all.
    public static int? ReadFile(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var data = ReadHead(fs, out var read);
            var off = FindOrientationValue(data.AsSpan(0, read), out var bigEndian);
            if (off < 0) return null;
            var value = U16(data, bigEndian, off);
            return value is >= 1 and <= 8 ? value : null;
        }
        catch { return null; }
    }

    // Overwrites the tag value with 1, in place. Returns false if there is no tag, the
    // value is already 1, or the file could not be written.
    public static bool ResetFile(string path)
    {
        try
        {
            // FileShare.Read lets readers in but keeps another writer out during the in-place
            // rewrite.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Read);
            var data = ReadHead(fs, out var read);
            var off = FindOrientationValue(data.AsSpan(0, read), out var bigEndian);
            if (off < 0) return false;
            if (U16(data, bigEndian, off) == 1) return false;
            fs.Position = off;
            // Writes the value 1 in the file's own byte order so the entry stays valid.
            var one = bigEndian ? new byte[] { 0, 1 } : new byte[] { 1, 0 };
            fs.Write(one, 0, one.Length);
            return true;
        }
        catch { return false; }
    }

    // The EXIF block sits in the APP1 segment near the front, so only the first 128 KB
    // of the file is read.
    private static byte[] ReadHead(FileStream stream, out int read)
    {
        var head = new byte[(int)Math.Min(stream.Length, 128 * 1024)];
        read = 0;
        while (read < head.Length)
        {
            var n = stream.Read(head, read, head.Length - read);
            if (n <= 0) break;
            read += n;
        }
        return head;
    }

    // Offset of the orientation tag's value field within the head, or -1 when the file
    // carries none. Walks the JPEG marker segments to the APP1 EXIF block, then into the
    // TIFF header for the byte order and IFD0.
    internal static int FindOrientationValue(ReadOnlySpan<byte> data, out bool bigEndian)
    {
        bigEndian = false;
        if (data.Length < 4 || data[0] != 0xFF || data[1] != 0xD8) return -1;
        var pos = 2;
        while (pos + 4 <= data.Length)
        {
            if (data[pos] != 0xFF) return -1;
            var marker = data[pos + 1];
            // Consecutive 0xFF bytes are fill padding before a marker; skip one at a time.
            if (marker == 0xFF) { pos++; continue; }
            // Start-of-scan or end-of-image means entropy-coded data follows, so no further
            // metadata segments can be parsed.
            if (marker == 0xD9 || marker == 0xDA) return -1;
            var length = (data[pos + 2] << 8) | data[pos + 3];
            if (length < 2) return -1;
            var body = pos + 4;
            // The segment length counts its own two bytes but not the marker, e.g. length 0x0010
            // at pos 2 puts the next marker at 20.
            var next = pos + 2 + length;
            if (marker == 0xE1 && next <= data.Length && length >= 8
                && data[body] == 'E' && data[body + 1] == 'x' && data[body + 2] == 'i' && data[body + 3] == 'f' && data[body + 4] == 0 && data[body + 5] == 0)
            {
                return FindInTiff(data, body + 6, next, out bigEndian);
            }
            pos = next;
        }
        return -1;
    }

    private static int FindInTiff(ReadOnlySpan<byte> data, int tiff, int end, out bool bigEndian)
    {
        bigEndian = false;
        if (tiff + 8 > end) return -1;
        if (data[tiff] == 'M' && data[tiff + 1] == 'M') bigEndian = true;
        else if (data[tiff] != 'I' || data[tiff + 1] != 'I') return -1;
        // TIFF header is two byte-order bytes ("II" little-endian or "MM" big-endian), then the
        // 16-bit value 42, then a 32-bit offset to IFD0 counted from the header start.
        if (U16(data, bigEndian, tiff + 2) != 42) return -1;
        // Held as long so a hostile 32-bit offset cannot wrap an int before the bounds check.
        long ifd = tiff + U32(data, bigEndian, tiff + 4);
        if (ifd + 2 > end) return -1;
        var entries = U16(data, bigEndian, (int)ifd);
        for (var i = 0; i < entries; i++)
        {
            // Each IFD entry is 12 bytes: tag (2), type (2), count (4), value (4); a SHORT value
            // sits in the first two bytes of the value field.
            var e = (int)ifd + 2 + i * 12;
            if (e + 12 > end) return -1;
            if (U16(data, bigEndian, e) != OrientationTag) continue;
            // Only accepts type 3 (SHORT) with count 1, so the value lives inline and two bytes
            // can be overwritten in place.
            if (U16(data, bigEndian, e + 2) != 3 || U32(data, bigEndian, e + 4) != 1) return -1;
            return e + 8;
        }
        return -1;
    }

    private static int U16(ReadOnlySpan<byte> data, bool bigEndian, int at) =>
        bigEndian ? (data[at] << 8) | data[at + 1] : data[at] | (data[at + 1] << 8);

    private static long U32(ReadOnlySpan<byte> data, bool bigEndian, int at) =>
        bigEndian
            ? ((long)data[at] << 24) | ((long)data[at + 1] << 16) | ((long)data[at + 2] << 8) | data[at + 3]
            : data[at] | ((long)data[at + 1] << 8) | ((long)data[at + 2] << 16) | ((long)data[at + 3] << 24);
}
