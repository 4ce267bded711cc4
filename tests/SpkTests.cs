/*
 * Tests the SPK type-21 reader and its command-line front end against synthetic files built by
 * SpkFileWriter from the TwoSegmentFile fixture. TwoSegmentFile holds known polynomial
 * coefficients, and Expected evaluates them independently so the reader's states can be checked
 * against a closed-form answer. ProgramTests runs Program.Main with console output and error
 * captured, and checks exit codes and exact text. SpkType21Tests uses the reader class directly
 * for byte order, boundary epochs and refused header or segment variants.
 */
using System.Globalization;

namespace EphemerisN16Generator.Tests;

/// <summary>
/// A two-segment file: the first segment covers 0..172800 s past J2000 (JD 2451545..2451547) in two
/// records split at 86400 s, the second 172800..345600 s (to JD 2451549) in one record.
/// </summary>
internal static class TwoSegmentFile
{
    /// <summary>
    /// Each array is one x, y, z vector; the Expected formula treats them as position, velocity,
    /// acceleration and jerk.
    /// </summary>
    public static readonly double[] Position = { 1.0e8, -2.0e8, 3.0e7 };
    public static readonly double[] Velocity = { 10.0, 20.0, -30.0 };
    public static readonly double[] Acceleration = { 1.0e-3, -2.0e-3, 5.0e-4 };
    public static readonly double[] Jerk = { 1.0e-8, 0.0, -2.0e-8 };
    public static readonly double[] SecondPosition = { 1.1e8, -1.9e8, 4.0e7 };
    public static readonly double[] SecondVelocity = { 11.0, 21.0, -29.0 };
    public static readonly double[] ThirdPosition = { 5.0e7, 6.0e7, 7.0e7 };
    public static readonly double[] ThirdVelocity = { -5.0, 1.0, 2.0 };
    public static readonly double[] ThirdAcceleration = { 2.0e-4, -1.0e-4, 3.0e-4 };
    /// <summary>
    /// Shared by the second record as both acceleration and jerk, so that record holds position and
    /// velocity constant.
    /// </summary>
    private static readonly double[] Zero = { 0.0, 0.0, 0.0 };

    /// <summary>
    /// The second array of each segment holds one entry per record, giving the epoch where that
    /// record stops applying.
    /// </summary>
    public static readonly TestSegment[] Segments =
    {
        new(0.0, 172800.0,
            new[]
            {
                SpkFileWriter.Record(0.0, Position, Velocity, Acceleration, Jerk),
                SpkFileWriter.Record(86400.0, SecondPosition, SecondVelocity, Zero, Zero)
            },
            new[] { 86400.0, 172800.0 }),
        new(172800.0, 345600.0,
            new[] { SpkFileWriter.Record(172800.0, ThirdPosition, ThirdVelocity, ThirdAcceleration, Zero) },
            new[] { 345600.0 })
    };

    // Position p0 + v0*dt + a*dt^2/2 + j*dt^3/6, then velocity v0 + a*dt + j*dt^2/2.
    public static double[] Expected(double dt, double[] position, double[] velocity, double[] acceleration, double[] jerk)
    {
        var state = new double[6];
        // For dt = 0 this returns the input position and velocity unchanged, which the boundary
        // test relies on.
        for (var axis = 0; axis < 3; axis++)
        {
            state[axis] = position[axis] + velocity[axis] * dt + acceleration[axis] * dt * dt / 2 + jerk[axis] * dt * dt * dt / 6;
            state[axis + 3] = velocity[axis] + acceleration[axis] * dt + jerk[axis] * dt * dt / 2;
        }

        return state;
    }

    /// <summary>
    /// Writes 1024 zero bytes to a temporary file, which the refusal test expects to be rejected as
    /// not DAF/SPK.
    /// </summary>
    public static string WriteNotDaf()
    {
        var path = Path.GetTempFileName();
        File.WriteAllBytes(path, new byte[1024]);
        return path;
    }
}

public sealed class ProgramTests
{
    [Fact]
    public void PrintsTheCoverageOfATwoSegmentFile()
    {
        // With no epoch arguments, only the coverage line is printed; the two segments together
        // span JD 2451545 to 2451549.
        var (exitCode, output, _) = Run(SpkFileWriter.Write(TwoSegmentFile.Segments));

        Assert.Equal(0, exitCode);
        Assert.Equal("target 2000001 center 10 frame 1 start 2451545 end 2451549\n", output);
    }

    [Fact]
    public void PrintsTheStateAtEpochsInBothSegments()
    {
        var (exitCode, output, _) = Run(SpkFileWriter.Write(TwoSegmentFile.Segments), "2451545.5", "2451547.25");

        Assert.Equal(0, exitCode);
        // One coverage line plus one line for each of the two epochs.
        var lines = output.TrimEnd('\n').Split('\n');
        Assert.Equal(3, lines.Length);
        // JD 2451545.5 is 43200 s past J2000, inside the first record, which starts at 0, so dt =
        // 43200.
        AssertState(lines[1], 2451545.5,
            TwoSegmentFile.Expected(43200.0, TwoSegmentFile.Position, TwoSegmentFile.Velocity, TwoSegmentFile.Acceleration, TwoSegmentFile.Jerk));
        // JD 2451547.25 is 194400 s, in the second segment's only record starting at 172800, so dt
        // = 21600 with zero jerk.
        AssertState(lines[2], 2451547.25,
            TwoSegmentFile.Expected(21600.0, TwoSegmentFile.ThirdPosition, TwoSegmentFile.ThirdVelocity, TwoSegmentFile.ThirdAcceleration, new double[3]));
    }

