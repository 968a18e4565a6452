/*
 * Gathers long-count points into batches that share one per-spectrum dwell time, and picks the
 * next batch to acquire. FindNextBatch sorts the candidate points by remaining dwell time and
 * buckets them by exact time. It then looks for a bucket large enough to fill a whole batch on its
 * own. Failing that, it starts from the largest bucket and adds points that need less time, as
 * long as the idle dwell and per-location overhead they add stay under the per-batch overhead.
 * LongAcquisitionBatch caps its point count at the size it was built with and reports the total
 * and the surplus acquisition time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fenvaza.Bruker.Services.AcquisitionService.Acquisition
{
    public class LongAcquisitionBatch
    {
        /// <summary>
        /// A single dwell applies to every spectrum in the batch; the constructor raises it to at
        /// least MinimumHardwareEdsDwellTime.
        /// </summary>
        public TimeSpan DwellTimePerSpectrum { get; }

        private readonly List<LongAcquisitionPoint> points = new List<LongAcquisitionPoint>();

        /// <summary>
        /// Exposes the live list read-only, so callers see points as they are added but cannot add
        /// past the cap themselves.
        /// </summary>
        public IReadOnlyCollection<LongAcquisitionPoint> LongAcquistionPoints => points;


        /// <summary>
        /// Upper bound on the point count; AddLongAcquisitionPoint drops anything beyond it.
        /// </summary>
        private readonly int maxBatchSize;

        /// <summary>
        /// Lower bound of 1 ms for the batch dwell time.
        /// </summary>
        private static TimeSpan MinimumHardwareEdsDwellTime
        {
            get
            {
                return TimeSpan.FromMilliseconds(1);
            }
        }

        public LongAcquisitionBatch(TimeSpan dwellTime, int maxBatchSize)
        {
            this.maxBatchSize = maxBatchSize;
            // Clamps the dwell: a requested 0.2 ms becomes 1 ms, while 3 ms stays 3 ms.
            DwellTimePerSpectrum = TimeSpan.FromMilliseconds(Math.Max(dwellTime.TotalMilliseconds, MinimumHardwareEdsDwellTime.TotalMilliseconds));
        }

        public void AddLongAcquisitionPoint(LongAcquisitionPoint longAcquisitionPoint)
        {
            // Extra points are ignored without error, so callers check IsFull to know when to stop
            // filling.
            if (points.Count < maxBatchSize)
            {
                points.Add(longAcquisitionPoint);
            }
        }

        /// <summary>
        /// With a maxBatchSize of 0 or less, a batch counts as full from the start.
        /// </summary>
        public bool IsFull => points.Count >= maxBatchSize;


        /// <summary>
        /// Sums, for each point, how much longer the batch dwell is than the time that point still
        /// needs. Example: a dwell of 5 s with points needing 5 s and 3 s gives 0 + 2 = 2 s of
        /// surplus.
        /// </summary>
        public TimeSpan GetTotalExcessiveAcquistionTime()
        {
            var sum = TimeSpan.Zero;
            foreach (var p in points)
            {
                sum += DwellTimePerSpectrum - p.CalculatedRemainingDwellTime;
            }

            return sum;
        }


        public TimeSpan GetTotalAcquistionTime()
        {
            // The total is the dwell times the point count, e.g. 3 points at 2 s give 6 s; the Min
            // mirrors the cap that AddLongAcquisitionPoint already keeps.
            var actualCount = Math.Min(points.Count, maxBatchSize);
            return TimeSpan.FromSeconds(DwellTimePerSpectrum.TotalSeconds * actualCount);

        }
    }

    /// <summary>
    /// Works on its own sorted copy and freshly built bucket lists, so the caller's list is not
    /// changed.
    /// </summary>
    public class LongAcquisitionBatchCalculator : ILongAcquisitionBatchCalculator
    {
        public LongAcquisitionBatch FindNextBatch(List<LongAcquisitionPoint> longAcquisitionPoints, TimeSpan acquisitionOverheadPerBatch, TimeSpan acquisitonOverheadPerXRayLocation, int maxBatchSize)
        {
            // Points are added to the buckets in ascending order of remaining time.
            var points = longAcquisitionPoints.OrderBy(p => p.CalculatedRemainingDwellTime).ToList();
            
            var batchedWithExactSameTime = GroupLongAcquisitionPointsByRemainingAcquisitionTime(points);

            LongAcquisitionBatch batch;
            // A single bucket that can fill the batch wins outright; a mixed batch is assembled
            // only when no bucket can.
            if (TryToFindFullBatch(batchedWithExactSameTime, maxBatchSize, out batch))
            {
                return batch;
            }

            // Returns null when there are no points at all.
            return BuildBatchWithinOverheadTime(batchedWithExactSameTime, acquisitionOverheadPerBatch,  acquisitonOverheadPerXRayLocation, maxBatchSize);

        }

        /// <summary>
        /// Buckets points by exact TimeSpan equality, so 2.000 s and 2.001 s land in different
        /// groups; each list keeps the sorted input order.
        /// </summary>
        private Dictionary<TimeSpan, List<LongAcquisitionPoint>> GroupLongAcquisitionPointsByRemainingAcquisitionTime(List<LongAcquisitionPoint> points)
        {
            var batchedWithExactSameTime = new Dictionary<TimeSpan, List<LongAcquisitionPoint>>();
            foreach (var point in points)
            {
                if (!batchedWithExactSameTime.ContainsKey(point.CalculatedRemainingDwellTime))
                {
                    batchedWithExactSameTime.Add(point.CalculatedRemainingDwellTime, new List<LongAcquisitionPoint>());
                }

                batchedWithExactSameTime[point.CalculatedRemainingDwellTime].Add(point);

            }

            return batchedWithExactSameTime;
        }

        /// <summary>
        /// Builds the batch at the chosen bucket's time and takes at most maxBatchSize of its
        /// points; the bucket itself is left unchanged.
        /// </summary>
        private bool TryToFindFullBatch(Dictionary<TimeSpan, List<LongAcquisitionPoint>> batchedWithExactSameTime, int maxBatchSize, out LongAcquisitionBatch foundBatch)
        {
            foundBatch = null;
            TimeSpan timeSpanWithEnoughPointsForWholeBatch;
            if (TryToFindRemainingAcquisitonTimeWithEnoughPointsForBatch(batchedWithExactSameTime, maxBatchSize, out timeSpanWithEnoughPointsForWholeBatch))
            {
                // We reached this branch when there are more than one point with that same remaining pixel dwell time. ( or enough points at the same time to make a whole batch)
                foundBatch = new LongAcquisitionBatch(timeSpanWithEnoughPointsForWholeBatch, maxBatchSize);

                var count = 0;
                foreach (var point in batchedWithExactSameTime[timeSpanWithEnoughPointsForWholeBatch])
                {
                    // Ends the loop as soon as the cap is reached, instead of offering points the
                    // batch would drop.
                    if (count >= maxBatchSize)
                    {
                        break;
                    }

                    foundBatch.AddLongAcquisitionPoint(point);
                    count++;
                }

                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Returns the first bucket met whose size reaches maxBatchSize; with a maxBatchSize of 0
        /// or less, the first bucket qualifies.
        /// </summary>
        private bool TryToFindRemainingAcquisitonTimeWithEnoughPointsForBatch(Dictionary<TimeSpan, List<LongAcquisitionPoint>> batchedWithExactSameTime, int maxBatchSize, out TimeSpan timeSpanWithEnoughPointsForWholeBatch)
        {
            timeSpanWithEnoughPointsForWholeBatch = TimeSpan.Zero;
            foreach (var timeBatchPair in batchedWithExactSameTime)
            {
                if (timeBatchPair.Value.Count >= maxBatchSize)
                {
                    timeSpanWithEnoughPointsForWholeBatch = timeBatchPair.Key;
                    return true;
                }
            }

            return false;
        }

        private LongAcquisitionBatch BuildBatchWithinOverheadTime(Dictionary<TimeSpan, List<LongAcquisitionPoint>> batchedWithExactSameTime, TimeSpan batchAcquisitionOverhead, TimeSpan acquisitonOverheadPerXRayLocation, int maxBatchSize)
        {
            // This is the case when:
            // a) There aren't enough points in a remaining acquisition time bracket for complete a full batch.
            // b) There aren't going to be enough points available for a full batch when expanding to more batches.

            if (batchedWithExactSameTime == null || !batchedWithExactSameTime.Any())
            {
                return null;
            }

            // The seed bucket is the one with the most points, with ties going to the longer time.
            // Example: buckets of 2 s×3 and 5 s×3 pick 5 s. Every later candidate is shorter, so
            // it fits inside that dwell.
            var timeSpanWithLargestCollectionOfPoints = batchedWithExactSameTime.OrderByDescending(o => o.Value.Count).ThenByDescending(o => o.Key.TotalSeconds).First().Key;

            var batch = new LongAcquisitionBatch(timeSpanWithLargestCollectionOfPoints, maxBatchSize);

            foreach (var pt in batchedWithExactSameTime[timeSpanWithLargestCollectionOfPoints])
            {
                if (batch.IsFull)
                {
                    break;
                }

                batch.AddLongAcquisitionPoint(pt);

            }

            foreach (var pt in batch.LongAcquistionPoints)
            {
                batchedWithExactSameTime[timeSpanWithLargestCollectionOfPoints].Remove(pt);
            }

            // Only buckets that need less time than the seed time are candidates; points that need
            // longer are not added.
            var remainingTimes = batchedWithExactSameTime.Keys.Where((remainingTime) => { return remainingTime < timeSpanWithLargestCollectionOfPoints; });
            // Descending order tries the times closest to the batch dwell first, since those add
            // the least idle time.
            var ordered = remainingTimes.OrderByDescending(t => t);


            foreach (var remainingTime in ordered)
            {
                foreach (var lap in batchedWithExactSameTime[remainingTime])
                {

                    // The cost of adding this point is the idle dwell it would sit through plus
                    // the per-location overhead.
                    var timeDifference = batch.DwellTimePerSpectrum - remainingTime + acquisitonOverheadPerXRayLocation;
                    // Admits the point only while the surplus so far plus this cost stays below
                    // the per-batch overhead. Example: dwell 4 s, batch overhead 3 s, location
                    // overhead 0.5 s, candidates at 3 s. The first costs 1.5 s against 0 s of
                    // surplus and is added. The second costs 1.5 s against 1 s and is added. The
                    // third reaches 3.5 s and is skipped.
                    if (batch.GetTotalExcessiveAcquistionTime() + timeDifference < batchAcquisitionOverhead)
                    {
                        batch.AddLongAcquisitionPoint(lap);
                    }

                    // Both loops stop as soon as the cap is reached.
                    if (batch.IsFull)
                    {
                        break;
                    }
                }

                if (batch.IsFull)
                {
                    break;
                }

            }

            return batch;
        }

    }
}
