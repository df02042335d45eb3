/*
 * Carries one cylinder's data for one cycle: its identifying numbers, its analysis result and the
 * sampled arrays used for export. The constructor keeps the references it is given, so the arrays
 * are shared with the caller rather than copied.
 */
namespace HighSpeedDataAnalyzer
{
    class CylinderData
    {
        public uint cycleNumber;
        /// <summary>
        /// Zero-based; CycleData uses it as the slot index, so it must be below the cylinder count.
        /// </summary>
        public uint firingOrder;
        public AnalysisResult analysisResult; // cycle analysis result of this cylinder
        public double[] crankAngleArray;
        public double[] pressureArray;
        public double[] crankAngleArray180;
        public double[] heatReleaseRateArray;

        public CylinderData(
            uint cycleNumber,
            uint firingOrder,
            AnalysisResult analysisResult,
            double[] crankAngleArray,
            double[] pressureArray,
            double[] crankAngleArray180,
            double[] heatReleaseRateArray)
        {
            this.cycleNumber = cycleNumber;
            this.firingOrder = firingOrder;
            this.analysisResult = analysisResult;
            this.crankAngleArray = crankAngleArray;
            this.pressureArray = pressureArray;
            this.crankAngleArray180 = crankAngleArray180;
            this.heatReleaseRateArray = heatReleaseRateArray;
        }
    }
}
