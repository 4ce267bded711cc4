/*
 * Reads the type-21 segments of an SPK file through DafFile and evaluates heliocentric J2000
 * position and velocity for one target at an epoch in seconds past J2000 TDB (EvaluateJd converts
 * from a Julian date first). The constructor keeps only type-21 summaries, checks that they share
 * one target, the Sun as center and J2000 as frame, and loads each segment's epoch table.
 * Evaluation finds the covering segment, then the covering record, caching both so nearby
 * consecutive epochs skip the search and the file read. The six-element result holds position x,
 * y, z followed by velocity x, y, z.
 */
namespace EphemerisN16Generator;

internal sealed class SpkType21 : IDisposable
{
    private const int MaximumTerms = 25;

    private readonly DafFile daf;
    private readonly SegmentData[] segments;
    private SegmentData? cachedSegment;

    /// <summary>
    /// The constructor rejects segments with differing target, center or frame, so the first
    /// segment stands for all of them.
    /// </summary>
    public int Target => segments[0].Summary.Target;
    public int Center => segments[0].Summary.Center;
    public int Frame => segments[0].Summary.Frame;
    /// <summary>
    /// Recomputed by scanning every segment on each access.
    /// </summary>
    public double StartSecond => segments.Min(item => item.Summary.StartSecond);
    public double EndSecond => segments.Max(item => item.Summary.EndSecond);
    public double StartJdTdb => NasaEphemeris.J2000Jd + (StartSecond / NasaEphemeris.SecondsPerDay);
    public double EndJdTdb => NasaEphemeris.J2000Jd + (EndSecond / NasaEphemeris.SecondsPerDay);

    public SpkType21(string path)
    {
        daf = new DafFile(path);
        try
        {
            // Sorting by start means FindSegment picks the earliest-starting segment when two
            // segments share a boundary epoch.
            var candidates = daf.ReadSummaries()
                .Where(summary => summary.DataType == 21)
                .OrderBy(summary => summary.StartSecond)
                .ToArray();
            if (candidates.Length == 0)
            {
                throw new InvalidDataException(Path.GetFileName(path) + " contains no SPK type-21 segment.");
            }

            if (candidates.Any(summary => summary.Target != candidates[0].Target ||
                                          summary.Center != NasaEphemeris.SunNaifId ||
                                          summary.Frame != NasaEphemeris.FrameJ2000))
            {
                throw new InvalidDataException("Expected one target in Sun-centered J2000 SPK type-21 segments.");
            }

            segments = candidates.Select(LoadSegmentDirectory).ToArray();
        }
        catch
        {
            daf.Dispose();
            throw;
        }
    }

    public double[] EvaluateJd(double jdTdb)
    {
        return EvaluateSeconds((jdTdb - NasaEphemeris.J2000Jd) * NasaEphemeris.SecondsPerDay);
    }

    public double[] EvaluateSeconds(double et)
    {
        var segment = cachedSegment;
        // Segment bounds are inclusive at both ends, unlike the half-open record bounds checked
        // below.
        if (segment == null || et < segment.Summary.StartSecond || et > segment.Summary.EndSecond)
        {
            segment = FindSegment(et);
            cachedSegment = segment;
        }

        if (segment.CachedRecord == null || et < segment.CachedLower || et >= segment.CachedUpper)
        {
            LoadRecord(segment, et);
        }

        return EvaluateRecord(et, segment, segment.CachedRecord!);
    }

    private SegmentData LoadSegmentDirectory(DafSummary summary)
    {
        // The last two words of the segment hold MAXDIM and the record count.
        int maximumDimension = checked((int)daf.ReadWord(summary.EndWord - 1));
        int entryCount = checked((int)daf.ReadWord(summary.EndWord));
        // Example: MAXDIM 15 gives records of 4*15+11 = 71 doubles.
        int differenceLineSize = checked(4 * maximumDimension + 11);
        if (maximumDimension < 1 || maximumDimension > MaximumTerms || entryCount < 1)
        {
            throw new InvalidDataException($"Invalid SPK type-21 dimensions MAXDIM={maximumDimension}, entries={entryCount}.");
        }

        // The epoch table follows the records directly and has one entry per record.
        var epochTable = daf.ReadWords(summary.StartWord + entryCount * differenceLineSize, entryCount);
        if (!IsStrictlyIncreasing(epochTable))
        {
            throw new InvalidDataException("SPK type-21 epoch table is not strictly increasing.");
        }

        return new SegmentData(summary, maximumDimension, differenceLineSize, entryCount, epochTable);
    }

