/*
 * Builds the Z-Locator BGA tuning set: the constructor creates each parameter with its starting
 * values, gathers them into the Parameters array, and ties the warpage switch to the visibility of
 * its detail settings. Callers can reach a setting through its typed field or through Parameters,
 * since both hold the same objects. The four warpage detail settings start hidden and are shown or
 * hidden together whenever WarpageCompensationEnabled changes.
 */
using System;
using Cytatec.Algorithms;

namespace Cytatec.ZLocator
{
    public class ZLocBGATuningParameters_1_0 : ITuningParameters
    {
        /// <summary>
        /// These member names become the allowed strings of WarpageMode through Enum.GetNames, so
        /// renaming or adding a member changes the offered modes, and the default "Linear" must
        /// stay one of them.
        /// </summary>
        internal enum WarpageCompensationMode
        {
            Linear,
            PolynomialSecondDegree
        }

        /// <summary>
        /// Assigned only in the constructor and holds the same instances as the typed fields, so a
        /// value changed through either route is seen by both.
        /// </summary>
        public TuningParameter[] Parameters { get; private set; }

        //Z-Locator
        public TuningDoubleParameter JointSize;
        public TuningIntParameter ToleranceNumSlicesFindAnchor;
        public TuningIntParameter ApproxPinCenter;
        public TuningBoolParameter WarpageCompensationEnabled;
        public TuningBoolParameter WarpageDebug;
        public TuningIntParameter WarpageFlexibility;
        public TuningIntParameter WarpageTolerance;
        public TuningStringParameter WarpageMode;

        // Binarize
        public readonly TuningDoubleParameter BallThresh;

        // Pre-Filter Bi-Level
        public TuningDoubleParameter BallFilter;
        public readonly TuningDoubleParameter BallOpening;
        public readonly TuningDoubleParameter BallDil;

        // Features Bi-Level
        public readonly TuningDoubleParameter BallMinArea;
        public readonly TuningDoubleParameter BallMinCircularity;
        public readonly TuningBoolParameter RemoveTouchingROI;

        /// <summary>
        /// Initializes all the TuningParameters with Default Values
        /// </summary>
        public ZLocBGATuningParameters_1_0()
        {
            JointSize = new TuningDoubleParameter("JointSize", 2, 1, 50, 0.1);
            WarpageCompensationEnabled = new TuningBoolParameter("WarpageCompensationEnabled", "Enable", false);
            WarpageDebug = new TuningBoolParameter("WarpageDebug", "Debug", false) { Visible = false };
            WarpageFlexibility = new TuningIntParameter("WarpageFlexibility", "Flexibility", 10, 0, 100, 10) { Visible = false };
            WarpageTolerance = new TuningIntParameter("WarpageTolerance", "Tolerance", 5, 0, 50, 1) { Visible = false };
            // The choices come from the enum's names, here Linear and PolynomialSecondDegree.
            WarpageMode = new TuningStringParameter("WarpageMode", "Mode", "Linear",
                Enum.GetNames(typeof(WarpageCompensationMode))) { Visible = false };
            BallThresh = new TuningDoubleParameter("Ball", 0.47, 0, 1, 1.5259021896696422E-05);
            BallFilter = new TuningDoubleParameter("BallFilter", 0, 0, 300, 1);
            // Several parameters are created under a string that differs from their field name,
            // for example BallOpening as ContourSmoothing and BallDil as BallSize.
            BallOpening = new TuningDoubleParameter("ContourSmoothing", 0, 0, 54, .5);
            BallDil = new TuningDoubleParameter("BallSize", 0, 0, 7.5, .5);
            BallMinArea = new TuningDoubleParameter("BallMinArea_PadPerc", 0, 0, 51, 0.1);
            BallMinCircularity = new TuningDoubleParameter("BallMinCircularity", 0, 0, 1, 0.05);
            RemoveTouchingROI = new TuningBoolParameter("RemoveTouchingROI", false);
            ToleranceNumSlicesFindAnchor = new TuningIntParameter("ToleranceNumSlicesFindAnchor", 0, 0, 200, 1);
            ApproxPinCenter = new TuningIntParameter("ApproxZOffset_PinCenter_VolCenter", 0, -130, 130, 1);

            // Lists each of the fifteen fields once, in an order that differs from the declaration
            // order.
            Parameters = new TuningParameter[]
            {
                JointSize,
                ToleranceNumSlicesFindAnchor,
                BallThresh,
                BallFilter,
                BallOpening,
                BallDil,
                BallMinArea,
                BallMinCircularity,
                RemoveTouchingROI,
                ApproxPinCenter,
                WarpageDebug,
                WarpageCompensationEnabled,
                WarpageFlexibility,
                WarpageTolerance,
                WarpageMode
            };

            // The handler is subscribed after the parameters are built, so it reacts only to later
            // changes of the switch; until then, the Visible = false set above matches the
            // switch's default of false.
            WarpageCompensationEnabled.ValueChanged += (s, a) =>
            {
                WarpageFlexibility.Visible = WarpageCompensationEnabled.Value;
                WarpageTolerance.Visible = WarpageCompensationEnabled.Value;
                WarpageMode.Visible = WarpageCompensationEnabled.Value;
                WarpageDebug.Visible = WarpageCompensationEnabled.Value;
            };
        }
    }
}
