/*
 * Drives the program's TcpClient through its protocol against a FakeDevice listening on port 8080:
 * greeting and static data, status and analysis messages, recording, time-domain samples,
 * calibration changes and connection failures. Each callback passed to TcpClient completes its own
 * TaskCompletionSource, and Await waits on it for at most five seconds, so a callback that never
 * fires fails the test instead of hanging it. Most tests call connect first, which starts the
 * client, checks the greeting, sends STATIC_DATA and waits for the calibration list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace HighSpeedDataAnalyzer.Tests
{
    /// <summary>
    /// Tests in this collection run one after another, so only one FakeDevice holds port 8080 at a
    /// time, and the process-wide culture change cannot leak into a parallel test.
    /// </summary>
    [CollectionDefinition("Device", DisableParallelization = true)]
    public class DeviceCollection
    {
    }

    // Each test runs the program's TcpClient against the test's own peer on port 8080 at hsda.local,
    // under a culture with a decimal comma: the device's messages and the CSV files keep decimal points.
    [Collection("Device")]
    public class TcpClientTests : IDisposable
    {
        /// <summary>
        /// Under de-DE, the value 10.5 must still parse as ten and a half, not as 105.
        /// </summary>
        private const string STATIC_DATA = "||High Speed Data Analyzer|<0,Compression Ratio,10.5>|<1,Bore (mm),86>|";

        /// <summary>
        /// TrySetResult keeps only the first result, so status holds the code of the first status
        /// callback.
        /// </summary>
        private readonly TaskCompletionSource<int> status = new TaskCompletionSource<int>();
        private readonly TaskCompletionSource<IList<CalItem>> calibrations = new TaskCompletionSource<IList<CalItem>>();
        private readonly TaskCompletionSource<bool> recordingDone = new TaskCompletionSource<bool>();
        private readonly TaskCompletionSource<TimeDomainData> recordingDoneTD = new TaskCompletionSource<TimeDomainData>();
        private readonly TcpClient client;
        private readonly FakeDevice device = new FakeDevice();
        private readonly CultureInfo culture = CultureInfo.CurrentCulture;

        public TcpClientTests()
        {
            // Setting DefaultThreadCurrentCulture as well makes threads that TcpClient starts
            // later use de-DE too, not only the test thread.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            client = new TcpClient(
                (text, code) => status.TrySetResult(code),
                items => calibrations.TrySetResult(items),
                () => recordingDone.TrySetResult(true),
                data => recordingDoneTD.TrySetResult(data));
        }

        public void Dispose()
        {
            client.stop();
            device.Dispose();
            // Null returns new threads to the system culture; the test thread gets the culture
            // saved in the field.
            CultureInfo.DefaultThreadCurrentCulture = null;
            CultureInfo.CurrentCulture = culture;
        }

        /// <summary>
        /// Wait returns false on timeout, and the assertion fails then, so Result is read only once
        /// the task has finished.
        /// </summary>
        private static T Await<T>(Task<T> task)
        {
            Assert.True(task.Wait(5000), "the callback was not called");
            return task.Result;
        }

        private void connect()
        {
            // Accepting blocks until the client connects, so it must already be running on another
            // task before start is called.
            var greeting = Task.Run(() => device.AcceptAndReadGreeting());
            client.start(true);
            Assert.StartsWith("HSDA Client App", Await(greeting));
            device.Send(STATIC_DATA);
            // Waiting for the calibration list ensures the static data has been handled before a
            // test sends further messages.
            Await(calibrations.Task);
        }

        [Fact]
        public void StaticDataReachesTheCalibrationCallback()
        {
            connect();

            var items = calibrations.Task.Result;
            Assert.Equal(new[] { 0, 1 }, items.Select(item => item.calIndex));
            Assert.Equal(new[] { "Compression Ratio", "Bore (mm)" }, items.Select(item => item.name));
            Assert.Equal(new[] { 10.5, 86.0 }, items.Select(item => item.value));
        }

        [Fact]
        public void StatusAndAnalysisMessagesGiveTheLastCycle()
        {
            connect();
            var lastMessage = FakeDevice.AnalysisResult(3, 40.0);
            // One send carries a V status, a whole F message for cylinder 0 and the first 5000 of
            // the 7279 bytes of cylinder 3's message. After the 30-byte header, the cylinder word
            // and 11 result words, pressures start at byte 78, so the cut falls inside pressure
            // sample 1230.
            device.Send(FakeDevice.Message('V', FakeDevice.Vse, new uint[0]), FakeDevice.AnalysisResult(0, 10.0), lastMessage.Take(5000).ToArray());
            device.Send(lastMessage.Skip(5000).ToArray()); // the rest of a message split across two reads

            var vse = client.getVseMessage();
            Assert.Equal(7u, vse.firmwareVersion);
            Assert.Equal(VseMessage.HsdaState.RUNNING, vse.state);
            // Vse words 7, 4 and 25 are read as version, RUNNING and CRANK_SYNC_FAILED; the sixth
            // word, 100, is read as CAN messages sent.
            Assert.Equal(VseMessage.HsdaFaultCode.CRANK_SYNC_FAILED, vse.lastFaultCode);
            Assert.Equal(100u, vse.numberOfCanSent);
            Assert.True(client.isAngularDomainDataAvailable());

            var cylinders = client.getLastCycleData().getCylinders();
            // Taking the last cycle clears the availability flag.
            Assert.False(client.isAngularDomainDataAvailable());
            var last = cylinders[3];
            Assert.Equal(3u, last.firingOrder);
            // With base 40, result field k is 40 + k: engine speed is field 0, maximum pressure is
            // field 3 (43), and pumping loss is field 10 (50).
            Assert.Equal(40.0, last.analysisResult.engineSpeed, 6);
            Assert.Equal(43.0, last.analysisResult.maxPressure, 6);
            Assert.Equal(50.0, last.analysisResult.pumpingLoss, 6);
            Assert.Equal(new[] { -360.0, -359.5 }, last.crankAngleArray.Take(2));
            Assert.Equal(359.5, last.crankAngleArray.Last());
            // Pressure 1439 is 40 + 1439 / 100 = 54.39.
            Assert.Equal(54.39, last.pressureArray.Last(), 6);
            // The 360 heat release rates use their own angle axis, from -90 to 89.5; the last rate
            // is 40 - 359 / 10 = 4.1.
            Assert.Equal(-90.0, last.crankAngleArray180.First());
            Assert.Equal(89.5, last.crankAngleArray180.Last());
            Assert.Equal(4.1, last.heatReleaseRateArray.Last(), 6);
            // Cylinders are indexed by their number, so cylinder 0 keeps the values from its own
            // message.
            Assert.Equal(10.0, cylinders[0].analysisResult.engineSpeed, 6);
        }

        [Fact]
        public void ShortAnalysisMessageIsReported()
        {
            connect();
            device.Send(FakeDevice.AnalysisResult(0, 10.0));
            // This F message carries only a cylinder word and one value, far short of a full
            // analysis result, and must give status 409.
            device.Send(FakeDevice.Message('F', FakeDevice.Vse, new uint[] { 1, FakeDevice.Scaled(20.0) }));

            Assert.Equal(409, Await(status.Task));
        }

        [Fact]
        public void RecordingCyclesCallsBackAndWritesTheCsv()
        {
            connect();
            client.startRecording(2);
            device.Send(FakeDevice.AnalysisResult(3, 99.0)); // before the first whole cycle: not recorded
            for (uint cycle = 0; cycle < 2; cycle++)
            {
                // Cylinder c of cycle n has base 10n + c: bases 0 to 3 in the first cycle and 10
                // to 13 in the second.
                device.Send(Enumerable.Range(0, 4).Select(cylinder => FakeDevice.AnalysisResult((uint)cylinder, 10.0 * cycle + cylinder)).ToArray());
            }
            Await(recordingDone.Task);
            Assert.False(client.getIsRecording());
            Assert.Equal(2u, client.getNumberOfCyclesRecorded());

            var path = Path.GetTempFileName();
            new CsvDataLogger().logData(path, client.getRecordedCycles(), client.getNumberOfCyclesRecorded());
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            // Each cylinder takes two columns, pressure and HRR, and cycles are numbered from 1.
            Assert.Equal("Cycle Number,1,,1,,1,,1,,2,,2,,2,,2,,", lines[0]);
            Assert.Equal("Firing Order,FO1,,FO2,,FO3,,FO4,,FO1,,FO2,,FO3,,FO4,,", lines[1]);
            // CA50 is result field 7, so it shows base + 7.
            Assert.Equal("CA50 (deg ATDC),7,,8,,9,,10,,17,,18,,19,,20,,", lines[2]);
            Assert.Equal("Crank Angle,Pressure (bar),HRR (J/deg),Pressure (bar),HRR (J/deg),Pressure (bar),HRR (J/deg),Pressure (bar),HRR (J/deg),Pressure (bar),HRR (J/deg),Pressure (bar),HRR (J/deg),Pressure (bar),HRR (J/deg),Pressure (bar),HRR (J/deg),", lines[14]);
            Assert.Equal("-360,0,0,1,0,2,0,3,0,10,0,11,0,12,0,13,0,", lines[15]);
            // Row 615 is angle -360 + 0.5 × 600 = -60. Pressure is base + 6 (6 to 9, then 16 to
            // 19). -60 is rate index 60 on the -90 axis, so HRR is base - 6 (-6 to -3, then 4 to
            // 7). At -360, outside that axis, HRR shows 0.
            Assert.Equal("-60,6,-6,7,-5,8,-4,9,-3,16,4,17,5,18,6,19,7,", lines[15 + 600]);
            Assert.Equal(15 + 1440, lines.Length);
            // Each row has the angle, 16 values and one empty field after the trailing comma.
            Assert.All(lines.Skip(15), line => Assert.Equal(1 + 16 + 1, line.Split(',').Length));
        }

        [Fact]
        public void TimeDomainSamplesGiveDataAndTheRecording()
        {
            connect();
            client.startRecording(1);
            var samples = new List<uint>();
            for (int i = 0; i < 3; i++)
            {
                // Sample i adds i volts to each of the five analog channels.
                samples.AddRange(new[] { -10.0, -1.0, 0.0, 2.5, 10.0 }.Select(volts => FakeDevice.Volts(volts + i)));
                samples.AddRange(new[] { 1000u + 58u * (uint)i, 5u + (uint)i });
            }
            // The payload opens with its byte count, 3 samples × 28 bytes.
            device.Send(FakeDevice.Message('T', FakeDevice.Vse, new[] { 3u * 28u }.Concat(samples)));
            Assert.Equal(3, client.getTimeDomainBufferPos());

            var data = client.getTimeDomainData(3);
            Assert.Same(data, Await(recordingDoneTD.Task));
            Assert.Equal(new[] { 0.0, 0.00002, 0.00004 }, data.time.Select(time => Math.Round(time, 8)));
            Assert.Equal(new[] { -8.0, 1.0, 2.0, 4.5, 12.0 }, data.analogChannels.Select(channel => Math.Round(channel[2], 6)));
            // Counters are given relative to the first sample: 1000, 1058 and 1116 become 0, 58
            // and 116.
            Assert.Equal(new[] { 0.0, 58.0, 116.0 }, data.counterChannels[0]);
            Assert.Equal(new[] { 0.0, 1.0, 2.0 }, data.counterChannels[1]);
            // Reading the data resets the buffer position to 0.
            Assert.Equal(0, client.getTimeDomainBufferPos());

            var path = Path.GetTempFileName();
            new CsvDataLogger().logData(path, data);
            var lines = File.ReadAllLines(path);
            File.Delete(path);
            // Despite de-DE, the CSV writes decimal points; the first row is sample 0 with its raw
            // voltages.
            Assert.Equal(new[] { "Time (sec),AI1,AI2,AI3,AI4,AI5,CI1,CI2,", "0,-10,-1,0,2.5,10,0,0," }, lines.Take(2));
            Assert.Equal(4, lines.Length);
        }

        [Fact]
        public void CalibrationChangeReachesTheDevice()
        {
            connect();
            // The device must receive 86.5 with a decimal point, in the form ||,index,value,name,.
            client.processCalChanges(new CalItem(1, "Bore (mm)", 86.5));

            Assert.Contains("||,1,86.5,Bore (mm),", device.ReadUntil("Bore (mm),"));
        }

        /// <summary>
        /// Each static string breaks one rule: a wrong device name gives 402, a list starting at
        /// index 1 gives 404, a non-numeric value gives 405, and an empty list gives 407.
        /// </summary>
        [Theory]
        [InlineData("||Other Device|<0,Bore,86>|", 402)]
        [InlineData("||High Speed Data Analyzer|<1,Bore,86>|", 404)]
        [InlineData("||High Speed Data Analyzer|<0,Bore,eighty>|", 405)]
        [InlineData("||High Speed Data Analyzer|", 407)]
        public void WrongStaticDataIsReported(string staticData, int code)
        {
            var greeting = Task.Run(() => device.AcceptAndReadGreeting());
            client.start(true);
            Await(greeting);
            device.Send(staticData);

            Assert.Equal(code, Await(status.Task));
            // On bad static data, the calibration callback must never fire.
            Assert.False(calibrations.Task.IsCompleted);
        }

        [Fact]
        public void NoListenerIsAConnectionError()
        {
            // With the listener stopped, nothing accepts on port 8080, so connecting fails with
            // 201.
            device.Dispose();
            // Counting sockets before and after shows that the client closed the socket it opened;
            // OpenSockets reads /proc/self/fd.
            int sockets = FakeDevice.OpenSockets();
            client.start(true);

            Assert.Equal(201, Await(status.Task));
            Assert.Equal(sockets, FakeDevice.OpenSockets());
        }

        [Fact]
        public void DeviceResetIsReportedAndTheSocketClosed()
        {
            int sockets = FakeDevice.OpenSockets();
            connect();
            // With a zero linger time, Close sends a reset instead of a normal shutdown.
            device.Reset();

            Assert.Contains(Await(status.Task), new[] { 401, 305 }); // by the read or the keep-alive thread
            // The pause gives the client time to close its socket before the sockets are counted.
            Thread.Sleep(500);
            Assert.Equal(sockets, FakeDevice.OpenSockets());
        }
    }
}