    private SegmentData FindSegment(double et)
    {
        foreach (var segment in segments)
        {
            if (et >= segment.Summary.StartSecond && et <= segment.Summary.EndSecond)
            {
                return segment;
            }
        }

        throw new ArgumentOutOfRangeException(nameof(et), $"Epoch {et:R} is outside {StartSecond:R}..{EndSecond:R}.");
    }

    private void LoadRecord(SegmentData data, double et)
    {
        // An exact hit moves to the next record, clamped to the last one; a miss gives the first
        // epoch above et. Example with epochs [100, 200, 300]: et 150 selects record 1, covering
        // [100, 200); et 200 selects record 2; et 350 gives 3, which is clamped to 2.
        int index = Array.BinarySearch(data.EpochTable, et);
        index = index >= 0 ? Math.Min(index + 1, data.EntryCount - 1) : ~index;
        if (index >= data.EntryCount)
        {
            index = data.EntryCount - 1;
        }

        // The first record has no earlier epoch, so its lower bound is the segment start.
        data.CachedLower = index == 0 ? data.Summary.StartSecond : data.EpochTable[index - 1];
        data.CachedUpper = data.EpochTable[index];
        int recordStart = data.Summary.StartWord + index * data.DifferenceLineSize;
        data.CachedRecord = daf.ReadWords(recordStart, data.DifferenceLineSize);
    }

