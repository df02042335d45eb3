/*
 * Turns acquired data into CSV text and writes it to a file in a single call. One overload writes
 * raw time-domain samples, one row per time point with a column for each analog and counter
 * channel. The other writes per-cycle results as a block of summary rows followed by a crank-angle
 * table of pressure and heat release rate. All numbers use the invariant culture, so the decimal
 * separator is always a point and cannot clash with the comma delimiter.
 */
using System.Globalization;
using System.Text;
using System.IO;

namespace HighSpeedDataAnalyzer
{
    class CsvDataLogger
    {
        public void logData(
            string csvDataFile, CycleData[] cycles, uint numberOfCycles)
        {
            // File.WriteAllText creates or overwrites the file. The whole CSV is built in memory
            // first, so nothing is written if building it throws.
            File.WriteAllText(csvDataFile, buildCsvString(cycles, numberOfCycles));
        }

        public void logData(string csvDataFile, TimeDomainData data)
        {
            File.WriteAllText(csvDataFile, buildCsvString(data));
        }

        private string buildCsvString(TimeDomainData data)
        {
            StringBuilder csvString = new StringBuilder();

            // Header row
            csvString.Append("Time (sec),");

            // Channels are numbered from 1 in the header (AI1, AI2, ...), while the arrays are
            // indexed from 0.
            for (int c = 0; c < data.analogChannels.Length; c++)
            {
                csvString.Append("AI" + (c + 1).ToString()).Append(",");
            }

            for (int c = 0; c < data.counterChannels.Length; c++)
            {
                csvString.Append("CI" + (c + 1).ToString()).Append(",");
            }

            csvString.Append("\n");

            // Data rows
            for (int r = 0; r < data.time.Length; r++)
            {
                // The row count comes from data.time, and each channel array is read at the same
                // index, so every channel must hold at least as many samples as there are time
                // points.
                csvString.Append(data.time[r].ToString(CultureInfo.InvariantCulture)).Append(",");

                for (int c = 0; c < data.analogChannels.Length; c++)
                {
                    csvString.Append(data.analogChannels[c][r].ToString(CultureInfo.InvariantCulture)).Append(",");
                }

                for (int c = 0; c < data.counterChannels.Length; c++)
                {
                    csvString.Append(data.counterChannels[c][r].ToString(CultureInfo.InvariantCulture)).Append(",");
                }

                csvString.Append("\n");
            }

            return csvString.ToString();
        }

        /// <summary>
        /// Each cylinder of each cycle gets two columns, matching the Pressure and HRR pair in the
        /// table below, so every summary value is followed by an empty cell to keep the columns
        /// aligned. Only the first numberOfCycles entries of cycles are read, and every
        /// firing-order slot in them must hold a cylinder, because an empty slot would be
        /// dereferenced.
        /// </summary>
        private string buildCsvString(CycleData[] cycles, uint numberOfCycles)
        {
            StringBuilder csvString = new StringBuilder();

            // Summary rows
            csvString.Append("Cycle Number,");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    // Cycle numbers and firing orders are shown one-based: a cylinder with
                    // cycleNumber 0 and firingOrder 2 appears as 1 and FO3.
                    csvString.Append(cyl.cycleNumber + 1).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Firing Order,");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append("FO" + (cyl.firingOrder + 1).ToString()).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("CA50 (deg ATDC),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.crankAngle50.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Gross IMEP (bar),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.grossImep.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Net IMEP (bar),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.netImep.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Pumping Loss (bar),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.pumpingLoss.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Max Pressure (bar),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.maxPressure.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Max Pressure Angle (deg ATDC),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.maxPressureAngle.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Max Pressure Rise Rate (bar/deg),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.maxPressureRiseRate.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Heat Release 50% (J),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.heatRelease50.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Engine Speed (RPM),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.engineSpeed.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Manifold Air Pressure (bar),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.pressureManifold.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            csvString.Append("Pressure Shift (bar),");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append(cyl.analysisResult.pressureShift.ToString(CultureInfo.InvariantCulture)).Append(",,");
                }
            }
            csvString.Append("\n");

            // The blank line separates the summary block from the crank-angle table.
            csvString.Append("\n").Append("Crank Angle,");
            for (int c = 0; c < numberOfCycles; c++)
            {
                foreach (CylinderData cyl in cycles[c].getCylinders())
                {
                    csvString.Append("Pressure (bar),HRR (J/deg),");
                }
            }
            csvString.Append("\n");

            int r = 0;
            // The row count and the crank-angle column come from the first cylinder of the first
            // cycle, so cycles must not be empty and every other cylinder's pressureArray must be
            // at least as long.
            foreach (double ca720 in cycles[0].getCylinders()[0].crankAngleArray)
            {
                // Shifts the row index so the 360-entry heatReleaseRateArray covers rows 540 to
                // 899: row 540 reads entry 0, row 899 reads entry 359, and every other row writes
                // 0.
                int ca360 = r - 540;
                csvString.Append(ca720.ToString(CultureInfo.InvariantCulture)).Append(",");
                for (int c = 0; c < numberOfCycles; c++)
                {
                    foreach (CylinderData cyl in cycles[c].getCylinders())
                    {
                        // Pressure is indexed by row, so each pressureArray is read against the
                        // first cylinder's crankAngleArray sample for sample.
                        csvString.Append(cyl.pressureArray[r].ToString(CultureInfo.InvariantCulture)).Append(",");

                        double hrr = ca360 >= 0 && ca360 < 360 ? cyl.heatReleaseRateArray[ca360] : 0;
                        csvString.Append(hrr.ToString(CultureInfo.InvariantCulture)).Append(",");
                    }
                }
                csvString.Append("\n");
                r++;
            }

            return csvString.ToString();
        }
    }
}
