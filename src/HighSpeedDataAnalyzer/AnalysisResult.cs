/*
 * Holds the per-cylinder results of one cycle's analysis as public fields; CsvDataLogger writes
 * each field as one summary row.
 */
namespace HighSpeedDataAnalyzer
{
    class AnalysisResult
    {
        public double engineSpeed;
        public double pressureShift;
        public double pressureManifold;
        public double maxPressure;
        public double maxPressureAngle;
        public double maxPressureRiseRate;
        public double heatRelease50;
        public double crankAngle50;
        public double grossImep;
        public double netImep;
        public double pumpingLoss;
    }
}
