// Stand-in for the HSDA device's data service (hsda.service on the device), which is not here.
// It serves the High Speed Data Analyzer on TCP port 8080 in the byte layout that TcpClient reads:
// the static data with the calibration list, then status messages and synthetic engine data,
// angular-domain analysis results ("angular") or time-domain samples ("time").
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace HsdaDevice
{
    class Program
    {
        const int PORT_NUM = 8080;
        const int SAMPLES_PER_SECOND = 50000;
        const int SAMPLES_PER_MESSAGE = 1000;

        static readonly List<KeyValuePair<string, double>> calibrations = new List<KeyValuePair<string, double>>();
        static readonly Random random = new Random();
        static uint messagesSent;

        static void Main(string[] args)
        {
            bool timeDomain = args.Length > 0 && args[0] == "time";
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "calibration.csv")))
            {
                string[] fields = line.Split(',');
                if (fields.Length == 2)
                {
                    calibrations.Add(new KeyValuePair<string, double>(fields[0], double.Parse(fields[1], CultureInfo.InvariantCulture)));
                }
            }

            var listener = new TcpListener(IPAddress.Any, PORT_NUM);
            listener.Start();
            Console.WriteLine("HSDA device stand-in (" + (timeDomain ? "time" : "angular") + " mode) listening on port " + PORT_NUM);
            while (true)
            {
                using (Socket client = listener.AcceptSocket())
                {
                    Console.WriteLine("Client connected");
                    try
                    {
                        serve(client, timeDomain);
                    }
                    catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
                    {
                    }
                    Console.WriteLine("Client disconnected");
                }
            }
        }

        static void serve(Socket client, bool timeDomain)
        {
            var received = new StringBuilder();
            var buffer = new byte[1024];
            while (!received.ToString().Contains("HSDA Client App"))
            {
                int count = client.Receive(buffer);
                if (count == 0)
                {
                    return;
                }
                received.Append(Encoding.ASCII.GetString(buffer, 0, count));
            }

            var staticData = new StringBuilder("||High Speed Data Analyzer|");
            lock (calibrations)
            {
                for (int i = 0; i < calibrations.Count; i++)
                {
                    staticData.Append("<" + i + "," + calibrations[i].Key + "," + calibrations[i].Value.ToString(CultureInfo.InvariantCulture) + ">|");
                }
            }
            client.Send(Encoding.ASCII.GetBytes(staticData.ToString()));
            Thread.Sleep(500);

            bool connected = true;
            var reader = new Thread(() =>
            {
                readCalibrationChanges(client);
                connected = false;
            });
            reader.IsBackground = true;
            reader.Start();

            if (timeDomain)
            {
                streamTimeDomain(client, () => connected);
            }
            else
            {
                streamAngularDomain(client, () => connected);
            }
        }

        // Reads "||,index,value,name," messages; the client's keep-alive "|" bytes are dropped.
        static void readCalibrationChanges(Socket client)
        {
            var pending = new StringBuilder();
            var buffer = new byte[1024];
            var change = new Regex("^,(\\d+),([^,]*),([^,]*),");
            try
            {
                int count;
                while ((count = client.Receive(buffer)) > 0)
                {
                    pending.Append(Encoding.ASCII.GetString(buffer, 0, count).Replace("|", ""));
                    Match match;
                    while ((match = change.Match(pending.ToString())).Success)
                    {
                        pending.Remove(0, match.Length);
                        int index = int.Parse(match.Groups[1].Value);
                        double value = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
                        lock (calibrations)
                        {
                            if (index < calibrations.Count)
                            {
                                calibrations[index] = new KeyValuePair<string, double>(calibrations[index].Key, value);
                            }
                        }
                        Console.WriteLine("Calibration changed: " + index + " " + match.Groups[3].Value + " = " + value.ToString(CultureInfo.InvariantCulture));
                    }
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is FormatException)
            {
            }
        }

        static double calibration(string name)
        {
            lock (calibrations)
            {
                return calibrations.Find(item => item.Key == name).Value;
            }
        }

        static void streamAngularDomain(Socket client, Func<bool> connected)
        {
            while (connected())
            {
                double engineSpeed = 1500.0 + 40.0 * (random.NextDouble() - 0.5);
                client.Send(versionStateErrorMessage('V', 31));
                for (uint cylinder = 0; cylinder < 4 && connected(); cylinder++)
                {
                    client.Send(analysisResultsMessage(cylinder, engineSpeed));
                    Thread.Sleep((int)(30000.0 / engineSpeed));
                }
            }
        }

        // One cylinder's cycle from a single-zone heat-release model: slider-crank volume,
        // Wiebe burn, and the first law integrated over compression and expansion.
        static byte[] analysisResultsMessage(uint cylinder, double engineSpeed)
        {
            double compressionRatio = calibration("Compression Ratio");
            double bore = calibration("Bore (mm)") / 1000.0;
            double stroke = calibration("Stroke (mm)") / 1000.0;
            double rodRatio = 2.0 * calibration("Con Rod (mm)") / 1000.0 / stroke;
            double gamma = calibration("Polytropic Index");
            double displacement = Math.PI / 4.0 * bore * bore * stroke;
            double clearance = displacement / (compressionRatio - 1.0);

            double manifoldPressure = 0.95 + 0.04 * (random.NextDouble() - 0.5);
            double pressureShift = 0.1 * (random.NextDouble() - 0.5);
            double heatTotal = 550.0 + 20.0 * cylinder + 60.0 * (random.NextDouble() - 0.5);
            double burnStart = -12.0 + 1.5 * cylinder + 4.0 * (random.NextDouble() - 0.5);
            double burnDuration = 50.0 + 5.0 * (random.NextDouble() - 0.5);

            var angles = new double[1440];
            var volume = new double[1440];
            var pressure = new double[1440];
            var heatReleaseRate = new double[360];
            for (int i = 0; i < 1440; i++)
            {
                angles[i] = -360.0 + 0.5 * i;
                double theta = angles[i] * Math.PI / 180.0;
                volume[i] = clearance + displacement / 2.0 * (rodRatio + 1.0 - Math.Cos(theta) - Math.Sqrt(rodRatio * rodRatio - Math.Sin(theta) * Math.Sin(theta)));
                pressure[i] = i < 360 ? manifoldPressure : manifoldPressure + 0.15;
            }
            for (int i = 361; i <= 1080; i++)
            {
                double heat = burnFraction(angles[i], burnStart, burnDuration) * heatTotal;
                double heatBefore = burnFraction(angles[i - 1], burnStart, burnDuration) * heatTotal;
                double pascals = pressure[i - 1] * 1e5;
                pascals += ((gamma - 1.0) * (heat - heatBefore) - gamma * pascals * (volume[i] - volume[i - 1])) / volume[i];
                pressure[i] = pascals / 1e5;
                if (i >= 540 && i < 900)
                {
                    heatReleaseRate[i - 540] = (heat - heatBefore) / 0.5;
                }
            }

            int maxIndex = 0;
            double maxRise = 0.0, grossWork = 0.0, netWork = 0.0;
            for (int i = 1; i < 1440; i++)
            {
                if (pressure[i] > pressure[maxIndex])
                {
                    maxIndex = i;
                }
                maxRise = Math.Max(maxRise, (pressure[i] - pressure[i - 1]) / 0.5);
                double work = (pressure[i] + pressure[i - 1]) / 2.0 * (volume[i] - volume[i - 1]);
                netWork += work;
                if (i > 360 && i <= 1080)
                {
                    grossWork += work;
                }
            }

            double[] results =
            {
                engineSpeed, manifoldPressure, pressureShift, pressure[maxIndex], angles[maxIndex], maxRise,
                heatTotal / 2.0, burnStart + burnDuration * Math.Pow(Math.Log(2.0) / 5.0, 1.0 / 3.0),
                grossWork / displacement, netWork / displacement, (grossWork - netWork) / displacement
            };

            byte[] message = versionStateErrorMessage('F', 7279);
            int position = 30;
            position = write(message, position, cylinder);
            foreach (double[] values in new[] { results, pressure, heatReleaseRate })
            {
                foreach (double value in values)
                {
                    position = write(message, position, (uint)Math.Round((value + 1000.0) * 1000.0));
                }
            }
            return message;
        }

        static double burnFraction(double angle, double burnStart, double burnDuration)
        {
            return angle < burnStart ? 0.0 : 1.0 - Math.Exp(-5.0 * Math.Pow((angle - burnStart) / burnDuration, 3.0));
        }

        static void streamTimeDomain(Socket client, Func<bool> connected)
        {
            var clock = Stopwatch.StartNew();
            long samplesSent = 0;
            while (connected())
            {
                if (clock.Elapsed.TotalSeconds * SAMPLES_PER_SECOND < samplesSent + SAMPLES_PER_MESSAGE)
                {
                    Thread.Sleep(5);
                    continue;
                }
                byte[] message = versionStateErrorMessage('T', 35 + 28 * SAMPLES_PER_MESSAGE);
                int position = write(message, 30, (uint)(28 * SAMPLES_PER_MESSAGE)); // bytes of samples: 7 values of 4 bytes each
                for (int i = 0; i < SAMPLES_PER_MESSAGE; i++, samplesSent++)
                {
                    double time = (double)samplesSent / SAMPLES_PER_SECOND;
                    double crankAngle = 360.0 * 25.0 * time;
                    double cycleAngle = crankAngle % 720.0;
                    double[] volts =
                    {
                        0.5 + 4.0 * Math.Exp(-Math.Pow((cycleAngle - 360.0) / 40.0, 2.0)),
                        5.0 * Math.Sin(60.0 * crankAngle * Math.PI / 180.0),
                        cycleAngle < 30.0 ? 5.0 : 0.0,
                        2.5 + 0.1 * Math.Sin(2.0 * Math.PI * 3.0 * time),
                        0.05 * (random.NextDouble() - 0.5)
                    };
                    foreach (double value in volts)
                    {
                        position = write(message, position, (uint)Math.Round((value + 10.0) * 100000.0));
                    }
                    position = write(message, position, (uint)(crankAngle / 6.0));
                    position = write(message, position, (uint)(crankAngle / 720.0));
                }
                client.Send(message);
            }
        }

        // A message of the given size that starts with '|', its type and the version, state and
        // error fields, and ends with '|'.
        static byte[] versionStateErrorMessage(char type, int size)
        {
            var message = new byte[size];
            message[0] = (byte)'|';
            message[1] = (byte)type;
            message[size - 1] = (byte)'|';
            messagesSent++;
            uint[] fields = { 10101, 4, 0, 1, 0, messagesSent, 0 }; // version, RUNNING, NO_ERROR, sync attempts and failures, CAN sent and failed
            int position = 2;
            foreach (uint field in fields)
            {
                position = write(message, position, field);
            }
            return message;
        }

        static int write(byte[] message, int position, uint value)
        {
            BitConverter.GetBytes(value).CopyTo(message, position);
            return position + 4;
        }
    }
}
