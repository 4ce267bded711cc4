using System.Text;

namespace EphemerisN16Generator.Tests;

/// <summary>
/// One segment for SpkFileWriter: its coverage in seconds past J2000, its difference lines and
/// their epoch-table entries.
/// </summary>
internal sealed record TestSegment(
    double StartSecond,
    double EndSecond,
    double[][] Records,
    double[] Epochs,
    int Target = 2000001,
    int Center = NasaEphemeris.SunNaifId,
    int DataType = 21);

/// <summary>
/// Writes a small SPK file of type-21 segments with MAXDIM 2 to a temporary path: file record,
/// one summary record and its name record, then each segment's difference lines, epoch table,
/// MAXDIM and entry count.
/// </summary>
internal static class SpkFileWriter
{
    public const double StepSize = 1000.0;
    private const int MaximumDimension = 2;
    private const int FirstDataWord = 3 * 128 + 1;

    // A difference line whose acceleration is a + jerk * dt: the first coefficient is a, the
    // second jerk * g1; denominator order 3, numerator orders 2.
    public static double[] Record(double referenceEpoch, double[] position, double[] velocity, double[] acceleration, double[] jerk)
    {
        var record = new List<double> { referenceEpoch, StepSize, 2 * StepSize };
        for (var axis = 0; axis < 3; axis++)
        {
            record.Add(position[axis]);
            record.Add(velocity[axis]);
        }

        for (var axis = 0; axis < 3; axis++)
        {
            record.Add(acceleration[axis]);
            record.Add(jerk[axis] * StepSize);
        }

        record.AddRange(new[] { 3.0, 2.0, 2.0, 2.0 });
        return record.ToArray();
    }

    public static string Write(IReadOnlyList<TestSegment> segments, string format = "LTL-IEEE", int nd = 2)
    {
        var bigEndian = format == "BIG-IEEE";
        var words = new List<double>();
        var file = new byte[3 * 1024];
        Encoding.ASCII.GetBytes("DAF/SPK ").CopyTo(file, 0);
        Encoding.ASCII.GetBytes(format).CopyTo(file, 88);
        Put(file, 8, BitConverter.GetBytes(nd), bigEndian);
        Put(file, 12, BitConverter.GetBytes(6), bigEndian);
        Put(file, 76, BitConverter.GetBytes(2), bigEndian);
        Put(file, 1024 + 16, BitConverter.GetBytes((double)segments.Count), bigEndian);
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            var startWord = FirstDataWord + words.Count;
            foreach (var record in segment.Records)
            {
                words.AddRange(record);
            }

            words.AddRange(segment.Epochs);
            words.Add(MaximumDimension);
            words.Add(segment.Records.Length);
            var summary = 1024 + 24 + i * 40;
            Put(file, summary, BitConverter.GetBytes(segment.StartSecond), bigEndian);
            Put(file, summary + 8, BitConverter.GetBytes(segment.EndSecond), bigEndian);
            int[] ints = { segment.Target, segment.Center, NasaEphemeris.FrameJ2000, segment.DataType, startWord, FirstDataWord + words.Count - 1 };
            for (var k = 0; k < ints.Length; k++)
            {
                Put(file, summary + 16 + k * 4, BitConverter.GetBytes(ints[k]), bigEndian);
            }
        }

        var data = new byte[words.Count * 8];
        for (var i = 0; i < words.Count; i++)
        {
            Put(data, i * 8, BitConverter.GetBytes(words[i]), bigEndian);
        }

        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, file.Concat(data).ToArray());
        return path;
    }

    // BitConverter gives this machine's little-endian bytes; BIG-IEEE files take them reversed.
    private static void Put(byte[] buffer, int offset, byte[] bytes, bool bigEndian)
    {
        if (bigEndian)
        {
            Array.Reverse(bytes);
        }

        bytes.CopyTo(buffer, offset);
    }
}