    [Fact]
    public void RefusedFileEndsTheRunWithItsErrorLine()
    {
        var path = TwoSegmentFile.WriteNotDaf();

        var (exitCode, output, error) = Run(path);

        Assert.Equal(1, exitCode);
        Assert.Equal("", output);
        Assert.Equal($"error: {Path.GetFileName(path)} is not a DAF/SPK file.\n", error);
    }

    [Fact]
    public void EpochOutsideTheCoverageEndsTheRunAfterTheLinesPrinted()
    {
        var (exitCode, output, error) = Run(SpkFileWriter.Write(TwoSegmentFile.Segments), "2451545.5", "2451549.5");

        Assert.Equal(1, exitCode);
        // The coverage line and the first epoch's state are printed before the second epoch stops
        // the run.
        Assert.Equal(2, output.TrimEnd('\n').Split('\n').Length);
        // JD 2451549.5 is 4.5 days, or 388800 s, past J2000, beyond the 345600 s end of the last
        // segment.
        Assert.Equal("error: Epoch 388800 is outside 0..345600. (Parameter 'et')\n", error);
    }

    private static void AssertState(string line, double jdTdb, double[] expected)
    {
        // Expects seven space-separated invariant-culture numbers: the Julian date, then three
        // position and three velocity values.
        var values = line.Split(' ').Select(value => double.Parse(value, CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(7, values.Length);
        Assert.Equal(jdTdb, values[0]);
        for (var i = 0; i < 6; i++)
        {
            // The third argument is a double, so it is an absolute tolerance of 1e-6, not a count
            // of decimal places.
            Assert.Equal(expected[i], values[i + 1], 1.0e-6);
        }
    }

    private static (int ExitCode, string Output, string Error) Run(params string[] args)
    {
        // The writers are restored in finally, so a throwing Main does not leave later tests
        // writing to this capture.
        var (previousOutput, previousError) = (Console.Out, Console.Error);
        var output = new StringWriter();
        var error = new StringWriter();
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            return (Program.Main(args), output.ToString(), error.ToString());
        }
        finally
        {
            Console.SetOut(previousOutput);
            Console.SetError(previousError);
        }
    }
}

public sealed class SpkType21Tests
{
    [Fact]
    public void BigEndianFileGivesTheSameStatesAsLittleEndian()
    {
        using var little = new SpkType21(SpkFileWriter.Write(TwoSegmentFile.Segments));
        using var big = new SpkType21(SpkFileWriter.Write(TwoSegmentFile.Segments, "BIG-IEEE"));

        Assert.Equal(little.EndJdTdb, big.EndJdTdb);
        foreach (var jdTdb in new[] { 2451545.5, 2451546.5, 2451547.25 })
        {
            // Exact equality, so byte-swapped reading must give the same doubles as native
            // reading.
            Assert.Equal(little.EvaluateJd(jdTdb), big.EvaluateJd(jdTdb));
        }
    }

    [Fact]
    public void EpochEqualToATableEntryIsEvaluatedWithTheNextRecord()
    {
        using var spk = new SpkType21(SpkFileWriter.Write(TwoSegmentFile.Segments));

        // At 86400 s the second record applies with dt = 0, so the result is exactly its stored
        // position and velocity.
        Assert.Equal(TwoSegmentFile.SecondPosition.Concat(TwoSegmentFile.SecondVelocity), spk.EvaluateSeconds(86400.0));
    }

    [Theory]
    [InlineData("VAX-GFLT", "Unsupported DAF number format: VAX-GFLT")]
    [InlineData("ND=3", "Expected DAF ND=2 and NI=6, got ND=3, NI=6.")]
    [InlineData("type 13", "contains no SPK type-21 segment.")]
    [InlineData("second target", "Expected one target in Sun-centered J2000 SPK type-21 segments.")]
    [InlineData("Earth centre", "Expected one target in Sun-centered J2000 SPK type-21 segments.")]
    public void RefusesAFileThatIsNotAUsableType21Spk(string fault, string message)
    {
        var segments = TwoSegmentFile.Segments;
        // Each case changes one thing in an otherwise valid file; the default case is "Earth
        // centre", which moves the segment's center to 399.
        var path = fault switch
        {
            "VAX-GFLT" => SpkFileWriter.Write(segments, "VAX-GFLT"),
            "ND=3" => SpkFileWriter.Write(segments, nd: 3),
            "type 13" => SpkFileWriter.Write(new[] { segments[0] with { DataType = 13 } }),
            "second target" => SpkFileWriter.Write(new[] { segments[0], segments[1] with { Target = 2000002 } }),
            _ => SpkFileWriter.Write(new[] { segments[0] with { Center = 399 } })
        };

        var exception = Assert.Throws<InvalidDataException>(() => new SpkType21(path));
        // Only the message ending is compared, because messages such as "type 13" begin with text
        // that varies, such as a path.
        Assert.EndsWith(message, exception.Message);
    }
}
