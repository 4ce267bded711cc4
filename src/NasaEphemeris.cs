namespace EphemerisN16Generator;

/// <summary>
/// NAIF constants that the SPK reader compares against or converts with.
/// </summary>
internal static class NasaEphemeris
{
    // Julian date (TDB) of the J2000 epoch, where SPK seconds past J2000 are zero.
    public const double J2000Jd = 2451545.0;
    public const double SecondsPerDay = 86400.0;
    // NAIF integer code of the Sun, the only centre the type-21 reader accepts.
    public const int SunNaifId = 10;
    // SPK frame code of J2000.
    public const int FrameJ2000 = 1;
}
