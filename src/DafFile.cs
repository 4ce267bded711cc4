/*
 * Reads a binary DAF file of fixed 1024-byte records and exposes its segment summaries and raw
 * double words. The constructor validates the first record, picks the byte order and keeps the
 * number of the first summary record. ReadSummaries then follows the chain of summary records from
 * that number until a next pointer of zero. Each DafSummary gives the start and end word addresses
 * that ReadWord and ReadWords take. The stream position is shared state, so every read seeks
 * before it reads.
 */
using System.Buffers.Binary;
using System.Text;

namespace EphemerisN16Generator;

/// <summary>
/// One segment descriptor. StartWord and EndWord are 1-based addresses of 8-byte words, the same
/// addressing ReadWord and ReadWords use.
/// </summary>
internal sealed record DafSummary(
    string Name,
    double StartSecond,
    double EndSecond,
    int Target,
    int Center,
    int Frame,
    int DataType,
    int StartWord,
    int EndWord);

internal sealed class DafFile : IDisposable
{
    /// <summary>
    /// Record n starts at byte (n - 1) * 1024, so record 3 starts at byte 2048.
    /// </summary>
    private const int RecordBytes = 1024;
    private readonly FileStream _stream;
    /// <summary>
    /// Taken from the format string in record 1 and used by every integer and double decode.
    /// </summary>
    private readonly bool _littleEndian;
    private readonly int _forwardRecord;

    public DafFile(string path)
    {
        _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess);
        // A failed check leaves no object to dispose, so the stream is closed here before the
        // exception goes on.
        try
        {
            var fileRecord = ReadRecord(1);
            var magic = Encoding.ASCII.GetString(fileRecord, 0, 8).TrimEnd().ToUpperInvariant();
            if (!magic.StartsWith("DAF/", StringComparison.Ordinal) && magic != "NAIF/DAF")
            {
                throw new InvalidDataException($"{Path.GetFileName(path)} is not a DAF/SPK file.");
            }

            // The number format text sits in bytes 88 to 95 of record 1. Its padding of NULs or
            // spaces is trimmed before matching.
            var format = Encoding.ASCII.GetString(fileRecord, 88, 8).TrimEnd('\0', ' ');
            _littleEndian = format switch
            {
                "LTL-IEEE" => true,
                "BIG-IEEE" => false,
                _ => throw new InvalidDataException($"Unsupported DAF number format: {format}")
            };

            // ReadSummaries relies on 40-byte summaries, which holds only for 2 doubles and 6
            // ints: 2 * 8 + 6 * 4 = 40.
            var nd = ReadInt32(fileRecord.AsSpan(8, 4));
            var ni = ReadInt32(fileRecord.AsSpan(12, 4));
            if (nd != 2 || ni != 6)
            {
                throw new InvalidDataException($"Expected DAF ND=2 and NI=6, got ND={nd}, NI={ni}.");
            }

            _forwardRecord = ReadInt32(fileRecord.AsSpan(76, 4));
            if (_forwardRecord <= 0)
            {
                throw new InvalidDataException("The DAF file has no summary record.");
            }
        }
        catch
        {
            _stream.Dispose();
            throw;
        }
    }

    public IReadOnlyList<DafSummary> ReadSummaries()
    {
        var result = new List<DafSummary>();
        var currentRecord = _forwardRecord;
        while (currentRecord != 0)
        {
            var summaryRecord = ReadRecord(currentRecord);
            // The record opens with three doubles: the next record number, a value skipped here,
            // and the count at byte 16. A next value of 0 ends the loop.
            var nextRecord = checked((int)ReadDouble(summaryRecord.AsSpan(0, 8)));
            var count = checked((int)ReadDouble(summaryRecord.AsSpan(16, 8)));
            // The cap of 25 keeps the reads inside the record, since 24 + 25 * 40 = 1024.
            if (count is < 0 or > 25)
            {
                throw new InvalidDataException($"Invalid DAF summary count {count}.");
            }

            // Names are stored in the record right after the summary record, 40 bytes each, at the
            // same index as their summary.
            var nameRecord = ReadRecord(currentRecord + 1);
            for (var i = 0; i < count; i++)
            {
                var summaryOffset = 24 + i * 40;
                var nameOffset = i * 40;
                var start = ReadDouble(summaryRecord.AsSpan(summaryOffset, 8));
                var end = ReadDouble(summaryRecord.AsSpan(summaryOffset + 8, 8));
                var ints = summaryRecord.AsSpan(summaryOffset + 16, 24);
                var target = ReadInt32(ints[0..4]);
                var center = ReadInt32(ints[4..8]);
                var frame = ReadInt32(ints[8..12]);
                var dataType = ReadInt32(ints[12..16]);
                var startWord = ReadInt32(ints[16..20]);
                var endWord = ReadInt32(ints[20..24]);
                var name = Encoding.ASCII.GetString(nameRecord, nameOffset, 40).TrimEnd('\0', ' ');
                result.Add(new DafSummary(name, start, end, target, center, frame, dataType, startWord, endWord));
            }

            currentRecord = nextRecord;
        }

        return result;
    }

    /// <summary>
    /// Word n is read at byte (n - 1) * 8. For example, word 129 is at byte 1024, the first word of
    /// record 2.
    /// </summary>
    public double ReadWord(int oneBasedWord)
    {
        Span<byte> bytes = stackalloc byte[8];
        ReadExactly((oneBasedWord - 1) * 8L, bytes);
        return ReadDouble(bytes);
    }

    public double[] ReadWords(int firstOneBasedWord, int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }

        // The checked multiply makes an oversized count throw an exception instead of wrapping to
        // a wrong length.
        var bytes = new byte[checked(count * 8)];
        ReadExactly((firstOneBasedWord - 1) * 8L, bytes);
        var values = new double[count];
        for (var i = 0; i < count; i++)
        {
            values[i] = ReadDouble(bytes.AsSpan(i * 8, 8));
        }

        return values;
    }

    private byte[] ReadRecord(int oneBasedRecord)
    {
        var bytes = new byte[RecordBytes];
        ReadExactly((oneBasedRecord - 1) * (long)RecordBytes, bytes);
        return bytes;
    }

    private void ReadExactly(long offset, Span<byte> destination)
    {
        _stream.Position = offset;
        _stream.ReadExactly(destination);
    }

    private int ReadInt32(ReadOnlySpan<byte> bytes) =>
        _littleEndian ? BinaryPrimitives.ReadInt32LittleEndian(bytes) : BinaryPrimitives.ReadInt32BigEndian(bytes);

    /// <summary>
    /// The bytes are read as a 64-bit integer in the file's byte order and then reinterpreted as a
    /// double, bit for bit.
    /// </summary>
    private double ReadDouble(ReadOnlySpan<byte> bytes) =>
        BitConverter.Int64BitsToDouble(_littleEndian ? BinaryPrimitives.ReadInt64LittleEndian(bytes) : BinaryPrimitives.ReadInt64BigEndian(bytes));

    public void Dispose() => _stream.Dispose();
}
