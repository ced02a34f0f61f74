/*
 * Keeps a bounded history of simulator samples and derives flight checks from it: whether the
 * beacon light changed between samples, whether the sim has stood frozen for the newest 30
 * samples, and a touchdown vertical speed. Samples enter through Add. The checks walk the base
 * class's List from First, or from the newest end through EnumerateReversed. GetLandingRate reads
 * the sim type stored by SetSimType to choose which vertical speed field to use.
 */
using System;
using System.Linq;
using Acars.Utils;
using AcarsLib.Enums.Helpers;
using FSUIPC;
using NLog;

namespace Acars.SimClient
{
    public class AcarsDataBuffer : CircularDataBuffer<AcarsDataRequest>
    {
        private static readonly Logger Log = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Number of newest samples that must all match for IsInActivePause to report a pause; with
        /// fewer samples in the buffer the result is false.
        /// </summary>
        private static readonly int maxActivePauseCount = 30;

        private AcarsLib.Enums.SimType simType;

        private AcarsDataRequest latestAcarsData;

        public AcarsDataBuffer()
            : base(200)
        {
        }

        public AcarsDataBuffer(int capacity)
            : base(capacity)
        {
        }

        public void SetSimType(AcarsLib.Enums.SimType simType)
        {
            this.simType = simType;
        }

        /// <summary>
        /// This hides the base Add rather than overriding it, so latestAcarsData is updated only
        /// when the call is made through an AcarsDataBuffer reference.
        /// </summary>
        public new void Add(AcarsDataRequest item)
        {
            base.Add(item);
            latestAcarsData = item;
        }

        /// <summary>
        /// Needs at least three samples; returns true as soon as one compared pair of samples has
        /// different beacon states.
        /// </summary>
        public bool BeaconLightsToggling()
        {
            if (List.Count <= 2)
            {
                return false;
            }

            if (List.First != null && List.First.Next == null)
            {
                return false;
            }

            if (List.First != null)
            {
                if (List.First.Next != null)
                {
                    // nodeA moves one node per pass and nodeB two, so counting positions from 0
                    // the pairs compared are (1,2), (2,4), (3,6) and so on, and the First node is
                    // never compared. Once nodeB is the last node it stays there and each
                    // following nodeA is compared with it; when nodeB has exactly one successor it
                    // becomes null and the loop ends.
                    var nodeA = List.First.Next;
                    var nodeB = List.First.Next.Next;
                    while (nodeA != null && nodeB != null)
                    {
                        if (nodeA.Value.BeaconLights != nodeB.Value.BeaconLights)
                        {
                            return true;
                        }

                        nodeA = nodeA.Next;
                        if (nodeB.Next != null)
                        {
                            nodeB = nodeB.Next.Next;
                        }
                    }
                }
            }

            return false;
        }

        public bool IsInActivePause()
        {
            if (List.Count < maxActivePauseCount)
            {
                return false;
            }

            // Copies position, ground speed, altitude and fuel from up to 30 samples in
            // EnumerateReversed order. Every later copy must equal the first exactly, with no
            // tolerance, so one changed value in one sample gives false.
            var idx = 0;
            var rt = new FsLatLonPoint[maxActivePauseCount];
            var gs = new double[maxActivePauseCount];
            var pa = new double[maxActivePauseCount];
            var fq = new double[maxActivePauseCount];
            foreach (var data in EnumerateReversed())
            {
                if (idx == maxActivePauseCount)
                {
                    break;
                }

                rt[idx] = data.FsLatLon;
                gs[idx] = data.GroundSpeed;
                pa[idx] = data.PlaneAltitude;
                fq[idx] = data.FuelQuantity;
                idx++;
            }

            for (var i = 1; i < idx; i++)
            {
                if (!LatLonEqual(rt[0], rt[i]))
                {
                    return false;
                }

                if (gs[0] != gs[i])
                {
                    return false;
                }

                if (pa[0] != pa[i])
                {
                    return false;
                }

                if (fq[0] != fq[i])
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// P3D-family sims take the value from VerticalSpeedTouchdown; every other sim type uses
        /// VerticalSpeedDbl.
        /// </summary>
        private double GetVsRateForSim(AcarsDataRequest data)
        {
            if (!SimTypeMappers.IsP3dFamily(simType))
            {
                return data.VerticalSpeedDbl;
            }

            return data.VerticalSpeedTouchdown;
        }

        public double GetLandingRate()
        {
            // An empty buffer returns 0. A negative latest rate is returned as it is. A
            // non-negative one, including the 32767 default VerticalSpeedTouchdown of a fresh
            // AcarsDataRequest, starts the backward search.
            var latest = List.Last?.Value;
            if (latest == null)
            {
                return 0;
            }

            var vsRate = GetVsRateForSim(latest);
            if (vsRate < 0)
            {
                return vsRate;
            }

            Log.Info($"Landing rate not positive, v={vsRate}; looking back in data buffer");

            // Averages the first two negative rates found going back. For example, rates 120,
            // -150, -170 from newest give (-150 + -170) / 2 = -160. With only one negative value
            // that value is returned, and with none the result is 0.
            var idx = 0;
            double total = 0;
            foreach (var data in EnumerateReversed())
            {
                vsRate = GetVsRateForSim(data);
                // There are often aberrant values off screen from the simulated impact, look for something sensible
                if (vsRate >= 0)
                {
                    continue;
                }

                Log.Info($"Found rate, v={vsRate} in {idx} steps backwards");
                total += vsRate;

                idx++;
                if (idx == 2)
                {
                    break;
                }
            }

            if (idx != 0)
            {
                return total / idx;
            }

            Log.Error($"Could not find valid landing rate in data buffer, returning 0 after {idx} steps");

            return 0;
        }

        /// <summary>
        /// Compares decimal degrees exactly, so points that differ by any rounding amount count as
        /// different.
        /// </summary>
        private bool LatLonEqual(FsLatLonPoint pt1, FsLatLonPoint pt2)
        {
            if (pt1.Latitude.DecimalDegrees != pt2.Latitude.DecimalDegrees)
            {
                return false;
            }

            if (pt1.Longitude.DecimalDegrees != pt2.Longitude.DecimalDegrees)
            {
                return false;
            }

            return true;
        }
    }
}
