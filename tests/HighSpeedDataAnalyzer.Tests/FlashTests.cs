/*
 * Checks Flash's two update steps by what they leave on disk. The firmware update must copy each
 * embedded firmware resource byte for byte and leave Analysis.o behind. An algorithm source that
 * does not compile must come back as the compiler's output, yet still be copied over Analysis.c.
 */
using System.IO;
using Xunit;

namespace HighSpeedDataAnalyzer.Tests
{
    // Flash against the device's SSH side at hsda.local: the local OpenSSH server that stubs/setup.sh starts.
    [Collection("Device")]
    public class FlashTests
    {
        [Fact]
        public void FirmwareUpdatePutsTheFirmwareOnTheDevice()
        {
            Assert.Equal("Success", new Flash().firmwareUpdate());

            foreach (var path in new[] { "/home/pi/lib/libadam.so", "/home/pi/lib/Hsda.h", "/home/pi/hsda/calibration.csv", "/home/pi/hsda/Analysis.c", "/home/pi/hsda/Makefile" })
            {
                // Resources are named after the bare file name under
                // HighSpeedDataAnalyzer.firmware; a name with no resource gives a null stream, so
                // CopyTo then throws.
                using (var resource = typeof(Flash).Assembly.GetManifestResourceStream("HighSpeedDataAnalyzer.firmware." + Path.GetFileName(path)))
                using (var expected = new MemoryStream())
                {
                    resource.CopyTo(expected);
                    Assert.Equal(expected.ToArray(), File.ReadAllBytes(path));
                }
            }
            Assert.True(File.Exists("/home/pi/hsda/Analysis.o"));
        }

        [Fact]
        public void BrokenAlgorithmGivesTheCompilerOutput()
        {
            var flash = new Flash();
            // The firmware update runs first so that Hsda.h and the Makefile are on the device
            // when the broken source is built.
            Assert.Equal("Success", flash.firmwareUpdate());
            var source = Path.Combine(Path.GetTempPath(), "BrokenAnalysis.c");
            // The missing semicolon in the fourth line of this C source is the error that the
            // compiler must report.
            File.WriteAllText(source, "#include \"Hsda.h\"\nvoid analyzeCycle(const CycleInput *input, AnalysisResult *result)\n{\n    result->maxPressure = 0\n}\n");

            var output = flash.algorithmUpdate(source);

            Assert.StartsWith("GCC Compiler Output:", output);
            Assert.Contains("Analysis.c:4", output);
            Assert.Contains("error", output);
            // Even when compiling fails, the device's Analysis.c must hold the broken source.
            Assert.Equal(File.ReadAllText(source), File.ReadAllText("/home/pi/hsda/Analysis.c"));
            File.Delete(source);
        }
    }
}
