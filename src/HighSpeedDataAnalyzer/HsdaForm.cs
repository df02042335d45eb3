/*
 * Main window of a desktop tool that talks to an acquisition device through the TcpClient wrapper.
 * It shows live per-cylinder results, pressure and heat-release curves, or raw analog and counter
 * traces, and records them to CSV files. All grid contents live in one DataSet whose tables are
 * bound to four DataGridViews. The settings table's single row supplies the record count, the file
 * name and the time-domain window. Run starts the client, and the calibration callback then
 * rebuilds the calibration table and starts a background updateUI thread that polls the client and
 * pushes values and curves onto the UI thread with Invoke. Stop, a client status callback or
 * closing the form stops the client and clears isRunning, which ends the polling loop.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using System.Drawing;
using System.Reflection;
using ZedGraph;

namespace HighSpeedDataAnalyzer
{
    /// <summary>
    /// isRunning, isAlive and isFirstPlot are read and written from both the UI thread and the
    /// updateUI thread. Every control or bound-table change made off the UI thread goes through
    /// Control.Invoke.
    /// </summary>
    public class HsdaForm : Form
    {
        private const string NAME = "Angular Domain Analysis Module";
        /// <summary>
        /// Pause at the end of every updateUI pass, so the client is polled at most about twenty
        /// times a second. Time-domain passes add a further sleep of one window length.
        /// </summary>
        private const int UI_UPDATE_PERIOD_MS = 50;

        /// <summary>
        /// Cap on plotted points per time-domain curve. updateUI keeps every Nth sample, where N =
        /// buffer length / 5000 (at least 1), so a 10 s window of 500,000 samples is drawn with
        /// 5,000 points.
        /// </summary>
        private const int MAX_NUM_POINTS_TO_PLOT_IN_TIME_DOMAIN = 5000;

        /// <summary>
        /// Names of the tables in dataSet. Each also serves as its grid's DataMember and as the key
        /// for dataSet.Tables lookups, so CAL_TABLE_ID must stay the same when
        /// calArrivedEventHandler replaces that table.
        /// </summary>
        private const string SETTINGS_TABLE_ID = "Settings";
        private const string CAL_TABLE_ID = "Calibration";
        private const string RESULTS_TABLE_ID = "Results";
        private const string VSE_TABLE_ID = "Vse";

        private const int MARGIN = 10;
        private const int BUTTON_WIDTH = 42;
        private const int BUTTON_HEIGHT = 42;

        /// <summary>
        /// Column names of the settings table's single row. The trailing spaces are part of
        /// FILENAME's column name, so every lookup has to go through this constant rather than a
        /// literal.
        /// </summary>
        private const string FILENAME = "File Name               ";
        private const string NUMBER_OF_CYCLES = "Record Cycles";
        private const string TIME_DOMAIN_RANGE_SEC = "Time Domain (sec)";

        /// <summary>
        /// Column names of the one-row Vse table, which is refilled from each VseMessage that
        /// updateUI receives.
        /// </summary>
        private const string FIRMWARE_VER = "Firmware Version";
        private const string STATE = "State";
        private const string LAST_FAULT_CODE = "Last Fault";
        private const string NUM_SYNC_ATTEMPTS = "Sync Attempts";
        private const string NUM_SYNC_FAILURES = "Sync Failures";
        private const string NUM_CAN_SENT = "CAN Sent";
        private const string NUM_CAN_FAILED = "CAN Failed";

        /// <summary>
        /// Column names of the results table, one row per cylinder. They also become the grid
        /// headers, because the grid generates its columns from the table.
        /// </summary>
        public const string CYLINDER = "Cyl";
        public const string ENG_SPEED = "N (RPM)";
        public const string P_MANIFOLD = "P Manifold (bar)";
        public const string P_SHIFT = "P shift (bar)";
        public const string MAX_P = "Max P (bar)";
        public const string MAX_P_ANGLE = "Max P Angle (deg)";
        public const string MAX_P_RATE = "Max dP (bar/deg)";
        public const string HR50 = "HR50 (J)";
        public const string CA50 = "CA50 (deg ATDC)";
        public const string GROSS_IMEP = "Gross IMEP (bar)";
        public const string NET_IMEP = "Net IMEP (bar)";
        public const string PUMP_LOSS = "Pump Loss (bar)";

        /// <summary>
        /// Cleared only in FormClosing. Client callbacks and updateUI check it before touching
        /// controls, and both updateUI's loop and its restart require it.
        /// </summary>
        private bool isAlive = true;

        private TcpClient tcpClient;
        private CsvDataLogger csvDataLogger;
        private Flash flash;

        private DataSet dataSet;

        /// <summary>
        /// Set whenever the time-domain window is edited. The next plot pass refits the axis scales
        /// to the new data and then clears it.
        /// </summary>
        private bool isFirstPlot = true;

        /// <summary>
        /// Set by Run and cleared by stop(). The updateUI loop runs only while this and isAlive are
        /// both true.
        /// </summary>
        private bool isRunning = false;

        /// <summary>
        /// Running sum of button widths plus margins, built up by createButton and used for the
        /// form's minimum width.
        /// </summary>
        private int minWidth = 0;
        private Label labelStatus;
        private DataGridView settingsGridView;
        private DataGridView calGridView;
        private DataGridView resultsGridView;
        private DataGridView vseGridView;

        private ZedGraphControl zedGraph;
        private GraphPane topPane;
        /// <summary>
        /// Curve point lists indexed by cylinder firing order: top holds pressure against crank
        /// angle, bottom holds heat-release rate. Replacing a list's points and invalidating the
        /// control redraws that curve.
        /// </summary>
        private PointPairList[] topLists;
        private GraphPane bottomPane;
        private PointPairList[] bottomLists;

        private ZedGraphControl zedGraphTD;
        private GraphPane topPaneTD;
        /// <summary>
        /// Time-domain lists: the top ones are indexed by analog channel, the bottom ones by
        /// counter channel.
        /// </summary>
        private PointPairList[] topListsTD;
        private GraphPane bottomPaneTD;
        private PointPairList[] bottomListsTD;

        private ToolTip toolTip = new ToolTip();
        Button buttonRun = new Button();
        Button buttonRecord = new Button();
        Button buttonStop = new Button();
        Button buttonSavePath = new Button();
        Button buttonShowCal = new Button();
        Button buttonUpdate = new Button();
        Button buttonAlgorithm = new Button();
        Button buttonAbout = new Button();

        /// <summary>
        /// Assembly whose embedded resources supply the button icons.
        /// </summary>
        private Assembly myAssembly;
        /// <summary>
        /// Folder for CSV files. It stays null until the user picks one, and Record asks for it
        /// first while it is still null.
        /// </summary>
        private String savePath;

        /// <summary>
        /// Builds everything on the UI thread in a fixed order. The DataSet must exist before the
        /// grids bind to it, and the label and grids must exist before the graphs, which size
        /// themselves from them. For a 1920x1080 primary screen the form starts at 960x972. The
        /// TcpClient receives its four callbacks last, after every control they touch exists.
        /// </summary>
        public HsdaForm()
        {
            this.Text = NAME;
            Rectangle resolution = Screen.PrimaryScreen.Bounds;
            Size = new Size((int)(0.5*resolution.Width), (int)(0.9*resolution.Height));
            FormClosing += HsdaForm_FormClosing;
            Shown += HsdaForm_Shown;
            Resize += HsdaForm_Resize;
            myAssembly = Assembly.GetExecutingAssembly();

            createDataSet();

            createButtons();
            createStatusLabel();
            createSettingsDataGridView();
            createCalDataGridView();
            createVseDataGridView();
            createResultsDataGridView();
            createGraph();
            createGraphTD();
            // Create the hidden controls' handles on this thread: Mono binds a handle to the thread that creates it
            IntPtr calGridHandle = calGridView.Handle;
            IntPtr graphTDHandle = zedGraphTD.Handle;

            tcpClient = new TcpClient(statusChangedEventHandler, calArrivedEventHandler, recordingDoneEventHandler, recordingDoneEventHandlerTD);
            csvDataLogger = new CsvDataLogger();
            flash = new Flash();
        }

        /// <summary>
        /// Lays the eight icon buttons in a row along the top. Each X is the previous button's X
        /// plus 42 + 10, giving 10, 62, 114 and so on. After all eight, minWidth is 8 × 52 = 416,
        /// so the minimum form width is 446.
        /// </summary>
        private void createButtons()
        {
            createButton(buttonRun, "Run", MARGIN, buttonRun_ClickEventHandler, "run", true);
            createButton(buttonRecord, "Record", buttonRun.Location.X + BUTTON_WIDTH + MARGIN, buttonRecord_ClickEventHandler, "record", false);
            createButton(buttonStop, "Stop", buttonRecord.Location.X + BUTTON_WIDTH + MARGIN, buttonStop_ClickEventHandler, "stop", false);
            createButton(buttonSavePath, "Set Data Folder", buttonStop.Location.X + BUTTON_WIDTH + MARGIN, buttonSavePath_ClickEventHandler, "save", true);
            createButton(buttonShowCal, "Calibrate", buttonSavePath.Location.X + BUTTON_WIDTH + MARGIN, buttonShowCal_ClickEventHandler, "calibrate", true);
            createButton(buttonUpdate, "Update Firmware", buttonShowCal.Location.X + BUTTON_WIDTH + MARGIN, buttonUpdate_ClickEventHandler, "update", true);
            createButton(buttonAlgorithm, "Update Algorithm", buttonUpdate.Location.X + BUTTON_WIDTH + MARGIN, buttonAlgorithm_ClickEventHandler, "algorithm", true);
            createButton(buttonAbout, "About", buttonAlgorithm.Location.X + BUTTON_WIDTH + MARGIN, buttonAbout_ClickEventHandler, "about", true);
            MinimumSize = new Size(minWidth+30, 420);
        }

        /// <summary>
        /// Icons load from embedded resources named
        /// HighSpeedDataAnalyzer.icons.&lt;imageName&gt;.png. GetManifestResourceStream returns
        /// null for a name that is not embedded, and the image load then fails, so each imageName
        /// must match an embedded file.
        /// </summary>
        private void createButton(Button button, string toolTipText, int left, EventHandler eventHandler, 
                                  string imageName, bool enabled)
        {
            button.Parent = this;
            toolTip.SetToolTip(button, toolTipText);
            button.Location = new Point(left, MARGIN);
			button.Size = new Size(BUTTON_WIDTH, BUTTON_HEIGHT);
            button.Click += new EventHandler(eventHandler);
			button.Image = Image.FromStream(myAssembly.GetManifestResourceStream("HighSpeedDataAnalyzer.icons." + imageName + ".png"));
			button.ImageAlign = ContentAlignment.MiddleLeft;
			button.FlatStyle = FlatStyle.Flat;
			button.FlatAppearance.BorderSize = 0;
			button.Enabled = enabled;
			minWidth = minWidth + button.Width + MARGIN;
        }

        /// <summary>
        /// The status line sits one margin below the button row, at Y = 10 + 42 + 10 = 62.
        /// resizeComponents keeps its width at the client width minus 20 and stacks the grids
        /// beneath it.
        /// </summary>
        private void createStatusLabel()
        {
            labelStatus = new Label();
            labelStatus.Parent = this;
            labelStatus.Text = "Ready";
            labelStatus.Location = new Point(MARGIN, buttonRun.Location.Y + buttonRun.Size.Height + MARGIN);
			labelStatus.Size = new Size(ClientSize.Width - 20, 25);
            labelStatus.BorderStyle = BorderStyle.FixedSingle;
            labelStatus.Font = new Font(labelStatus.Font.FontFamily, 10);
        }

        /// <summary>
        /// The calibration grid starts hidden, read-only and zero-sized. resizeComponents gives it
        /// space to the right of the other grids when it is shown, and calArrivedEventHandler
        /// rebinds it and makes it editable once calibrations arrive from the client.
        /// </summary>
        private void createCalDataGridView()
		{
			calGridView = new DataGridView();
			Controls.Add(calGridView);
            calGridView.Visible = false;
            calGridView.ReadOnly = true;
            calGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
            calGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            calGridView.ColumnHeadersDefaultCellStyle.Font = new Font(calGridView.Font, FontStyle.Bold);
			calGridView.DefaultCellStyle.SelectionBackColor = Color.Gray;
			calGridView.DefaultCellStyle.SelectionForeColor = Color.White;
            calGridView.Location = new Point(0, 0);
            calGridView.Size = new Size(0, 0);
            calGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			calGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
            calGridView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            calGridView.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            calGridView.GridColor = Color.Black;
            calGridView.RowHeadersVisible = false;
			calGridView.AllowUserToAddRows = false;
            calGridView.AutoGenerateColumns = true;
            // Empty DataError handler: bad cell input, such as letters in a numeric column, raises
            // no default error dialog.
            calGridView.DataError += dataGridView_DataError;
            // Each committed edit is forwarded to the client as a CalItem.
            calGridView.CellValueChanged += new DataGridViewCellEventHandler(calGridView_CellValueChanged);
            calGridView.DataSource = dataSet;
            calGridView.DataMember = CAL_TABLE_ID;
        }

        /// <summary>
        /// The only grid besides calibration that users can edit. Its one row holds the file name,
        /// record cycle count and time-domain window, which settingsGridView_CellValueChanged
        /// validates.
        /// </summary>
        private void createSettingsDataGridView()
		{
			settingsGridView = new DataGridView();
			Controls.Add(settingsGridView);
            settingsGridView.ReadOnly = false;
            settingsGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
			settingsGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            settingsGridView.ColumnHeadersDefaultCellStyle.Font = new Font(settingsGridView.Font, FontStyle.Bold);
			settingsGridView.DefaultCellStyle.SelectionBackColor = Color.White;
			settingsGridView.DefaultCellStyle.SelectionForeColor = Color.Black;
            settingsGridView.Location = new Point(0, 0);
            settingsGridView.Size = new Size(0, 0);
            settingsGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			settingsGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			settingsGridView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
			settingsGridView.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            settingsGridView.GridColor = Color.Black;
            settingsGridView.RowHeadersVisible = false;
			settingsGridView.AllowUserToAddRows = false;
            settingsGridView.AutoGenerateColumns = true;
            settingsGridView.DataError += dataGridView_DataError;
            settingsGridView.CellValueChanged += new DataGridViewCellEventHandler(settingsGridView_CellValueChanged);
            settingsGridView.DataSource = dataSet;
            settingsGridView.DataMember = SETTINGS_TABLE_ID;
			// Header clicks cannot reorder the single row.
			foreach (DataGridViewColumn column in settingsGridView.Columns)
			{
				column.SortMode = DataGridViewColumnSortMode.NotSortable;
			}
        }

        /// <summary>
        /// Read-only status grid bound to the one-row Vse table that updateUI refreshes from each
        /// VseMessage.
        /// </summary>
        private void createVseDataGridView()
		{
			vseGridView = new DataGridView();
			Controls.Add(vseGridView);
			vseGridView.ReadOnly = true;
			vseGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
			vseGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
			vseGridView.ColumnHeadersDefaultCellStyle.Font = new Font(vseGridView.Font, FontStyle.Bold);
			vseGridView.DefaultCellStyle.SelectionBackColor = Color.White;
			vseGridView.DefaultCellStyle.SelectionForeColor = Color.Black;
			vseGridView.Location = new Point(0, 0);
			vseGridView.Size = new Size(0, 0);
            vseGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			vseGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			vseGridView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
			vseGridView.CellBorderStyle = DataGridViewCellBorderStyle.Single;
            vseGridView.GridColor = Color.Black;
            vseGridView.RowHeadersVisible = false;
			vseGridView.AllowUserToAddRows = false;
			vseGridView.AutoGenerateColumns = true;
			vseGridView.DataError += dataGridView_DataError;
			vseGridView.DataSource = dataSet;
			vseGridView.DataMember = VSE_TABLE_ID;
			foreach (DataGridViewColumn column in vseGridView.Columns)
			{
				column.SortMode = DataGridViewColumnSortMode.NotSortable;
			}
        }

        /// <summary>
        /// Read-only grid with one row per cylinder, labelled FO1 onward. updateUI overwrites the
        /// row selected by each cylinder's firingOrder.
        /// </summary>
        private void createResultsDataGridView()
		{
			resultsGridView = new DataGridView();
			Controls.Add(resultsGridView);
			resultsGridView.ReadOnly = true;
			resultsGridView.ColumnHeadersDefaultCellStyle.BackColor = Color.Black;
			resultsGridView.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
			resultsGridView.ColumnHeadersDefaultCellStyle.Font = new Font(resultsGridView.Font, FontStyle.Bold);
			resultsGridView.DefaultCellStyle.SelectionBackColor = Color.White;
			resultsGridView.DefaultCellStyle.SelectionForeColor = Color.Black;
			resultsGridView.Location = new Point(0, 0);
			resultsGridView.Size = new Size(0, 0);
			resultsGridView.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCellsExceptHeaders;
			resultsGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
			resultsGridView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
			resultsGridView.CellBorderStyle = DataGridViewCellBorderStyle.Single;
			resultsGridView.GridColor = Color.Black;
			resultsGridView.RowHeadersVisible = false;
			resultsGridView.AllowUserToAddRows = false;
			resultsGridView.AutoGenerateColumns = true;
			resultsGridView.DataError += dataGridView_DataError;
			resultsGridView.DataSource = dataSet;
			resultsGridView.DataMember = RESULTS_TABLE_ID;
			foreach (DataGridViewColumn column in resultsGridView.Columns)
			{
				column.SortMode = DataGridViewColumnSortMode.NotSortable;
			}
        }

        /// <summary>
        /// Angular-domain plot: one ZedGraph control holding two panes, pressure on top and
        /// heat-release rate below, with synchronized X axes so zooming one zooms the other. Each
        /// cylinder gets a curve named FO1, FO2 and so on in both panes. colors has four entries,
        /// so NUMBER_OF_CYLINDERS must not exceed four.
        /// </summary>
        private void createGraph()
        {
            zedGraph = new ZedGraphControl();
            zedGraph.Parent = this;
            zedGraph.Location = new Point(MARGIN, resultsGridView.Location.Y + resultsGridView.Size.Height + MARGIN);
            zedGraph.Size = new Size(labelStatus.Width, ClientSize.Height - labelStatus.Height - vseGridView.Height - resultsGridView.Height - 20);
			zedGraph.IsSynchronizeXAxes = true;
            zedGraph.ContextMenuBuilder += new ZedGraphControl.ContextMenuBuilderEventHandler(MyContextMenuBuilder);
            Graphics graphics = CreateGraphics();

            topPane = zedGraph.GraphPane;
            topPane.BaseDimension = 8.0f;
            topPane.Title.Text = "";
            topPane.XAxis.Title.Text = "Crank Angle (deg)";
            topPane.YAxis.Title.Text = "Pressure (bar)";
            // The top pane takes the upper half of the control. resizeComponents repeats this
            // split whenever the window changes size.
            topPane.ReSize(graphics, new RectangleF(0.0f, 0.0f, zedGraph.Size.Width, (int)(0.5*zedGraph.Size.Height)));
            topPane.XAxis.MajorGrid.IsVisible = true;
            topPane.YAxis.MajorGrid.IsVisible = true;
            topPane.XAxis.MajorGrid.Color = Color.Gray;
            topPane.YAxis.MajorGrid.Color = Color.Gray;

            // Clone copies the top pane's base size and grid styling. The copy is then added as
            // the second pane in the MasterPane, retitled, and placed in the lower half.
            bottomPane = topPane.Clone();
            zedGraph.MasterPane.Add(bottomPane);
            bottomPane.XAxis.Title.Text = "Crank Angle (deg)";
            bottomPane.YAxis.Title.Text = "Heat Release Rate (J/deg)";
            bottomPane.ReSize(graphics, new RectangleF(0.0f, (int)(0.5*zedGraph.Size.Height), zedGraph.Size.Width, (int)(0.5*zedGraph.Size.Height)));

            Color[] colors = new Color[] {Color.Blue, Color.DarkOrange, Color.Green, Color.Red};

            topLists = new PointPairList[TcpClient.NUMBER_OF_CYLINDERS];
            bottomLists = new PointPairList[TcpClient.NUMBER_OF_CYLINDERS];
            for (int i=0; i<TcpClient.NUMBER_OF_CYLINDERS; i++)
            {
                topLists[i] = new PointPairList();
                topPane.CurveList.Add(new LineItem("FO" + (i+1), topLists[i], colors[i], SymbolType.None, 2));

                bottomLists[i] = new PointPairList();
                bottomPane.CurveList.Add(new LineItem("FO" + (i+1), bottomLists[i], colors[i], SymbolType.None, 2));
            }

            zedGraph.AxisChange();
            zedGraph.Invalidate();
        }

        /// <summary>
        /// Time-domain plot laid out like the angular one but hidden until updateUI shows
        /// time-domain data. Analog channels CH1 and up go on top, and counters named CRANK and CAM
        /// go below. Five colors and two counter names limit NUMBER_OF_ANALOG_INPUTS to five and
        /// NUMBER_OF_COUNTER_INPUTS to two; the counters reuse the first colors.
        /// </summary>
        private void createGraphTD()
        {
            zedGraphTD = new ZedGraphControl();
            zedGraphTD.Parent = this;
            zedGraphTD.Visible = false;
            zedGraphTD.Location = new Point(MARGIN, resultsGridView.Location.Y + resultsGridView.Size.Height + MARGIN);
            zedGraphTD.Size = new Size(labelStatus.Width, ClientSize.Height - labelStatus.Height - vseGridView.Height - resultsGridView.Height - 20);
			zedGraphTD.IsSynchronizeXAxes = true;
            zedGraphTD.ContextMenuBuilder += new ZedGraphControl.ContextMenuBuilderEventHandler(MyContextMenuBuilder);
            Graphics graphics = CreateGraphics();

            topPaneTD = zedGraphTD.GraphPane;
            topPaneTD.BaseDimension = 8.0f;
            topPaneTD.Title.Text = "";
            topPaneTD.XAxis.Title.Text = "Time (sec)";
            topPaneTD.YAxis.Title.Text = "Volatge (V)";
            topPaneTD.ReSize(graphics, new RectangleF(0.0f, 0.0f, zedGraphTD.Size.Width, (int)(0.5*zedGraphTD.Size.Height)));
            topPaneTD.XAxis.MajorGrid.IsVisible = true;
            topPaneTD.YAxis.MajorGrid.IsVisible = true;
            topPaneTD.XAxis.MajorGrid.Color = Color.Gray;
            topPaneTD.YAxis.MajorGrid.Color = Color.Gray;

            bottomPaneTD = topPaneTD.Clone();
            zedGraphTD.MasterPane.Add(bottomPaneTD);
            bottomPaneTD.XAxis.Title.Text = "Time (sec)";
            bottomPaneTD.YAxis.Title.Text = "Counter Value";
            bottomPaneTD.ReSize(graphics, new RectangleF(0.0f, (int)(0.5*zedGraphTD.Size.Height), zedGraphTD.Size.Width, (int)(0.5*zedGraphTD.Size.Height)));

            Color[] colors = new Color[] {Color.Blue, Color.DarkOrange, Color.Green, Color.Red, Color.Black};

            topListsTD = new PointPairList[TcpClient.NUMBER_OF_ANALOG_INPUTS];
            bottomListsTD = new PointPairList[TcpClient.NUMBER_OF_COUNTER_INPUTS];
            for (int i=0; i<TcpClient.NUMBER_OF_ANALOG_INPUTS; i++)
            {
                topListsTD[i] = new PointPairList();
                topPaneTD.CurveList.Add(new LineItem("CH" + (i+1), topListsTD[i], colors[i], SymbolType.None, 2));
            }
            var counterNames = new string[]{"CRANK","CAM"};
            for (int i=0; i<TcpClient.NUMBER_OF_COUNTER_INPUTS; i++)
            {
                bottomListsTD[i] = new PointPairList();
                bottomPaneTD.CurveList.Add(new LineItem(counterNames[i], bottomListsTD[i], colors[i], SymbolType.None, 2));
            }

            zedGraphTD.AxisChange();
            zedGraphTD.Invalidate();
        }

        /// <summary>
        /// Tables are created before any grid, so each grid can bind to its DataMember inside its
        /// create method.
        /// </summary>
        private void createDataSet()
        {
            dataSet = new DataSet();
            addSettingsTableToDataSet();
            addCalTableToDataSet();
            addVseTableToDataSet();
            addResultsTableToDataSet();
        }

        /// <summary>
        /// Empty until calArrivedEventHandler replaces it with a table holding the client's
        /// calibration list.
        /// </summary>
        private void addCalTableToDataSet()
        {
            DataTable table = new DataTable(CAL_TABLE_ID);
            addColumnToDataSet(table, typeof(string), "Cal");
            addColumnToDataSet(table, typeof(double), "Value");
            dataSet.Tables.Add(table);
        }

        /// <summary>
        /// Defaults in the single row are file name DataFile, one record cycle and a 0.1 s
        /// time-domain window. The settings handler resets to these same values on invalid input.
        /// </summary>
        private void addSettingsTableToDataSet()
        {
            DataTable table = new DataTable(SETTINGS_TABLE_ID);
            addColumnToDataSet(table, typeof(string), FILENAME);
            addColumnToDataSet(table, typeof(uint), NUMBER_OF_CYCLES);
            addColumnToDataSet(table, typeof(double), TIME_DOMAIN_RANGE_SEC);
            DataRow row = table.NewRow();
            row[FILENAME] = "DataFile";
            row[NUMBER_OF_CYCLES] = 1;
            row[TIME_DOMAIN_RANGE_SEC] = 0.1;
            table.Rows.Add(row);
            dataSet.Tables.Add(table);
        }

        /// <summary>
        /// Status columns use the VseMessage enum types directly. Only the firmware text starts
        /// filled; the other cells stay DBNull until the first VseMessage arrives.
        /// </summary>
        private void addVseTableToDataSet()
        {
            DataTable table = new DataTable(VSE_TABLE_ID);
            addColumnToDataSet(table, typeof(string), FIRMWARE_VER);
            addColumnToDataSet(table, typeof(VseMessage.HsdaState), STATE);
            addColumnToDataSet(table, typeof(VseMessage.HsdaFaultCode), LAST_FAULT_CODE);
            addColumnToDataSet(table, typeof(uint), NUM_SYNC_ATTEMPTS);
            addColumnToDataSet(table, typeof(uint), NUM_SYNC_FAILURES);
            addColumnToDataSet(table, typeof(uint), NUM_CAN_SENT);
            addColumnToDataSet(table, typeof(uint), NUM_CAN_FAILED);
            DataRow row = table.NewRow();
            row[FIRMWARE_VER] = "N/A";
            table.Rows.Add(row);
            dataSet.Tables.Add(table);
        }

        /// <summary>
        /// Rows are created once, labelled FO1 to FO&lt;NUMBER_OF_CYLINDERS&gt;. Numeric cells stay
        /// empty until updateUI fills them, and row index i is where firingOrder value i is
        /// written.
        /// </summary>
        private void addResultsTableToDataSet()
        {
            DataTable table = new DataTable(RESULTS_TABLE_ID);
            addColumnToDataSet(table, typeof(string), CYLINDER);
            addColumnToDataSet(table, typeof(double), CA50);
            addColumnToDataSet(table, typeof(double), GROSS_IMEP);
            addColumnToDataSet(table, typeof(double), NET_IMEP);
            addColumnToDataSet(table, typeof(double), PUMP_LOSS);
            addColumnToDataSet(table, typeof(double), MAX_P);
            addColumnToDataSet(table, typeof(double), MAX_P_ANGLE);
            addColumnToDataSet(table, typeof(double), MAX_P_RATE);
            addColumnToDataSet(table, typeof(double), HR50);
            addColumnToDataSet(table, typeof(double), ENG_SPEED);
            addColumnToDataSet(table, typeof(double), P_MANIFOLD);
            addColumnToDataSet(table, typeof(double), P_SHIFT);
            for (int i=0; i<TcpClient.NUMBER_OF_CYLINDERS; i++)
            {
                DataRow row = table.NewRow();
                row[CYLINDER] = string.Format("FO{0}", i+1);
                table.Rows.Add(row);
            }
            dataSet.Tables.Add(table);
        }

        /// <summary>
        /// Shared by the initial tables and by the calibration table rebuilt in
        /// calArrivedEventHandler.
        /// </summary>
        private void addColumnToDataSet(DataTable table, Type type, string columnName)
        {
            var column = new DataColumn();
            column.DataType = type;
            column.ColumnName = columnName;
            table.Columns.Add(column);
        }

        /// <summary>
        /// Layout is recomputed on first show, when ClientSize is final, and again on every resize.
        /// </summary>
        private void HsdaForm_Shown(object sender, EventArgs e)
        {
            resizeComponents();
        }

        private void HsdaForm_Resize(object sender, EventArgs e)
        {
            resizeComponents();
        }

        /// <summary>
        /// Stacks the settings, Vse and results grids under the status label, each as tall as its
        /// visible rows plus header plus padding. Calibration goes to the right, spanning all
        /// three. With a label width of 1000 and calibration visible, the left grids are 600 wide
        /// and calibration gets 1000 − 600 − 20 = 380. Both graphs get the same remaining area,
        /// with panes split into halves, because updateUI shows only one of them at a time.
        /// </summary>
        private void resizeComponents()
        {
            labelStatus.Width = ClientSize.Width - 20;
            settingsGridView.Location = new Point(labelStatus.Location.X, labelStatus.Location.Y + labelStatus.Size.Height);
            settingsGridView.Width = calGridView.Visible? (int)(0.6*labelStatus.Width): labelStatus.Width;
            settingsGridView.Height = settingsGridView.Rows.GetRowsHeight(DataGridViewElementStates.Visible) + settingsGridView.ColumnHeadersHeight + 20;
			vseGridView.Location = new Point(settingsGridView.Location.X, settingsGridView.Location.Y + settingsGridView.Size.Height);
            vseGridView.Width = settingsGridView.Width;
            vseGridView.Height = vseGridView.Rows.GetRowsHeight(DataGridViewElementStates.Visible) + vseGridView.ColumnHeadersHeight + 20;
			resultsGridView.Location = new Point(vseGridView.Location.X, vseGridView.Location.Y + vseGridView.Size.Height);
            resultsGridView.Width = vseGridView.Width;
            resultsGridView.Height = resultsGridView.Rows.GetRowsHeight(DataGridViewElementStates.Visible) + resultsGridView.ColumnHeadersHeight + 30;
            calGridView.Location = new Point(settingsGridView.Location.X + settingsGridView.Width + 20, settingsGridView.Location.Y);
            calGridView.Width = labelStatus.Width - settingsGridView.Width - 20;
            calGridView.Height = settingsGridView.Height + vseGridView.Height + resultsGridView.Height;
            Graphics graphics = CreateGraphics();

            zedGraph.Location = new Point(MARGIN, resultsGridView.Location.Y + resultsGridView.Size.Height);
            zedGraph.Width = labelStatus.Width;
            // Height left after the label, the three grids, one button height and 30 pixels of
            // margin.
            zedGraph.Height = ClientSize.Height - labelStatus.Height - settingsGridView.Height - vseGridView.Height - resultsGridView.Height - BUTTON_HEIGHT - 30;
            topPane.ReSize(graphics, new RectangleF(0.0f, 0.0f, zedGraph.Size.Width, (int)(0.5*zedGraph.Size.Height)));
            bottomPane.ReSize(graphics, new RectangleF(0.0f, (int)(0.5*zedGraph.Size.Height), zedGraph.Size.Width, (int)(0.5*zedGraph.Size.Height)));

            zedGraphTD.Location = new Point(MARGIN, resultsGridView.Location.Y + resultsGridView.Size.Height);
            zedGraphTD.Width = labelStatus.Width;
            zedGraphTD.Height = ClientSize.Height - labelStatus.Height - settingsGridView.Height - vseGridView.Height - resultsGridView.Height - BUTTON_HEIGHT - 30;
            topPaneTD.ReSize(graphics, new RectangleF(0.0f, 0.0f, zedGraphTD.Size.Width, (int)(0.5*zedGraphTD.Size.Height)));
            bottomPaneTD.ReSize(graphics, new RectangleF(0.0f, (int)(0.5*zedGraphTD.Size.Height), zedGraphTD.Size.Width, (int)(0.5*zedGraphTD.Size.Height)));
            graphics.Dispose();
        }

        private void dataGridView_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
        }

        /// <summary>
        /// Reads the edited row from the dataset table, which after calArrivedEventHandler is the
        /// same table the grid shows, and sends its index, name and value. Any exception, such as
        /// an empty Value cell failing the double cast or an error thrown by processCalChanges,
        /// produces one message box. The edited value stays in the grid either way.
        /// </summary>
        private void calGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            try
            {
                DataRow row = dataSet.Tables[CAL_TABLE_ID].Rows[e.RowIndex];
                var name = (string)row["Cal"];
                var value = (double)row["Value"];
                tcpClient.processCalChanges(new CalItem(e.RowIndex, name, value));
            }
            catch (Exception)
            {
                MessageBox.Show("The calibration change was not sent to the device", "Calibration Error");
            }
        }

        /// <summary>
        /// Validates the single settings row after an edit and writes back the default when a value
        /// is out of bounds. A name containing a character from Path.GetInvalidFileNameChars
        /// reverts to DataFile. A cycle count outside 1 to MAX_NUMBER_OF_CYCLES, say 0, reverts to
        /// 1. A window outside 0.01 to 10.0 s, say 20, reverts to 0.1.
        /// </summary>
        private void settingsGridView_CellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            var colName = dataSet.Tables[SETTINGS_TABLE_ID].Columns[e.ColumnIndex].ColumnName;
            if (colName.Equals(FILENAME))
            {
                var filename = (string)dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][e.ColumnIndex];
                if (!IsValidFilename(filename))
                {
                    dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][e.ColumnIndex] = "DataFile";
                    MessageBox.Show("\"" + filename + "\" is not a valid file name", "Invalid Filename Error");
                }
            }
            else if (colName.Equals(NUMBER_OF_CYCLES))
            {
                var cyclesNum = Convert.ToInt32(dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][e.ColumnIndex]);
                if ((cyclesNum < 1) || (cyclesNum > TcpClient.MAX_NUMBER_OF_CYCLES))
                {
                    dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][e.ColumnIndex] = 1;
                    MessageBox.Show("\"" + cyclesNum + "\" is outside of allowed range [1 to " + TcpClient.MAX_NUMBER_OF_CYCLES + "]", "Out of Range Error");
                }
            }
            else if (colName.Equals(TIME_DOMAIN_RANGE_SEC))
            {
                var value = Convert.ToDouble(dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][e.ColumnIndex]);
                if ((value < 0.01) || (value > 10.0))
                {
                    dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][e.ColumnIndex] = 0.1;
                    MessageBox.Show("\"" + value + "\" is outside of allowed range [0.01 to 10.0]", "Out of Range Error");
                }
                // Any window edit, accepted or reset, changes the number of samples shown, so the
                // time-domain axes are refitted on the next plot.
                isFirstPlot = true;
            }
        }

        /// <summary>
        /// Builds a regex character class from the escaped invalid file-name characters; any
        /// occurrence makes the name invalid. An empty name contains none of them and passes.
        /// </summary>
        private bool IsValidFilename(string testName)
        {
            var containsInvalidChars = new Regex("[" + Regex.Escape(new String(Path.GetInvalidFileNameChars())) + "]");
            if (containsInvalidChars.IsMatch(testName))
            {
                return false;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Disables Run and both update buttons for the session and enables Record and Stop.
        /// Refresh paints the status at once, before tcpClient.start runs on this thread. The
        /// polling thread is not started here but by calArrivedEventHandler.
        /// </summary>
        private void buttonRun_ClickEventHandler(object clickSender, EventArgs eventArgs)
        {
            isRunning = true;
            buttonRun.Enabled = false;
            buttonRecord.Enabled = true;
            buttonStop.Enabled = true;
            buttonUpdate.Enabled = false;
            buttonAlgorithm.Enabled = false;
            labelStatus.Text = "Connecting...";
            labelStatus.Refresh();
            tcpClient.start(true);
        }

        /// <summary>
        /// Recording needs a save folder. If none is set yet, the folder dialog opens, and
        /// cancelling it returns without calling the client. Record is re-enabled by a
        /// recording-done callback or by Stop.
        /// </summary>
        private void buttonRecord_ClickEventHandler(object clickSender, EventArgs eventArgs)
        {
            if (savePath == null)
            {
                if(!setSavePath())
                {
                    labelStatus.Text = "Recording cancelled";
                    return;
                }
            }

            buttonRecord.Enabled = false;
            labelStatus.Text = "Recording";
            labelStatus.Refresh();

            // The cell is unboxed as uint, which matches the settings column type.
            tcpClient.startRecording((uint)dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][NUMBER_OF_CYCLES]);
        }

        /// <summary>
        /// Background polling loop, started by calArrivedEventHandler. Each pass copies any new
        /// VseMessage into the Vse row, then draws either the latest angular-domain cycle or, when
        /// none is available, the newest time-domain window, then sleeps 50 ms. Invoke waits for
        /// the UI thread to run the delegate, so lambdas that capture loop variables see their
        /// current values.
        /// </summary>
        private void updateUI()
        {
            try
            {
                while (isRunning && isAlive)
                {
                    var vseMessage = tcpClient.getVseMessage();
                    if (vseMessage != null) vseGridView.Invoke(new Action(() =>
                    {
                        var row = dataSet.Tables[VSE_TABLE_ID].Rows[0];
                        row[FIRMWARE_VER] = vseMessage.firmwareVersion;
                        row[STATE] = vseMessage.state;
                        row[LAST_FAULT_CODE] = vseMessage.lastFaultCode;
                        row[NUM_SYNC_ATTEMPTS] = vseMessage.numberOfSyncAttempts;
                        row[NUM_SYNC_FAILURES] = vseMessage.numberOfSyncFailures;
                        row[NUM_CAN_SENT] = vseMessage.numberOfCanSent;
                        row[NUM_CAN_FAILED] = vseMessage.numberOfCanFailed;
                    }));

                    if (tcpClient.isAngularDomainDataAvailable())
                    {
                        var cycleData = tcpClient.getLastCycleData();
                        foreach (var cylinderData in cycleData.getCylinders())
                        {
                            // Each non-null cylinder writes its rounded results into the results
                            // row and replaces its own curves: pressure over crankAngleArray, and
                            // heat-release rate over crankAngleArray180.
                            if (cylinderData != null) zedGraph.Invoke(new Action(() =>
                            {
                                var firingOrder = cylinderData.firingOrder;
                                var result = cylinderData.analysisResult;
                                // firingOrder works as a zero-based index: 0 selects the row
                                // labelled FO1 and the first curve in each pane.
                                DataRow row = dataSet.Tables[RESULTS_TABLE_ID].Rows[(int)firingOrder];
                                row[ENG_SPEED] = Math.Round(result.engineSpeed, 0);
                                row[P_SHIFT] = Math.Round(result.pressureShift, 1);
                                row[P_MANIFOLD] = Math.Round(result.pressureManifold, 1);
                                row[MAX_P] = Math.Round(result.maxPressure, 1);
                                row[MAX_P_ANGLE] = Math.Round(result.maxPressureAngle, 1);
                                row[MAX_P_RATE] = Math.Round(result.maxPressureRiseRate, 1);
                                row[HR50] = Math.Round(result.heatRelease50, 0);
                                row[CA50] = Math.Round(result.crankAngle50, 1);
                                row[GROSS_IMEP] = Math.Round(result.grossImep, 1);
                                row[NET_IMEP] = Math.Round(result.netImep, 1);
                                row[PUMP_LOSS] = Math.Round(result.pumpingLoss, 1);
                                // Clear followed by Add replaces the curve's points rather than
                                // appending to them.
                                topLists[firingOrder].Clear();
                                bottomLists[firingOrder].Clear();
                                topLists[firingOrder].Add(cylinderData.crankAngleArray, cylinderData.pressureArray);
                                bottomLists[firingOrder].Add(cylinderData.crankAngleArray180, cylinderData.heatReleaseRateArray);
                                // This code already runs on the UI thread, so these nested Invoke
                                // calls execute directly.
                                if (isFirstPlot)
                                {
                                    zedGraph.Invoke(new Action(() => zedGraph.RestoreScale(topPane)));
                                    zedGraph.Invoke(new Action(() => zedGraph.RestoreScale(bottomPane)));
                                    isFirstPlot = false;
                                }
                            }));
                        }
                        // The first angular cycle after a time-domain display swaps the visible
                        // graph and refits both panes to the new data.
                        if (!zedGraph.Visible)
                        {
                            zedGraph.Invoke(new Action(() => zedGraph.Visible = true));
                            zedGraphTD.Invoke(new Action(() => zedGraphTD.Visible = false));
                            zedGraph.Invoke(new Action(() => zedGraph.RestoreScale(topPane)));
                            zedGraph.Invoke(new Action(() => zedGraph.RestoreScale(bottomPane)));
                        }
                        zedGraph.Invoke(new Action(() => zedGraph.Invalidate()));
                    }
                    else
                    {
                        // The window holds 50,000 samples per second of range: 0.1 s gives 5,000
                        // points and a decimation ratio of 1, and 10 s gives 500,000 points and a
                        // ratio of 100. Nothing is drawn until the client's buffer position
                        // reaches that count.
                        var timerangesec = (double)dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][TIME_DOMAIN_RANGE_SEC];
                        var numPointsToshow = (int)(timerangesec*50000);
                        if (tcpClient.getTimeDomainBufferPos() >= numPointsToshow)
                        {
                            var data = tcpClient.getTimeDomainData(numPointsToshow);

                            var length = data.time.Length;
                            // Integer division gives 0 for windows under 5,000 samples, such as
                            // 0.01 s = 500 samples. Clamping to 1 keeps every sample and avoids a
                            // modulo by zero below.
                            var decimationRatio = length/MAX_NUM_POINTS_TO_PLOT_IN_TIME_DOMAIN;
                            if (decimationRatio < 1) { decimationRatio = 1; }

                            // Keeps samples whose index is a multiple of the ratio. With 500,000
                            // samples and a ratio of 100, that is indices 0, 100 and so on up to
                            // 499,900, giving 5,000 points per channel.
                            for (int ch=0; ch<TcpClient.NUMBER_OF_ANALOG_INPUTS; ch++) zedGraphTD.Invoke(new Action(() =>
                            {
                                topListsTD[ch].Clear();
                                for (int i=0; i<length; i++)
                                {
                                    if (i%decimationRatio == 0)
                                    {
                                        topListsTD[ch].Add(data.time[i], data.analogChannels[ch][i]);
                                    }
                                }
                            }));
                            for (int ch=0; ch<TcpClient.NUMBER_OF_COUNTER_INPUTS; ch++) zedGraphTD.Invoke(new Action(() =>
                            {
                                bottomListsTD[ch].Clear();
                                for (int i=0; i<length; i++)
                                {
                                    if (i%decimationRatio == 0)
                                    {
                                        bottomListsTD[ch].Add(data.time[i], data.counterChannels[ch][i]);    
                                    }
                                }
                            }));
                            if (isFirstPlot)
                            {
                                zedGraphTD.Invoke(new Action(() => zedGraphTD.RestoreScale(topPaneTD)));
                                zedGraphTD.Invoke(new Action(() => zedGraphTD.RestoreScale(bottomPaneTD)));
                                isFirstPlot = false;
                            }
                            if (!zedGraphTD.Visible)
                            {
                                zedGraph.Invoke(new Action(() => zedGraph.Visible = false));
                                zedGraphTD.Invoke(new Action(() => zedGraphTD.Visible = true));
                                zedGraphTD.Invoke(new Action(() => zedGraphTD.RestoreScale(topPaneTD)));
                                zedGraphTD.Invoke(new Action(() => zedGraphTD.RestoreScale(bottomPaneTD)));
                            }
                            zedGraphTD.Invoke(new Action(() => zedGraphTD.Invalidate()));
                            // Waits one window length before the next pass. With 0.1 s, a fresh
                            // window is drawn about every 150 ms, counting the 50 ms poll sleep.
                            Thread.Sleep((int)(timerangesec*1000));
                        }
                    }
                    Thread.Sleep(UI_UPDATE_PERIOD_MS);
                }
            }
            catch (Exception)
            {
                // Any exception in the loop ends this thread. After one second, a fresh thread
                // re-enters updateUI if the session is still running, so polling resumes with a
                // new loop.
                Thread.Sleep(1000);
                if (isRunning && isAlive)
                {
                    Thread thread = new Thread(updateUI);
                    thread.Start();
                }
            }
        }

        /// <summary>
        /// Client callback: any reported status is shown with its code and ends the session through
        /// stop(). It does nothing once the form is closing.
        /// </summary>
        private void statusChangedEventHandler(string status, int code)
        {
            if (isAlive)
            {
                labelStatus.Invoke(new Action(() => labelStatus.Text = status + "  (" + code + ")"));
                stop();
            }
        }

        /// <summary>
        /// Client callback carrying the calibration list; it completes startup after Run. The old
        /// calibration table is removed and a new one with the same name is added, so
        /// calGridView_CellValueChanged's dataSet lookup finds the new rows. The grid is then bound
        /// straight to the new table; when hidden it is shown for the assignment and hidden again,
        /// ending in its earlier state. Finally the status reads Running and a new updateUI thread
        /// starts polling.
        /// </summary>
        private void calArrivedEventHandler(IList<CalItem> calItems)
        {
            if (isAlive)
            {
                calGridView.Invoke(new Action(() => 
                {
                    dataSet.Tables.Remove(CAL_TABLE_ID);
                    var newTable = new DataTable(CAL_TABLE_ID);
                    dataSet.Tables.Add(newTable);
                    addColumnToDataSet(newTable, typeof(string), "Cal");
                    addColumnToDataSet(newTable, typeof(double), "Value");
                    foreach (var calItem in calItems)
                    {
                        DataRow row = newTable.NewRow();
                        newTable.Rows.Add(row);
                        row["Cal"] = calItem.name;
                        row["Value"] = calItem.value;
                    }
                    if (!calGridView.Visible)
                    {
                        calGridView.Visible = true;
                        calGridView.DataSource = newTable;
                        calGridView.Visible = false;
                    }
                    else
                    {
                        calGridView.DataSource = newTable;
                    }
                    // Non-sortable columns keep the grid's row order equal to the table's row
                    // order. calGridView_CellValueChanged relies on this when it reads
                    // Rows[e.RowIndex] and sends that index. The grid becomes editable here, and
                    // stop() makes it read-only again.
                    foreach (DataGridViewColumn column in calGridView.Columns)
                    {
                        column.SortMode = DataGridViewColumnSortMode.NotSortable;
                        calGridView.ReadOnly = false;
                    }
                }));
                labelStatus.Invoke(new Action(() => labelStatus.Text = "Running"));
                Thread thread = new Thread(updateUI);
                thread.Start();
            }
        }

        /// <summary>
        /// Writes the recorded angular-domain cycles to savePath, as the settings file name plus
        /// _MM-dd-yy_HH-mm-ss from the local clock plus .csv. When zero cycles were recorded, only
        /// the status changes. It is called by the client and also directly from Stop, so control
        /// changes go through Invoke, which works from either thread. The CSV is written on the
        /// calling thread.
        /// </summary>
        private void recordingDoneEventHandler()
        {
            if (isAlive)
            {
                if (tcpClient.getNumberOfCyclesRecorded() > 0)
                {
                    var fullPath = Path.Combine(savePath, dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][FILENAME] + DateTime.Now.ToString("_MM-dd-yy_HH-mm-ss") + ".csv");
                    labelStatus.Invoke(new Action(() => labelStatus.Text = "Recording Done. Writing data to " + fullPath));
                    csvDataLogger.logData(fullPath, tcpClient.getRecordedCycles(), tcpClient.getNumberOfCyclesRecorded());
                    labelStatus.Invoke(new Action(() => labelStatus.Text = "Saved data to " + fullPath + ".  Running."));
                }
                else
                {
                    labelStatus.Invoke(new Action(() => labelStatus.Text = "No data recorded.  Running."));
                }
                buttonRecord.Invoke(new Action(() => buttonRecord.Enabled = true));
            }
        }

        /// <summary>
        /// Time-domain counterpart. The client passes the captured data itself, and it is written
        /// to the same kind of timestamped path without any count check.
        /// </summary>
        private void recordingDoneEventHandlerTD(TimeDomainData data)
        {
            if (isAlive)
            {
                    var fullPath = Path.Combine(savePath, dataSet.Tables[SETTINGS_TABLE_ID].Rows[0][FILENAME] + DateTime.Now.ToString("_MM-dd-yy_HH-mm-ss") + ".csv");
                    labelStatus.Invoke(new Action(() => labelStatus.Text = "Recording Done. Writing data to " + fullPath));
                    csvDataLogger.logData(fullPath, data);
                    labelStatus.Invoke(new Action(() => labelStatus.Text = "Saved data to " + fullPath + ".  Running."));
                    buttonRecord.Invoke(new Action(() => buttonRecord.Enabled = true));
            }
        }

        /// <summary>
        /// Stop has two roles. While recording it only ends the recording: in time-domain view
        /// nothing is saved and Record is re-enabled, while in angular view the cycles gathered so
        /// far are written at once by calling recordingDoneEventHandler on the UI thread. When not
        /// recording, it ends the whole session.
        /// </summary>
        private void buttonStop_ClickEventHandler(object senderButton, EventArgs e)
        {
            if (tcpClient.getIsRecording())
            {
                tcpClient.stopRecording();
                if (zedGraphTD.Visible) 
                {
                    labelStatus.Text = "No data recorded.  Running.";
                    buttonRecord.Enabled = true;
                }
                else
                {
                    recordingDoneEventHandler();
                }
            }
            else
            {
                stop();
                labelStatus.Text = "Ready";
            }
        }

        /// <summary>
        /// Ends a session, called either from the UI thread by Stop or from a client status
        /// callback; buttons return to the idle layout through Invoke so both callers work.
        /// Clearing isRunning makes updateUI leave its loop at its next check. The calibration grid
        /// stays read-only until calibrations arrive again.
        /// </summary>
        private void stop()
        {
            tcpClient.stop();
            isRunning = false;
            buttonStop.Invoke(new Action(() => buttonStop.Enabled = false));
            buttonRecord.Invoke(new Action(() => buttonRecord.Enabled = false));
            buttonRun.Invoke(new Action(() => buttonRun.Enabled = true));
            buttonUpdate.Invoke(new Action(() => buttonUpdate.Enabled = true));
            buttonAlgorithm.Invoke(new Action(() => buttonAlgorithm.Enabled = true));
            calGridView.Invoke(new Action(() => calGridView.ReadOnly = true));
        }

        /// <summary>
        /// Asks for confirmation, then runs flash.firmwareUpdate on the UI thread, so the window
        /// does not respond until that call returns. Its string result is shown as-is. The four
        /// buttons are disabled around the work and all re-enabled afterwards, whatever the
        /// outcome.
        /// </summary>
        private void buttonUpdate_ClickEventHandler(object senderButton, EventArgs e)
        {
            buttonRun.Enabled = false;
            buttonStop.Enabled = false;
            buttonAlgorithm.Enabled = false;
            buttonUpdate.Enabled = false;
            labelStatus.Text = "Starting Firmware Update...";
            string message = "Do you want to update ADAM firmware?";
            string caption = "Firmware Update"; 
            var buttons = MessageBoxButtons.YesNo;
            DialogResult result = MessageBox.Show(message, caption, buttons);
            if (result == DialogResult.Yes)
            {
                string updateResult = flash.firmwareUpdate();
                labelStatus.Text = "Firmware Update Result: " + updateResult;
            } 
            else 
            {
                labelStatus.Text = "Firmware Update Cancelled";
            }
            buttonRun.Enabled = true;
            buttonStop.Enabled = true;
            buttonAlgorithm.Enabled = true;
            buttonUpdate.Enabled = true;
        }

        /// <summary>
        /// Lets the user pick a .c file and passes its path to flash.algorithmUpdate. Only the
        /// exact string "Success" counts as success; any other result text is shown in an error
        /// box. Run and Algorithm are disabled only while this runs.
        /// </summary>
        private void buttonAlgorithm_ClickEventHandler(object senderButton, EventArgs e)
        {
            buttonRun.Enabled = false;
            buttonAlgorithm.Enabled = false;
            labelStatus.Text = "Starting Algorithm Update...";
            OpenFileDialog fileDialog = new OpenFileDialog(); 
            fileDialog.Filter = "C Source Code (*.c)|*.c"; 
            fileDialog.FilterIndex = 0; 
            fileDialog.RestoreDirectory = true; 
            if (fileDialog.ShowDialog() == DialogResult.OK) 
            { 
                string algorithmResult = flash.algorithmUpdate(fileDialog.FileName); 
                if (!algorithmResult.Equals("Success"))
                {
                    MessageBox.Show(algorithmResult, "Algorithm Modification Error");
                    labelStatus.Text = "Algorithm Update Failed";
                }
                else
                {
                    labelStatus.Text = "Algorithm Update Result: " + algorithmResult;
                }
            }
            else 
            {
                labelStatus.Text = "Cancelled Algorithm Update";
            }
            buttonRun.Enabled = true;
            buttonAlgorithm.Enabled = true;
        }

        private void buttonSavePath_ClickEventHandler(object senderButton, EventArgs e)
        {
            setSavePath();
        }

        /// <summary>
        /// Returns true and sets savePath only when the dialog is confirmed with a non-blank
        /// folder; cancelling keeps any earlier folder. The dialog is disposed on every path.
        /// </summary>
        private bool setSavePath()
        {
            using (var folderBrowserDialog = new FolderBrowserDialog())
            {
                DialogResult result = folderBrowserDialog.ShowDialog();

                if (result == DialogResult.OK && !string.IsNullOrWhiteSpace(folderBrowserDialog.SelectedPath))
                {
                    savePath = folderBrowserDialog.SelectedPath;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Toggles the calibration grid and redoes the layout. The left grids narrow to 60 % of the
        /// width while it is shown and return to full width when it is hidden.
        /// </summary>
        private void buttonShowCal_ClickEventHandler(object senderButton, EventArgs e)
        {
            calGridView.Visible = !calGridView.Visible;
            toolTip.SetToolTip(buttonShowCal, calGridView.Visible? "Hide Calibrations" : "Calibrate");
            resizeComponents();
        }

        /// <summary>
        /// Opens a new modeless About window on each click.
        /// </summary>
        private void buttonAbout_ClickEventHandler(object senderButton, EventArgs e)
        {
            var about = new AboutForm();
            about.Show();
        }

        /// <summary>
        /// Strips each graph's context menu down to the item tagged "set_default". Items to drop
        /// are collected first, because removing from menu.Items inside the foreach over it would
        /// throw.
        /// </summary>
        private void MyContextMenuBuilder(ZedGraphControl sender, ContextMenuStrip menu, Point mousePt, ZedGraphControl.ContextMenuObjectState objState)
        {
            var itemsToRemove = new List<ToolStripItem>();
            foreach(ToolStripItem item in menu.Items)
            {
                if(!item.Tag.ToString().Equals("set_default"))
                {
                    itemsToRemove.Add(item);
                }
            }
            foreach(ToolStripItem item in itemsToRemove)
            {
                menu.Items.Remove(item);
            }
        }

        private void HsdaForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // isAlive is cleared first so callbacks and the polling loop stop touching controls.
            // The client is then stopped directly, leaving the buttons alone.
            isAlive = false;
            tcpClient.stop();
        }
    }
}