    /// <summary>
    /// The record holds the reference epoch at 0, the step sizes at 1..dim, interleaved
    /// position/velocity pairs per axis at dim+1..dim+6, three coefficient rows of dim at dim+7,
    /// then the overall order and the three per-axis orders.
    /// </summary>
    private static double[] EvaluateRecord(double et, SegmentData data, double[] record)
    {
        int dimension = data.MaximumDimension;
        var result = new double[6];
        var stepSizes = record.AsSpan(1, dimension);
        double[] positionCenter =
        {
            record[dimension + 1],
            record[dimension + 3],
            record[dimension + 5]
        };
        double[] velocityCenter =
        {
            record[dimension + 2],
            record[dimension + 4],
            record[dimension + 6]
        };
        int firstCoefficient = dimension + 7;
        int denominatorOrder = checked((int)record[(4 * dimension) + 7]);
        int[] numeratorOrders =
        {
            checked((int)record[(4 * dimension) + 8]),
            checked((int)record[(4 * dimension) + 9]),
            checked((int)record[(4 * dimension) + 10])
        };
        // Orders are read from the record as doubles and must fit the fixed-size work arrays sized
        // from MaximumTerms.
        if (denominatorOrder is < 3 or > MaximumTerms ||
            numeratorOrders.Any(order => order is < 1 or > MaximumTerms))
        {
            throw new InvalidDataException("SPK type-21 record has invalid integration orders.");
        }

        var shiftedStepRatios = new double[MaximumTerms + 2];
        var stepRatios = new double[MaximumTerms + 2];
        var interpolationTable = new double[MaximumTerms + 3];
        shiftedStepRatios[0] = 1.0;
        double deltaT = et - record[0];
        double interpolationParameter = deltaT;
        int denominatorPointer = denominatorOrder - 2;
        int pointer = denominatorOrder - 1;
        for (int index = 1; index <= denominatorPointer; index++)
        {
            double stepSize = stepSizes[index - 1];
            if (stepSize == 0.0)
            {
                throw new InvalidDataException("SPK type-21 step-size vector contains zero.");
            }

            // shiftedStepRatios builds the ratios (t-tl+g_(k-1))/g_k, while stepRatios keeps
            // (t-tl)/g_k for the recurrence.
            shiftedStepRatios[index] = interpolationParameter / stepSize;
            stepRatios[index - 1] = deltaT / stepSize;
            interpolationParameter = deltaT + stepSize;
        }

        // Example: order 4 seeds the table with 1, 1/2, 1/3, 1/4.
        for (int index = 1; index <= denominatorOrder; index++)
        {
            interpolationTable[index - 1] = 1.0 / index;
        }

        // The loop moves pointer from order-1 down to 1 and grows j by one per pass, ending with j
        // = order-2. Example with order 4: pass one updates slot 3, pass two updates slots 2 and
        // 3, then pointer is 1 and i is 0.
        int j = 0;
        int i = pointer - 1;
        while (pointer >= 2)
        {
            j++;
            for (int k = 1; k <= j; k++)
            {
                interpolationTable[k + pointer - 1] =
                    shiftedStepRatios[k] * interpolationTable[k + i - 1] -
                    (stepRatios[k - 1] * interpolationTable[k + pointer - 1]);
            }

            pointer = i;
            i--;
        }

        for (int component = 0; component < 3; component++)
        {
            double sum = 0.0;
            for (int order = numeratorOrders[component]; order >= 1; order--)
            {
                double coefficient = record[firstCoefficient + (component * dimension) + order - 1];
                sum += coefficient * interpolationTable[order + pointer - 1];
            }

            // Position is the reference position plus deltaT times the reference velocity plus
            // deltaT squared times the weighted coefficient sum.
            result[component] = positionCenter[component] + deltaT * (velocityCenter[component] + deltaT * sum);
        }

        // One more recurrence pass, with pointer 1 and i 0, turns the table into the weights
        // needed for velocity.
        for (int order = 1; order <= j; order++)
        {
            interpolationTable[order + pointer - 1] =
                shiftedStepRatios[order] * interpolationTable[order + i - 1] -
                (stepRatios[order - 1] * interpolationTable[order + pointer - 1]);
        }

        // Moving pointer to 0 makes the velocity sum read the table from its first slot.
        pointer--;
        for (int component = 0; component < 3; component++)
        {
            double sum = 0.0;
            for (int order = numeratorOrders[component]; order >= 1; order--)
            {
                double coefficient = record[firstCoefficient + (component * dimension) + order - 1];
                sum += coefficient * interpolationTable[order + pointer - 1];
            }

            result[component + 3] = velocityCenter[component] + deltaT * sum;
        }

        return result;
    }

    private static bool IsStrictlyIncreasing(double[] values)
    {
        for (int index = 1; index < values.Length; index++)
        {
            // Written as a negated comparison so that a NaN epoch also fails the check.
            if (!(values[index] > values[index - 1]))
            {
                return false;
            }
        }

        return true;
    }

    public void Dispose()
    {
        daf.Dispose();
    }

    private sealed class SegmentData
    {
        /// <summary>
        /// Holds a segment's fixed directory data together with its mutable record cache.
        /// </summary>
        public SegmentData(
            DafSummary summary,
            int maximumDimension,
            int differenceLineSize,
            int entryCount,
            double[] epochTable)
        {
            Summary = summary;
            MaximumDimension = maximumDimension;
            DifferenceLineSize = differenceLineSize;
            EntryCount = entryCount;
            EpochTable = epochTable;
            // These inverted bounds mean no epoch lies inside them before the first record is
            // loaded.
            CachedLower = double.PositiveInfinity;
            CachedUpper = double.NegativeInfinity;
        }

        public DafSummary Summary { get; }
        public int MaximumDimension { get; }
        public int DifferenceLineSize { get; }
        public int EntryCount { get; }
        public double[] EpochTable { get; }
        /// <summary>
        /// The cached record covers epochs from CachedLower inclusive to CachedUpper exclusive.
        /// </summary>
        public double CachedLower { get; set; }
        public double CachedUpper { get; set; }
        public double[]? CachedRecord { get; set; }
    }
}
