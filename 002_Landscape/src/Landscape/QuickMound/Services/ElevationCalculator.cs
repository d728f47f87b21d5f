/*
 * Turns a normalized distance from the mound centre into a height factor from 1 down to 0 along a
 * cubic Bezier profile. The curve is sampled into 101 points that stay cached until TopCurvature
 * or BaseCurvature changes, and GetNormalizedHeight interpolates linearly between samples.
 */
using Autodesk.Revit.DB;
using System;
using System.Linq;

namespace Landscape.QuickMound.Services
{
    internal class ElevationCalculator
    {
        double _TopCurvature = 35;
        double _BaseCurvature = 55;

        private UV[] _ElevationData;
        /// <summary>
        /// The cache is lazy: GenerateData runs on first access, and again after a curvature setter
        /// clears it.
        /// </summary>
        private UV[] ElevationData => _ElevationData ?? (_ElevationData = GenerateData());

        public double TopCurvature
        {
            get => _TopCurvature;
            set
            {
                if(_TopCurvature != value)
                {
                    _TopCurvature = value;
                    _ElevationData = null;
                }
            }
        }
        public double BaseCurvature
        {
            get => _BaseCurvature;
            set
            {
                if (_BaseCurvature != value)
                {
                    _BaseCurvature = value;
                    _ElevationData = null;
                }
            }
        }


        /// <summary>
        /// Finds the first sample whose U is at least the distance. Distances at or below 0 return
        /// 1. Distances beyond every sample, or whose first match is the final sample, return 0.
        /// Otherwise V is interpolated between the previous and matching samples: a distance
        /// halfway between U values 0.40 and 0.42 gives the mean of their V values.
        /// </summary>
        public double GetNormalizedHeight(double normalizedDistance)
        {
            int Index = -1;
            for(int i = 0; i < ElevationData.Length; i++)
            {
                if (ElevationData[i].U >= normalizedDistance)
                {
                    Index = i;
                    break;
                }
            }
            if (Index < 0 || Index == ElevationData.Length - 1)
            {
                return 0;
            }
            if(Index == 0)
            {
                return 1;
            }

            var from = ElevationData[Index - 1];
            var uvOffset = (ElevationData[Index] - from) * ((normalizedDistance - from.U) / (ElevationData[Index].U - from.U));

            return from.V + uvOffset.V;
        }

        private UV[] GenerateData()
        {
            // The percent curvatures become control-point offsets. With the defaults 35 and 55, P1
            // is (0.35, 1) and P2 is (0.45, 0), which keeps the curve flat at both ends.
            var P0 = new UV(0, 1);
            var P1 = new UV(TopCurvature / 100, 1);
            var P2 = new UV(1 - BaseCurvature / 100, 0);
            var P3 = new UV(1, 0);
            // t steps through 0, 0.01 … 1, so the first sample is P0 and the last is P3.
            return Enumerable.Range(0, 101).Select(x => x / 100d).Select(t => cubic_bezier_spline(t, P0, P1, P2, P3)).ToArray();
        }
        private UV cubic_bezier_spline(double t, UV P0, UV P1, UV P2, UV P3)
        {
            var q = 1 - t;
            return q * q * q * P0 + 3 * (q * q) * t * P1 + 3 * q * (t * t) * P2 + t * t * t * P3;
        }
    }
}
