using System.Globalization;

namespace EphemerisN16Generator;

/// <summary>
/// Opens a type-21 SPK file, prints its coverage, then the state at each Julian date (TDB) given.
/// </summary>
internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: EphemerisN16Generator FILE.bsp [JD_TDB ...]");
            return 1;
        }

        try
        {
            using var spk = new SpkType21(args[0]);
            Console.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"target {spk.Target} center {spk.Center} frame {spk.Frame} start {spk.StartJdTdb:R} end {spk.EndJdTdb:R}"));
            foreach (var argument in args.Skip(1))
            {
                var jdTdb = double.Parse(argument, CultureInfo.InvariantCulture);
                // x y z in km, then vx vy vz in km/s, heliocentric J2000.
                var state = spk.EvaluateJd(jdTdb);
                Console.WriteLine(string.Join(" ", state.Prepend(jdTdb).Select(value => value.ToString("R", CultureInfo.InvariantCulture))));
            }

            return 0;
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentOutOfRangeException or IOException or FormatException)
        {
            // Lines already printed stay; the error ends the run.
            Console.Error.WriteLine($"error: {exception.Message}");
            return 1;
        }
    }
}
