/*
 * Connects over TCP to a named device, sends a greeting, then parses a text calibration header
 * before switching to binary frames. Two background threads run for each connection: one receives
 * and decodes frames, the other sends a one-byte keepalive every half second. Stopping either
 * thread ends both through the shared isRunning flag. Decoded frames update shared state, which
 * the caller reads through the getters: the latest status header, the latest per-cylinder cycle, a
 * time-domain sample buffer and an optional recording of whole cycles. Errors reach the caller
 * only through the status callback, as a message and a numeric code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace HighSpeedDataAnalyzer {
  class TcpClient {
    public const string HOSTNAME = "hsda.local";
    private const int PORT_NUM = 8080;

    /// <summary>
    /// Caps recording length and sizes cycleDataArray; also used as the split limit when parsing
    /// the calibration header.
    /// </summary>
    public const int MAX_NUMBER_OF_CYCLES = 1000;
    public const int NUMBER_OF_CYLINDERS = 4;
    public const int NUMBER_OF_ANALOG_INPUTS = 5;
    public const int NUMBER_OF_COUNTER_INPUTS = 2;
    /// <summary>
    /// Pressure samples per cylinder at 0.5-degree spacing, so 1440 points cover 720 degrees
    /// starting at -360.
    /// </summary>
    public const int PRESSURE_ARRAY_SIZE = 1440;
    /// <summary>
    /// 360 points at 0.5 degrees cover 180 degrees starting at -90.
    /// </summary>
    public const int HEAT_RELEASE_ARRAY_SIZE = 360;

    /// <summary>
    /// Minimum length of an F frame: 2 header bytes + 28 status + 4 cylinder index + 11×4 scalars +
    /// 1440×4 pressure + 360×4 heat release + 1 closing '|' = 7279.
    /// </summary>
    private const int TCP_FULL_SIZE_BYTES = 7279;
    /// <summary>
    /// Two header bytes, seven 4-byte status fields (28) and the closing '|' give 31.
    /// </summary>
    private const int TCP_VSE_MESSAGE_SIZE_BYTES = 31;
    /// <summary>
    /// Receive buffer size; a split frame is held in it until its end arrives or the buffer fills.
    /// </summary>
    private const int TCP_MAX_SIZE_BYTES = 60000;
    /// <summary>
    /// Samples per channel in the time-domain buffer; the last slot's time value is 599999/50000,
    /// just under 12.
    /// </summary>
    private const int MAX_NUM_SAMPLES_IN_TIME_DOMAIN_BUFFER = 600000;

    /// <summary>
    /// Codes are grouped by hundreds: 1xx name lookup, 2xx connect, 3xx communication, 4xx data
    /// processing.
    /// </summary>
    private const string HOSTNAME_RESOLUTION_ERROR = "Unable to connect. Make sure EVTENO is plugged in and powered on.";
    private const int HOSTNAME_RESOLUTION_ERROR_ID1 = 101;

    private const string CONNECTION_ERROR = "Unable to connect. Restart software and EVTENO. Then try again.";
    private const int CONNECTION_ERROR_ID1 = 201;

    private const string COMMUNICATION_ERROR = "Communication error. Restart software and EVTENO. Then try again.";
    private const int COMMUNICATION_ERROR_ID1 = 301;
    private const int COMMUNICATION_ERROR_ID4 = 304;
    private const int COMMUNICATION_ERROR_ID5 = 305;
    private const int COMMUNICATION_ERROR_ID6 = 306;
    private const int COMMUNICATION_ERROR_ID7 = 307;

    private const string DATA_PROCESSING_ERROR = "Error processing data. Check software and firmware compatibility.";
    private const int DATA_PROCESSING_ERROR_ID1 = 401;
    private const int DATA_PROCESSING_ERROR_ID2 = 402;
    private const int DATA_PROCESSING_ERROR_ID3 = 403;
    private const int DATA_PROCESSING_ERROR_ID4 = 404;
    private const int DATA_PROCESSING_ERROR_ID5 = 405;
    private const int DATA_PROCESSING_ERROR_ID6 = 406;
    private const int DATA_PROCESSING_ERROR_ID7 = 407;
    private const int DATA_PROCESSING_ERROR_ID8 = 408;
    private const int DATA_PROCESSING_ERROR_ID9 = 409;

    /// <summary>
    /// Invoked from start on the caller's thread and also from the reader and keepalive threads.
    /// </summary>
    System.Action<string, int> updateStatusCallback;
    System.Action<IList<CalItem>> updateCalCallback;
    System.Action recordingDoneCallback;
    System.Action<TimeDomainData> recordingDoneCallbackTD;

    IPAddress hsdaIPAddress;
    Socket clientSocket;
    /// <summary>
    /// Read offset into the frame being decoded; each field read advances it by 4 bytes.
    /// </summary>
    int position;
    bool isRunning;
    /// <summary>
    /// False until a valid calibration header has been parsed; until then every received chunk is
    /// treated as header text.
    /// </summary>
    bool receivedStaticData;
    VseMessage vseMessage;

    CycleData[] cycleDataArray;
    CycleData lastCycleData;

    TimeDomainData timeDomainData;
    /// <summary>
    /// Number of samples filled in timeDomainData; new T frames append here and getTimeDomainData
    /// resets it to 0.
    /// </summary>
    int timeDomainBufferPos;

    bool isRecording;
    uint numCyclesRecorded;
    uint numberOfCyclesToRecord;
    /// <summary>
    /// While true, recording ignores results until cylinder 0 arrives, so each stored cycle starts
    /// at cylinder 0.
    /// </summary>
    bool isWaitingForNewCycle;
    bool freshAngularDataAvailable;

    public TcpClient(System.Action<string, int> updateStatusCallback, System.Action<IList<CalItem>> updateCalCallback, System.Action recordingDoneCallback, System.Action<TimeDomainData> recordingDoneCallbackTD) {
      this.updateStatusCallback = updateStatusCallback;
      this.updateCalCallback = updateCalCallback;
      this.recordingDoneCallback = recordingDoneCallback;
      this.recordingDoneCallbackTD = recordingDoneCallbackTD;
      isRunning = false;
      receivedStaticData = false;

      position = 0;

      // Starts as all nulls; slots are created on first use during recording.
      cycleDataArray = new CycleData[MAX_NUMBER_OF_CYCLES];
      lastCycleData = new CycleData();

      numCyclesRecorded = 0;
      isRecording = false;
      isWaitingForNewCycle = true;

      // Allocates one large buffer per channel once; time-domain frames write into it in place.
      double[] time = new double[MAX_NUM_SAMPLES_IN_TIME_DOMAIN_BUFFER];
      double[][] analogChannels = new double[NUMBER_OF_ANALOG_INPUTS][];
      double[][] counterChannels = new double[NUMBER_OF_COUNTER_INPUTS][];

      for (int i = 0; i < NUMBER_OF_ANALOG_INPUTS; ++i) {
        analogChannels[i] = new double[MAX_NUM_SAMPLES_IN_TIME_DOMAIN_BUFFER];
      }
      for (int i = 0; i < NUMBER_OF_COUNTER_INPUTS; ++i) {
        counterChannels[i] = new double[MAX_NUM_SAMPLES_IN_TIME_DOMAIN_BUFFER];
      }

      timeDomainData = new TimeDomainData(time, analogChannels, counterChannels);
      timeDomainBufferPos = 0;
    }

    /// <summary>
    /// Resolves the address once and caches it, connects, sends the greeting, then launches the two
    /// worker threads. With isFirstAttempt true, a failed lookup or connect retries once by calling
    /// itself with false; only the second failure reports an error.
    /// </summary>
    public void start(bool isFirstAttempt) {
      if (hsdaIPAddress == null) {
        hsdaIPAddress = getIPAddress();
        if (hsdaIPAddress == null) {
          if (isFirstAttempt) {
            start(false);
          }
          else {
            updateStatusCallback(HOSTNAME_RESOLUTION_ERROR, HOSTNAME_RESOLUTION_ERROR_ID1);
          }
          return;
        }
      }

      var endPoint = new IPEndPoint(hsdaIPAddress, PORT_NUM);
      clientSocket = new Socket(hsdaIPAddress.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
      try {
        clientSocket.Connect(endPoint);

        byte[] msgArray = System.Text.Encoding.ASCII.GetBytes("HSDA Client App");
        if (clientSocket.Send(msgArray) <= 0) {
          clientSocket.Close();
          updateStatusCallback(COMMUNICATION_ERROR, COMMUNICATION_ERROR_ID1);
          return;
        }
      }
      catch (Exception e) {
        clientSocket.Close();
        if (isFirstAttempt) {
          // Clears the cached address so the retry resolves the name again.
          hsdaIPAddress = null;
          start(false);
        }
        else {
          updateStatusCallback(CONNECTION_ERROR, CONNECTION_ERROR_ID1);
        }
        return;
      }

      // Set before the threads start, since both loops exit as soon as it is false.
      isRunning = true;
      var readThread = new Thread(readDataFromServer);
      readThread.Start();

      var keepaliveThread = new Thread(keepAliveFunction);
      keepaliveThread.Start();
    }

    /// <summary>
    /// Only clears flags: the reader exits after its current Receive returns, and its finally
    /// closes the socket. Clearing receivedStaticData makes the next connection expect the header
    /// again.
    /// </summary>
    public void stop() {
      isRunning = false;
      receivedStaticData = false;
    }

    /// <summary>
    /// Returns the first IPv4 address for the host name, or null if there is none or the lookup
    /// throws.
    /// </summary>
    private IPAddress getIPAddress() {
      try {
        IPHostEntry hostEntry = Dns.GetHostEntry(HOSTNAME);
        foreach (IPAddress address in hostEntry.AddressList) {
          if (address.AddressFamily == AddressFamily.InterNetwork) {
            return address;
          }
        }

        return null;
      }
      catch (Exception e) {
        return null;
      }
    }

    /// <summary>
    /// Reader thread loop. bytesPending counts bytes kept from a frame cut off mid-receive, and the
    /// next Receive appends after them. Any exception ends the loop and reports a status, and the
    /// finally shuts down and closes the socket.
    /// </summary>
    private void readDataFromServer() {
      byte[] msgArray = new byte[TCP_MAX_SIZE_BYTES];
      int bytesPending = 0;

      try {
        while (isRunning) {
          int bytesReceivedLength = clientSocket.Receive(msgArray, bytesPending, msgArray.Length - bytesPending, SocketFlags.None);

          // Zero bytes means the peer closed the connection.
          if (bytesReceivedLength == 0) {
            throw new MessageProcessingException(COMMUNICATION_ERROR, COMMUNICATION_ERROR_ID7);
          }

          bytesReceivedLength += bytesPending;
          bytesPending = 0;

          // Header chunks are not reassembled: each receive is parsed on its own until one is
          // accepted.
          if (!receivedStaticData) {
            processStaticData(msgArray, bytesReceivedLength);
          }
          else if (msgArray[bytesReceivedLength-1] != '|' && bytesReceivedLength < msgArray.Length) { //split message: keep it until the rest arrives
            bytesPending = bytesReceivedLength;
          }
          else {
            // Reached when the data ends with '|' or the buffer is full; in the full case
            // processMessage drops it, since its last byte is not '|'.
            processMessage(msgArray, bytesReceivedLength);
          }
        }
      }
      catch (MessageProcessingException e) {
        // Reports the specific status and code carried by the exception.
        updateStatusCallback(e.getStatus(), e.getCode());
      }
      catch (Exception e) {
        // Any other failure, such as BitConverter reading past the data, is reported as the
        // generic 401.
        updateStatusCallback(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID1);
      }
      finally {
        // Shutdown runs only on a connected socket; Close runs in every case.
        if (clientSocket.Connected) {
          clientSocket.Shutdown(SocketShutdown.Both);
        }
        clientSocket.Close();
      }
    }

    /// <summary>
    /// Sends a single '|' every 500 ms while running. A failed Send reports 304 but the loop
    /// continues; an exception reports 305. The finally calls stop, which also ends the reader
    /// loop.
    /// </summary>
    private void keepAliveFunction() {
      try {
        while (isRunning) {
          byte[] msgArray = System.Text.Encoding.ASCII.GetBytes("|");
          if (clientSocket.Send(msgArray) <= 0) {
            updateStatusCallback(COMMUNICATION_ERROR, COMMUNICATION_ERROR_ID4);
          }

          Thread.Sleep(500);
        }
      }
      catch (Exception e) {
        updateStatusCallback(COMMUNICATION_ERROR, COMMUNICATION_ERROR_ID5);
      }
      finally {
        stop();
      }
    }

    /// <summary>
    /// Parses the calibration header. For example, "||High Speed Data
    /// Analyzer|&lt;0,gain,1.5&gt;|&lt;1,offset,-2&gt;|" splits into the title plus two items, each
    /// split into index, name and value. Text shorter than 5 characters or not starting with "||"
    /// is ignored without setting receivedStaticData, so the next receive is tried.
    /// </summary>
    private void processStaticData(byte[] array, int bytesReceived) {
      String data = System.Text.Encoding.ASCII.GetString(array, 0, bytesReceived);
      if (data.Length < 5 || data[0] != '|' || data[1] != '|') {
        return;
      }

      string[] separators = { "|" };
      // Empty pieces are dropped, so the leading "||" yields no entries and the title is piece 0.
      string[] bufferArray = data.Split(separators, MAX_NUMBER_OF_CYCLES, StringSplitOptions.RemoveEmptyEntries);
      if (!bufferArray[0].Equals("High Speed Data Analyzer")) {
        throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID2);
      }

      IList<CalItem> staticData = new List<CalItem>();

      try {
        string[] subSeparators = { ",", "<", ">" };
        for (int i = 1; i < bufferArray.Length; ++i) {
          // Pieces not wrapped in angle brackets are skipped, but they still count toward i.
          if (bufferArray[i].StartsWith("<") && bufferArray[i].EndsWith(">")) {
            String[] subBufferArray = bufferArray[i].Split(subSeparators, MAX_NUMBER_OF_CYCLES, StringSplitOptions.RemoveEmptyEntries);
            // Needs exactly index, name and value; a name containing a comma or angle bracket
            // yields more parts and fails here.
            if (subBufferArray.Length != 3) {
              throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID3);
            }

            // The index must equal the piece's position after the title, so items must arrive as
            // 0, 1, 2 and so on, in order.
            if (Convert.ToInt32(subBufferArray[0]) != (i-1)) {
              throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID4);
            }

            // The value is parsed with invariant culture, so '.' is the decimal separator whatever
            // the PC locale.
            staticData.Add(new CalItem(Convert.ToInt32(subBufferArray[0]), subBufferArray[1], Convert.ToDouble(subBufferArray[2], CultureInfo.InvariantCulture)));
          }
        }
      }
      catch (FormatException e) {
        // A non-numeric index or value gives 405; an out-of-range number gives 406 below.
        throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID5);
      }
      catch (OverflowException e) {
        throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID6);
      }

      // A header with the title but no items is rejected.
      if (staticData.Count == 0) {
        throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID7);
      }

      // Set before the callback, so the reader already treats the next data as binary frames.
      receivedStaticData = true;
      updateCalCallback(staticData);
    }

    /// <summary>
    /// Decodes one frame ('|', type byte, payload, '|') and recurses on whatever follows, so
    /// several frames from one receive are handled in order. Setting position to 2 skips the '|'
    /// and type byte, and the handler advances it past the payload. An unknown type or bytes not
    /// framed by '|' drop the rest of the buffer.
    /// </summary>
    private void processMessage(byte[] array, int bytesReceived) {
      Array.Resize(ref array, bytesReceived); //the size checks below go by the array's length: keep only the bytes received
      if (array[0] != '|') {
        return;
      }

      if (array[bytesReceived-1] != '|') {
        return;
      }

      if (array[1] == 'V') { //Version, state and error message
        position = 2;
        processVersionStateErrorMessage(array);
      }
      else if (array[1] == 'F') { //FPGA Analysis Results
        position = 2;
        processAnalysisResults(array);
      }
      else if (array[1] == 'T' ) { //Time domain
        position = 2;
        processTimeDomainMessage(array);
      }
      else {
        return;
      }

      // Skips the closing '|', so position is the start of the next frame.
      position += 1;

      // Example: a V frame leaves position at 2+28+1 = 31; if more bytes follow, they are copied
      // and decoded as a new frame.
      if (bytesReceived > position) {
        int bytesRemaining = bytesReceived - position;

        byte[] array2 = new byte[bytesRemaining];
        Array.Copy(array, position, array2, 0, bytesRemaining);

        processMessage(array2, bytesRemaining);
      }
    }

    /// <summary>
    /// Stores the status header of a V frame; the other frame types also refresh it.
    /// </summary>
    private void processVersionStateErrorMessage(byte[] array) {
      vseMessage = extractVseMessage(array);
    }

    /// <summary>
    /// Reads seven 4-byte unsigned fields from position, in BitConverter's machine byte order.
    /// Casting to the enums does not check the value, so an unknown number is stored as it is.
    /// </summary>
    private VseMessage extractVseMessage(byte[] array) {
      if (array.Length < TCP_VSE_MESSAGE_SIZE_BYTES) {
        throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID8);
      }

      VseMessage vseMessage = new VseMessage();
      vseMessage.firmwareVersion = BitConverter.ToUInt32(array, position);
      position += 4;

      vseMessage.state = (VseMessage.HsdaState)BitConverter.ToUInt32(array, position);
      position += 4;

      vseMessage.lastFaultCode = (VseMessage.HsdaFaultCode)BitConverter.ToUInt32(array, position);
      position += 4;

      vseMessage.numberOfSyncAttempts = BitConverter.ToUInt32(array, position);
      position += 4;

      vseMessage.numberOfSyncFailures = BitConverter.ToUInt32(array, position);
      position += 4;

      vseMessage.numberOfCanSent = BitConverter.ToUInt32(array, position);
      position += 4;

      vseMessage.numberOfCanFailed = BitConverter.ToUInt32(array, position);
      position += 4;

      return vseMessage;
    }

    /// <summary>
    /// T frame: status header, a 4-byte payload byte count, then samples of 7 values (5 analog, 2
    /// counter) at 4 bytes each.
    /// </summary>
    private void processTimeDomainMessage(byte[] array) {
      vseMessage = extractVseMessage(array);

      uint numBytesTransferring = BitConverter.ToUInt32(array, position);
      position += 4;

      int sampleSetSizeBytes = (NUMBER_OF_ANALOG_INPUTS + NUMBER_OF_COUNTER_INPUTS) * 4;
      // Integer division drops any partial sample: 2810 bytes / 28 gives 100 samples.
      int numSamplesReceived = (int)(numBytesTransferring / sampleSetSizeBytes);

      for (int i = 0; i < numSamplesReceived; ++i) {
        // On reaching 600000 samples the buffer is marked full and the rest of this frame is not
        // read. Later T frames add nothing until getTimeDomainData resets the position.
        if ((timeDomainBufferPos + i) >= MAX_NUM_SAMPLES_IN_TIME_DOMAIN_BUFFER) {
          timeDomainBufferPos = MAX_NUM_SAMPLES_IN_TIME_DOMAIN_BUFFER;
          return;
        }

        // Time comes from the absolute buffer index at 1/50000 per sample: index 50000 gives 1.0.
        timeDomainData.time[timeDomainBufferPos + i] = (timeDomainBufferPos + i) * (1.0 / 50000.0);
        for (int j = 0; j < NUMBER_OF_ANALOG_INPUTS; ++j) {
          timeDomainData.analogChannels[j][timeDomainBufferPos+i] = convertToVolts(BitConverter.ToUInt32(array, position));
          position += 4;
        }

        for (int j = 0; j < NUMBER_OF_COUNTER_INPUTS; ++j) {
          // Counters are kept raw; getTimeDomainData rebases them to the first sample.
          timeDomainData.counterChannels[j][timeDomainBufferPos+i] = BitConverter.ToUInt32(array, position);
          position += 4;
        }
      }

      timeDomainBufferPos += numSamplesReceived;
    }

    /// <summary>
    /// F frame: status header, cylinder index, 11 scaled scalars, then 1440 pressure and 360 heat
    /// release samples. Results go to lastCycleData and, while recording, to cycleDataArray.
    /// </summary>
    private void processAnalysisResults(byte[] array) {
      if (array.Length < TCP_FULL_SIZE_BYTES) {
        throw new MessageProcessingException(DATA_PROCESSING_ERROR, DATA_PROCESSING_ERROR_ID9);
      }

      vseMessage = extractVseMessage(array);

      uint cylinderIndex = BitConverter.ToUInt32(array, position);
      position += 4;

      // An index outside 0 to 3 drops the frame's results.
      if (cylinderIndex < 0 || cylinderIndex >= NUMBER_OF_CYLINDERS) {
        return;
      }

      AnalysisResult analysisResult = new AnalysisResult();

      analysisResult.engineSpeed = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.pressureManifold = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.pressureShift = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.maxPressure = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.maxPressureAngle = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.maxPressureRiseRate = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.heatRelease50 = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.crankAngle50 = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.grossImep = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.netImep = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      analysisResult.pumpingLoss = scaleData(BitConverter.ToUInt32(array, position));
      position += 4;

      // Pressure angles run from -360 in 0.5 steps, ending at 359.5.
      double angle = -360.0;
      double[] pressureArrayAngle = new double[PRESSURE_ARRAY_SIZE];
      double[] pressureArray = new double[PRESSURE_ARRAY_SIZE];

      for (int i = 0; i < PRESSURE_ARRAY_SIZE; ++i) {
        pressureArrayAngle[i] = angle;
        pressureArray[i] = scaleData(BitConverter.ToUInt32(array, position));
        position += 4;

        angle += 0.5;
      }

      // Heat release angles run from -90 in 0.5 steps, ending at 89.5.
      angle = -90.0;
      double[] heatReleaseArrayAngle = new double[HEAT_RELEASE_ARRAY_SIZE];
      double[] heatReleaseArray = new double[HEAT_RELEASE_ARRAY_SIZE];

      for (int i = 0; i < HEAT_RELEASE_ARRAY_SIZE; ++i) {
        heatReleaseArrayAngle[i] = angle;
        heatReleaseArray[i] = scaleData(BitConverter.ToUInt32(array, position));
        position += 4;

        angle += 0.5;
      }

      // numCyclesRecorded is stored as the cycle number, so outside recording every result carries
      // the count where the last recording stopped.
      CylinderData cylinderData = new CylinderData(numCyclesRecorded, cylinderIndex, analysisResult, pressureArrayAngle, pressureArray, heatReleaseArrayAngle, heatReleaseArray);

      // lastCycleData is the same object that getLastCycleData returns, and it keeps receiving
      // cylinders here.
      lastCycleData.addCylinder(cylinderData);
      freshAngularDataAvailable = true;
      if (isRecording) {
        // Recording begins only on cylinder 0; after that, every cylinder is added to the current
        // slot until cylinder 3 closes the cycle.
        if ((isWaitingForNewCycle && cylinderIndex == 0) ||                  
            !isWaitingForNewCycle) {
          isWaitingForNewCycle = false;

          // Slots are created on first use and reused by later recordings.
          if (cycleDataArray[numCyclesRecorded] == null) {
            cycleDataArray[numCyclesRecorded] = new CycleData();
          }

          cycleDataArray[numCyclesRecorded].addCylinder(cylinderData);

          if (cylinderIndex == (NUMBER_OF_CYLINDERS-1)) {
            numCyclesRecorded++;

            isWaitingForNewCycle = true;
            // When the target is reached, recording stops and the callback runs on this reader
            // thread.
            if (numCyclesRecorded == numberOfCyclesToRecord) {
              isRecording = false;
              recordingDoneCallback();
            }
          }
        }
      }
    }

    /// <summary>
    /// Divides by 1000 and removes an offset of 1000: raw 1000000 gives 0 and 3500000 gives 2500,
    /// so the smallest value is -1000.
    /// </summary>
    private double scaleData(UInt32 value) { //units = rev/min or deg
      return value/1000.0 - 1000.0;
    }

    /// <summary>
    /// Raw 0 gives -10, 1000000 gives 0 and 2000000 gives 10.
    /// </summary>
    private double convertToVolts(UInt32 value) {
      return value/100000.0 - 10.0;
    }

    /// <summary>
    /// Capped at 1000 because numCyclesRecorded indexes cycleDataArray; the count resets but stored
    /// slots are kept.
    /// </summary>
    public void startRecording(uint numberOfCyclesToRecord) {
      this.numberOfCyclesToRecord = Math.Min(MAX_NUMBER_OF_CYCLES, numberOfCyclesToRecord);
      numCyclesRecorded = 0;
      isWaitingForNewCycle = true;
      isRecording = true;
    }

    /// <summary>
    /// Only stops adding results; the count and recorded cycles stay readable.
    /// </summary>
    public void stopRecording() {
      isRecording = false;
    }

    /// <summary>
    /// Sends one calibration change as text: index 3, value 1.5 and name gain give
    /// "||,3,1.5,gain,". A failed Send reports 306.
    /// </summary>
    public void processCalChanges(CalItem calItem) {
      byte[] msgArray = System.Text.Encoding.ASCII.GetBytes("||," + calItem.calIndex.ToString() + "," + calItem.value.ToString(CultureInfo.InvariantCulture) + "," + calItem.name + ",");
      if (clientSocket.Send(msgArray) <= 0) {
        updateStatusCallback(COMMUNICATION_ERROR, COMMUNICATION_ERROR_ID6);
        return;
      }
    }

    /// <summary>
    /// Most recent status header from any frame type; null before the first frame.
    /// </summary>
    public VseMessage getVseMessage() {
      return vseMessage;
    }

    /// <summary>
    /// Clears the flag that isAngularDomainDataAvailable reports, and returns the live shared
    /// object rather than a copy.
    /// </summary>
    public CycleData getLastCycleData() {
      freshAngularDataAvailable = false;

      return lastCycleData;
    }

    /// <summary>
    /// Copies the first numSamples samples into new arrays; numSamples must not exceed the buffer
    /// size, and slots past getTimeDomainBufferPos hold older data or zeros.
    /// </summary>
    public TimeDomainData getTimeDomainData(int numSamples) {
      double[] time = new double[numSamples];
      double[][] analogChannels = new double[NUMBER_OF_ANALOG_INPUTS][];
      double[][] counterChannels = new double[NUMBER_OF_COUNTER_INPUTS][];

      for (int i = 0; i < NUMBER_OF_ANALOG_INPUTS; ++i) {
        analogChannels[i] = new double[numSamples];
      }
      for (int i = 0; i < NUMBER_OF_COUNTER_INPUTS; ++i) {
        counterChannels[i] = new double[numSamples];
      }

      for (int i = 0; i < numSamples; ++i) {
        time[i] = timeDomainData.time[i];
        for (int j = 0; j < NUMBER_OF_ANALOG_INPUTS; ++j) {
          analogChannels[j][i] = timeDomainData.analogChannels[j][i];
        }

        for (int j = 0; j < NUMBER_OF_COUNTER_INPUTS; ++j) {
          // Counters are made relative to the first sample, and a negative difference has
          // UInt32.MaxValue added. For example, first 4294967290 and later 5 give -4294967285,
          // then 10.
          counterChannels[j][i] = timeDomainData.counterChannels[j][i] - timeDomainData.counterChannels[j][0];
          if (counterChannels[j][i] < 0) {
            counterChannels[j][i] = counterChannels[j][i] + UInt32.MaxValue;
          }
        }
      }

      // Restarts filling from index 0, so later samples overwrite the buffer and their time values
      // start again at 0.
      timeDomainBufferPos = 0;

      TimeDomainData dataToProcess = new TimeDomainData(time, analogChannels, counterChannels);
      // A running recording ends here, and the callback receives this copy.
      if (isRecording) {
        isRecording = false;
        recordingDoneCallbackTD(dataToProcess);
      }

      return dataToProcess;
    }

    /// <summary>
    /// Samples filled so far, up to 600000.
    /// </summary>
    public int getTimeDomainBufferPos() {
      return timeDomainBufferPos;
    }

    public bool isAngularDomainDataAvailable() {
      return freshAngularDataAvailable;
    }

    /// <summary>
    /// Only the first getNumberOfCyclesRecorded entries belong to the current recording; the other
    /// slots are null, partial or from earlier recordings.
    /// </summary>
    public CycleData[] getRecordedCycles() { //may be fewer than max number of cycles
      return cycleDataArray;
    }

    public uint getNumberOfCyclesRecorded() {
      return numCyclesRecorded;
    }

    public bool getIsRecording() {
      return isRecording;
    }

  }

  /// <summary>
  /// Holds the arrays it is given by reference; channels are indexed [channel][sample].
  /// </summary>
  class TimeDomainData {
    public double[] time;
    public double[][] analogChannels;
    public double[][] counterChannels;

    public TimeDomainData(double[] time, double[][] analogChannels, double[][] counterChannels) {
      this.time = time;
      this.analogChannels = analogChannels;
      this.counterChannels = counterChannels;
    }
  }

  class VseMessage { //Version, state, error message
    /// <summary>
    /// Listed order gives 0 to 5, matching the raw number read by extractVseMessage.
    /// </summary>
    public enum HsdaState {
      STARTING, CAN_CONNECTED, DAQ_CONNECTED, STARTING_SYNC, RUNNING, STOPPED
    }
    /// <summary>
    /// Explicit values match the raw code read from the status header.
    /// </summary>
    public enum HsdaFaultCode {
      NO_ERROR = 0,
      DAQ_DEVICE_CONNECTION_ERROR = 1,
      UNEXPECTED_NUM_OF_CRK_TEETH = 21,
      VERY_SHARP_TRANSIENTS = 22,
      ENGINE_SPEED_TOO_LOW = 23,
      ENGINE_SPEED_TOO_HIGH = 24,
      CRANK_SYNC_FAILED = 25,
      CAM_SYNC_FAILED = 26,
      SYNC_LOST = 40,
      CRITICAL_FAULT = 1000, //doesn't fit in byte
    }

    public uint firmwareVersion;
    public HsdaState state;
    public HsdaFaultCode lastFaultCode;
    public uint numberOfSyncAttempts;
    public uint numberOfSyncFailures;
    public uint numberOfCanSent;
    public uint numberOfCanFailed;
  }

  /// <summary>
  /// Three filter choices, numbered 0 to 2 in listed order.
  /// </summary>
  enum DataFilterType {
    NO_FILTER,
    THREE_POINT_MOVING_AVERGAE,
    FIVE_POINT_MOVING_AVERGAE,
  }
}
