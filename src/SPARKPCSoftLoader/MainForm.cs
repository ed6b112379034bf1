/*
 * Runs a receiver firmware upgrade over one serial port from this form. The chosen package is
 * unpacked into a temporary folder, the receiver is probed and questioned, and then an MSL phase,
 * a BD phase, or MSL followed by BD is run. The MSL phase is event driven: a star is sent every
 * 500 ms until lines framed in serialPort_com_DataReceived and passed to SetDataReceived on the UI
 * thread report that the bootloader was detected and flashing started. The BD flash and the final
 * reboot check run on background workers. One-second timers poll the shared upgrade flags for
 * failure, success or timeout and start the next phase, while a separate timer paces the progress
 * bar.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.IO.Ports;

namespace SPARKPCSoftLoader
{
    public partial class MainForm : Form
    {
        //*******************************************************************
        //* TYPES:
        //******************************************************************/
        public enum ProductTypesEnum
        {
            /// <summary>
            /// Product kind that CheckIfSparkConnected fills in by reference. Its only use is
            /// choosing the product name in the confirmation dialog: MM300 gives that name, and any
            /// other value gives the default name.
            /// </summary>
            NONE = 0,           //None
            PM700 = 1,          //PM700
            MM300 = 2           //MM300
        };
        /// <summary>
        /// Phase read by timer_upgradeProgress_Tick to choose whether the bar follows MSL line
        /// counts, creeps one step per tick up to a phase ceiling, or runs on toward 100. None is
        /// set while idle and again when the end-upgrade worker completes.
        /// </summary>
        public enum UpgradeStatesEnum
        {
            None = 0,           //None
            MSL = 1,            //In MSL phase
            MSLReboot,          //After MSL phase
            BD,                 //In BD phase
            BDReboot            //After BD phase
        }
        /****************************************************************/
        /* CONSTANTS:                                                   */
        /****************************************************************/
        const string SubKeyUpgradeFile = @"Software\GARVIRO\PM700"; /*Key where to storage firmware name */
        /// <summary>
        /// Both subkeys live under HKEY_CURRENT_USER. On first run MainForm_Load creates them and
        /// writes the defaults, and on later runs it reads path, name and port back from them.
        /// </summary>
        const string SubKeyLog = @"Software\GARVIRO\PM700Log";      /*Key where to storage log filename */
        const string LogFileRegName = @"PM700Loader.log";                     /*Default log filename */
        /// <summary>
        /// Folder under the system temp path that receives the unpacked package. Start deletes and
        /// recreates it before each run, and closing the form deletes it.
        /// </summary>
        const string UpgradeUserFolder = @"PM700";                            /*Folder in user folder to store temporary files */
        const string LogFileRegFolder = @"PM700Log";                          /*Folder in temp folder to store log */
        /// <summary>
        /// Blocking sleeps on worker threads before reconnecting. The receiver gets 60 s after an
        /// MSL flash, and the same wait comes before the BD phase of a combined upgrade. It gets
        /// 240 s after a BD flash.
        /// </summary>
        const int TimeOutPM700RebootMSLUpgrade = 60000;                       /*Time needed to have a fully rebooted receiver after MSL upgrade (ms) */
        const int TimeOutPM700RebootBDUpgrade = 240000;                       /*Time needed to have a fully rebooted receiver after BD upgrade (ms) */
        /// <summary>
        /// Progress budgets split the bar's 100 steps among the phases of each upgrade kind: 12 +
        /// 68 + 20 for MSL then BD, 76 + 24 for BD alone, 75 + 25 for MSL alone. The paired
        /// interval times one step, so 68 BD steps at 15 s take 17 minutes, and 20 reboot steps at
        /// 12 s take 240 s, the length of the BD reboot wait.
        /// </summary>
        const int progressBarElementsMSL_MSLBD = 12;                          /*Number of elements associated to MSL upgrade in MSL+BD upgrade */
        const int timerIntervalMSL_MSLBD = 10000;                              /*Timer interval associated to progress bar in MSL+BD upgrade (ms) */
        const int progressBarElementsBD_MSLBD = 68;                           /*Number of elements associated to BD upgrade in MSL+BD upgrade */
        const int progressBarElementsReboot_BDMSL = 20;                       /*Number of elements associated to EndUpgrade in MSL+BD upgrade */
        int timerIntervalBD_MSLBD = 15000;                                    /*Timer interval associated to progress bar in BD phase of MSL+BD upgrade (ms) */
        int timerIntervalReboot_MSLBD = 12000;                                /*Timer interval associated to progress bar for end upgrade in MSL+BD upgrade (ms) */
        const int progressBarElementsBD_BD = 76;                              /*Number of elements associated to BD upgrade in BD upgrade */
        /// <summary>
        /// 76 steps of 12631 ms add up to about 960 s, roughly 16 minutes of BD flashing when BD is
        /// upgraded alone.
        /// </summary>
        int timerIntervalBD_BD = 12631;                                       /*Timer interval associated to progress bar in BD upgrade (ms) */
        const int progressBarElementsReboot_BD = 24;                          /*Number of elements associated to EndUpgrade in BD upgrade */
        int timerIntervalReboot_BD = 12500;                                   /*Time interval associated to progress bar for end upgrade in BD upgrade (ms) */
        const int progressBarElementsMSL_MSL = 75;                            /*Number of elements associated to MSL upgrade in BD upgrade */
        /// <summary>
        /// During MSL the bar follows line counts, so this interval only sets how often the value
        /// is recomputed. CheckOpenCOMPort also uses it as the 1 s pause between connection
        /// attempts.
        /// </summary>
        const int timerIntervalMSL_MSL = 1000;                                /*Timer interval associated to progress bar in MSL upgrade (ms) */
        const int progressBarElementsMSL_Reboot = 25;                         /*Number of elements associated to EndUpgrade in MSL+BD upgrade */
        /// <summary>
        /// 25 steps of 2400 ms add up to 60 s, which matches the MSL reboot wait.
        /// </summary>
        int timerIntervalReboot_MSL = 2400;                                   /*Time interval associated to progress bar for end upgrade in MSL upgrade (ms) */
        /// <summary>
        /// Byte offsets into commands.Answer after the options, power and autotest requests. They
        /// are compared as raw values, so the reply layout must match these positions.
        /// </summary>
        const int subevtPositi = 3;                                           /*Index of the option state in the options answer */
        const int subevtLastMonth = 51;                                       /*Index of the firmware end month in the options answer */
        const int subPowerSource = 6;                                         /*Index of the power source in the power answer */
        const int subPowerRemainingBatteryCapacity = 9;                       /*Index of the remaining battery capacity in the power answer */
        const int subAUTTSTST1 = 6;                                           /*Index of the first autotest status in the autotest answer */
        const int subAUTTSTST2 = 7;                                           /*Index of the second autotest status in the autotest answer */
        /// <summary>
        /// Number of probes CheckOpenCOMPort makes before it reports that no receiver answered.
        /// </summary>
        const int LimitNumberTriesPortOpenChecking = 3;                       /*Number of tries to detect the receiver on the COM port */

        /****************************************************************/
        /* VARIABLES:                                                   */
        /****************************************************************/
        string[] version;
        /// <summary>
        /// Shared upgrade state. UpgradeType chooses the path. IsMSLUpgrade, UpgradeIsRunning,
        /// UpgradeFailed and WaitReboot are written by the Start handler, by the workers and by the
        /// MSL and BD routines, which receive this object by ref. timer_waitEnd_Tick reads them
        /// once per second.
        /// </summary>
        SPARKUpgrade.UpgradeSpark mySparkUpgrade = new SPARKUpgrade.UpgradeSpark();
        /// <summary>
        /// Holds the BD result code that the worker's completion handler reads, where 0 means
        /// success. Also holds the BD process that MainForm_FormClosed kills if it is still
        /// running.
        /// </summary>
        UpgradeBD myBDUpgrade = new UpgradeBD();
        /// <summary>
        /// Receives each framed line during the MSL phase and returns the state it reaches. Its
        /// LineCount and TotalLineCount drive the MSL share of the progress bar.
        /// </summary>
        SPARKUpgradeMSL.UpgradeMSL myMSLUpgrade = new SPARKUpgradeMSL.UpgradeMSL();
        /// <summary>
        /// Request and answer channel to the receiver. While its CommandStatus is Sent, incoming
        /// bytes go to ReadAnswer instead of the MSL line buffer. Replies are read back from Answer
        /// at the fixed offsets above.
        /// </summary>
        SPARKCommand commands = new SPARKCommand();
        /// <summary>
        /// Defaults that apply only until MainForm_Load reads the registry or the file dialog
        /// stores a new choice.
        /// </summary>
        string upgradeSPARKFileName = "";
        string upgradeSPARKFilePath = @"C:\";
        string portName = "COM1";

        /// <summary>
        /// Collects text read outside command exchanges until a CR LF arrives. Only
        /// serialPort_com_DataReceived writes it.
        /// </summary>
        string messageSpark;
        /// <summary>
        /// Set when the user accepts rescue mode after a failed connection. On the next Start the
        /// port is opened directly, every receiver query is skipped, and the user gets a 10 s
        /// power-button countdown. Cleared when the MSL upgrade reports its end.
        /// </summary>
        bool rescueMode = false;
        /// <summary>
        /// Countdown, in one-second ticks of timer_powerButtonPressed, for bootloader detection. It
        /// starts at 2, or at 10 in rescue mode, and the attempt is abandoned once it drops below
        /// -2.
        /// </summary>
        int counterBootloader = 0;
        /// <summary>
        /// One-second ticks of timer_waitEnd left before the current phase times out: 300 for MSL,
        /// 1500 for BD alone, 1800 for BD after MSL.
        /// </summary>
        int counterEndUpgrade = 0;
        /// <summary>
        /// Cycles through 0, 1 and 2 so the ongoing-upgrade label shows one, two or three dots.
        /// </summary>
        int counterEndUpgradeDisplay = 0;
        string temporaryFolder = "";
        string LogFileName = "";
        string LogFilePath = "";
        /// <summary>
        /// Opened on the first Start of a session and reused after that. It is wrapped with
        /// TextWriter.Synchronized because worker threads and the serial thread also write to it.
        /// Closed in MainForm_FormClosed.
        /// </summary>
        TextWriter log = null;
        /// <summary>
        /// Scratch text for the latest message shown or logged, written from both the UI thread and
        /// worker threads.
        /// </summary>
        string errorMessage = "";
        /// <summary>
        /// Set by the end-upgrade worker and read by its completion handler on the UI thread. Start
        /// clears it before each run.
        /// </summary>
        bool endUpgradeStatusError = false;
        /// <summary>
        /// Results of the connection-check worker, read once the Start handler stops waiting for
        /// it. Non-empty exception text means the port itself failed. False with empty text means
        /// the port opened but no receiver answered.
        /// </summary>
        bool checkCOMPortStatus = false;
        string checkCOMPortExceptionString = "";
        /// <summary>
        /// Current phase for the progress timer. It moves to MSL, MSLReboot or BD, then to
        /// BDReboot, and is reset to None at the end.
        /// </summary>
        UpgradeStatesEnum progressUpgradeStates = UpgradeStatesEnum.None;
        /// <summary>
        /// Copied from commands after the break request. It changes the confirmation text, skips
        /// the end-date check, can force a BD-only upgrade, and is passed to the BD routine.
        /// </summary>
        bool monitor = false;
        /// <summary>
        /// Updated by reference in CheckIfSparkConnected and used only to pick the product name in
        /// the confirmation dialog.
        /// </summary>
        ProductTypesEnum productTypes = ProductTypesEnum.PM700;
        /// <summary>
        /// Matches the signature of SetDataReceived, so that method can queue itself on the UI
        /// thread through BeginInvoke.
        /// </summary>
        delegate void OnDataReceived(string text);

        /*******************************************************************
       * Declare : constructor
       ******************************************************************/

        /*! \fn public MainForm()
         *  \brief Component definition
         *  \return none
         */
        public MainForm()
        {
            InitializeComponent();

            // Mono never raises SerialPort.DataReceived, so there a background thread plays the
            // part of the Windows event thread and hands arriving bytes to the same handler.
            if (Type.GetType("Mono.Runtime") != null)
            {
                Thread serialPortPolling = new Thread(PollSerialPort);
                // A background thread does not keep the process alive, so the endless polling loop
                // ends when the form closes.
                serialPortPolling.IsBackground = true;
                serialPortPolling.Start();
            }
        }

        /*! \fn private void PollSerialPort()
         *  \brief Under Mono, call the DataReceived handler while the open port has bytes to read
         *  \return None
         */
        private void PollSerialPort()
        {
            // Checks every 10 ms and, when bytes are waiting, calls the same handler Windows would
            // raise. The handler never reads the null event arguments passed to it.
            while (true)
            {
                Thread.Sleep(10);
                try
                {
                    if (serialPort_com.IsOpen && serialPort_com.BytesToRead > 0)
                    {
                        serialPort_com_DataReceived(serialPort_com, null);
                    }
                }
                catch
                {
                    // The port can be closed by another thread at any moment.
                }
            }
        }

        /*! \fn private void MainForm_Load(System.Object sender, System.EventArgs e)
         *  \brief Function called when form is initializating
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return none
         */
        private void MainForm_Load(System.Object sender, System.EventArgs e)
        {
            //---------------------------------------------------------------
            // Calculate application version
            //---------------------------------------------------------------
            version = Application.ProductVersion.Split('.');

            //---------------------------------------------------------------
            // Add version to title bar name
            //---------------------------------------------------------------
            if (version.Length >= 3)
            {
                Text += " V" + version[0] + "." + version[1] + "." + version[2];
            }

            //---------------------------------------------------------------
            // Read firmware name associated to upgrade in registry
            //---------------------------------------------------------------
            RegistryKey rkUpgradeFile = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile);
            // An existing key supplies the last firmware folder, file name and port. Otherwise the
            // key is created with the defaults, so the later SetValue calls in the dialog and port
            // handlers find it.
            if (rkUpgradeFile != null)
            {
                upgradeSPARKFilePath = (string)rkUpgradeFile.GetValue("path", 0);
                upgradeSPARKFileName = (string)rkUpgradeFile.GetValue("name", 0);
                // The saved port is only a preference. UpdatePortList selects it only if that port
                // is still present.
                portName = (string)rkUpgradeFile.GetValue("port", 0);
            }
            else
            {
                rkUpgradeFile = Registry.CurrentUser.CreateSubKey(SubKeyUpgradeFile);
                rkUpgradeFile.SetValue("path", upgradeSPARKFilePath);
                rkUpgradeFile.SetValue("name", upgradeSPARKFileName);
                rkUpgradeFile.SetValue("port", portName);
            }
            rkUpgradeFile.Close();

            //---------------------------------------------------------------
            // Init the upgrade file browser
            //---------------------------------------------------------------
            openFileDialog_UpgradeFile.InitialDirectory = upgradeSPARKFilePath;
            label_upgradeFile.Text = upgradeSPARKFileName;

            //---------------------------------------------------------------
            // Read log filename in registry
            //---------------------------------------------------------------
            RegistryKey rkLog = Registry.CurrentUser.OpenSubKey(SubKeyLog);
            // The log location comes from its own registry key. On first run it defaults to a
            // folder under the system temp path with the default file name.
            if (rkLog != null)
            {
                LogFilePath = (string)rkLog.GetValue("path", 0);
                LogFileName = (string)rkLog.GetValue("name", 0);
            }
            else
            {
                LogFilePath = Path.Combine(Path.GetTempPath(), LogFileRegFolder);
                LogFileName = LogFileRegName;
                rkLog = Registry.CurrentUser.CreateSubKey(SubKeyLog);
                rkLog.SetValue("path", LogFilePath);
                rkLog.SetValue("name", LogFileRegName);
            }
            rkLog.Close();

            //---------------------------------------------------------------
            // Update COM port name within combo box
            //---------------------------------------------------------------
            UpdatePortList();
            // The progress bar stays hidden and idle until a phase starts. Continuous style lets
            // it show exact values.
            timer_upgradeProgress.Enabled = false;
            progressBar_upgrade.Visible = false;
            progressBar_upgrade.Style = ProgressBarStyle.Continuous;
            progressUpgradeStates = UpgradeStatesEnum.None;
            return;
        }

        /*! \fn private void EnableGUI(bool enable)
         *  \brief Enable commands
         *  \param[in] enable: TRUE to enable commands, FALSE to disable commands
         *  \return None
         */
        private void EnableGUI(bool enable)
        {
            // Start, port choice and file browsing are disabled together for the whole upgrade,
            // and the failure and completion paths turn them back on.
            button_start.Enabled = enable;
            comboBox_Port.Enabled = enable;
            button_upgradeFile.Enabled = enable;
            return;
        }

        /*! \fn private void buttonStart_Click(System.Object sender, System.EventArgs e)
         *  \brief Start button
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return none
         */
        private void buttonStart_Click(System.Object sender, System.EventArgs e)
        {
            SPARKCommand.CommandResultsEnum errCommandResult;

            //---------------------------------------------------------------
            // Do nothing while * are being sent to receiver
            //---------------------------------------------------------------
            if (timer_sendStar.Enabled)
                return;

            //---------------------------------------------------------------
            // Init screen
            //---------------------------------------------------------------
            label_upgradeState.Text = "";
            // The power warning is drawn in red. Its text is chosen later from the power reply or
            // from rescue mode.
            label_powerWarn.Text = "";
            label_powerWarn.ForeColor = System.Drawing.Color.Red;
            // Clears the results of a previous run so this attempt starts from the idle state.
            endUpgradeStatusError = false;
            checkCOMPortStatus = false;
            progressUpgradeStates = UpgradeStatesEnum.None;

            //---------------------------------------------------------------
            // Save port
            //---------------------------------------------------------------
            // With no port selected, the SerialPort keeps its own name, and opening that port
            // reports the error.
            serialPort_com.PortName = (string)comboBox_Port.SelectedItem ?? serialPort_com.PortName;
            // SerialPort uses NewLine as the terminator for WriteLine and ReadLine. CR LF is also
            // the line end the receive handler waits for.
            serialPort_com.NewLine = "\r\n";

            //---------------------------------------------------------------
            // Initialize serial port settings
            //---------------------------------------------------------------
            commands.Initialize();

            //**************************************
            //* Disable GUI
            //**************************************
            EnableGUI(false);

            //**************************************
            //* Create temporary folder
            //**************************************
            try
            {
                // If Path.Combine throws, the bare temp path is used instead.
                temporaryFolder = Path.Combine(Path.GetTempPath(), UpgradeUserFolder);
            }
            catch
            {
                temporaryFolder = Path.GetTempPath();
            }

            if (Directory.Exists(temporaryFolder))
            {
                try
                {
                    // Deleting and recreating the folder removes files unpacked by an earlier run,
                    // so the package is unpacked into an empty folder.
                    Directory.Delete(temporaryFolder, true);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }
            }

            try
            {
                Directory.CreateDirectory(temporaryFolder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
                EnableGUI(true);
                return;
            }

            // The folder is checked again after creation. If it is still missing, the user is told
            // that a window open on it may be in the way.
            if (!Directory.Exists(temporaryFolder))
            {
                MessageBox.Show("Fail to create the temporary folder. If you have a Windows Explorer opened on " + temporaryFolder + ", please close it and retry.", "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
                EnableGUI(true);
                return;
            }

            //---------------------------------------------------------------
            // Create log file
            //---------------------------------------------------------------
            if (log == null)
            {
                // Runs only on the first Start of a session. Later runs find log already set and
                // write to the same writer.
                if (!System.IO.Directory.Exists(LogFilePath))
                {
                    try
                    {
                        System.IO.Directory.CreateDirectory(LogFilePath);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(ex.Message, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label_upgradeState.Text = "";
                        label_powerWarn.Text = "";
                        EnableGUI(true);
                        return;
                    }
                }

                if (!Directory.Exists(LogFilePath))
                {
                    MessageBox.Show("Fail to create the log folder. If you have a Windows Explorer opened on " + LogFilePath + ", please close it and retry.", "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }

                try
                {
                    // A StreamWriter built from a path overwrites any existing file, so each
                    // session starts a new log.
                    log = TextWriter.Synchronized(new StreamWriter(System.IO.Path.Combine(LogFilePath, LogFileName)));
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Fail to create the log file: " + ex.Message, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }

                if (log == null)
                {
                    MessageBox.Show("Fail to create the log file", "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }
            }

            //---------------------------------------------------------------
            // Store upgrade start in log file
            //---------------------------------------------------------------
            if (log != null)
            {
                // Each run begins its log entry with the date, time and program version.
                log.WriteLine(DateTime.Now.ToString() + " V" + version[0] + "." + version[1] + "." + version[2]);
            }

            //---------------------------------------------------------------
            // Decompress firmware upgrade file in a temporary file
            //---------------------------------------------------------------
            SPARKUpgrade.UpgradeSpark.SPARKFirmwareState SPARKFirmwareState = mySparkUpgrade.ProcessSPARKFirmware(Path.Combine(upgradeSPARKFilePath, upgradeSPARKFileName), temporaryFolder);
            // ProcessSPARKFirmware unpacks the selected file into the temporary folder. A
            // decompress or parse failure stops here, before the port is touched, and any other
            // state continues.
            switch (SPARKFirmwareState)
            {
                case SPARKUpgrade.UpgradeSpark.SPARKFirmwareState.DecompressFailed:
                    errorMessage = "Fail to decompress GarviRo Firmware";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    MessageBox.Show(errorMessage, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                case SPARKUpgrade.UpgradeSpark.SPARKFirmwareState.ParseFailed:
                    errorMessage = "Fail to parse GarviRo Firmware";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    MessageBox.Show(errorMessage, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                default:
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Parsing OK.");
                    }
                    break;
            }

            //---------------------------------------------------------------
            // Check COM port name
            //---------------------------------------------------------------
            if (!rescueMode)
            {
                // Shown while the connection-check worker opens and probes the port.
                label_upgradeState.Text = "Connecting to receiver";

                // The probe runs on a worker so that the 1.5 s settle time and up to three probes
                // do not freeze the window. This loop pumps messages with DoEvents until the
                // worker finishes, and the disabled buttons stop the user from entering this
                // handler again.
                backgroundWorker_CheckCOMPort.RunWorkerAsync();
                do
                {
                    Application.DoEvents();
                } while (backgroundWorker_CheckCOMPort.IsBusy);

                // There are two ways to fail. Exception text means the port could not be opened,
                // and the run simply stops. No text means nothing answered, and the next step
                // depends on the package kind.
                if (!checkCOMPortStatus)
                {
                    if (checkCOMPortExceptionString.Length != 0)
                    {
                        if (log != null)
                        {
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + checkCOMPortExceptionString);
                        }
                        MessageBox.Show(checkCOMPortExceptionString, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        label_upgradeState.Text = "";
                        label_powerWarn.Text = "";
                        EnableGUI(true);
                        return;
                    }
                    else
                    {
                        // A BD-only package gets no rescue offer. For a package that contains MSL
                        // the user may choose rescue mode, which only prepares the next Start
                        // click.
                        if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
                        {
                            errorMessage = "Communication with the receiver has failed.\r\nPlease, check that:\r\n    - your receiver is started.\r\n    - your communication link is working.\r\n    - your receiver is not running the receiver start-up sequence (autotest phase).\r\nIf all the conditions are met, you may try again.";
                            if (log != null)
                            {
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            }
                            MessageBox.Show(errorMessage, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                            label_upgradeState.Text = "";
                            label_powerWarn.Text = "";
                        }
                        else
                        {
                            errorMessage = "Communication with the receiver has failed.\r\nPlease, check that:\r\n    - your receiver is started.\r\n    - communication link is working.\r\n    - your receiver is not running the receiver start-up sequence (autotest phase).\r\nIf all the conditions are met, you may continue the upgrade in Rescue mode by clicking Yes (follow the instructions).\r\nIf there is a connection issue, click No.";
                            if (log != null)
                            {
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            }

                            DialogResult dialogResult = MessageBox.Show(errorMessage, "FenbeDex error", MessageBoxButtons.YesNo);
                            if (dialogResult == DialogResult.Yes)
                            {
                                if (log != null)
                                {
                                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Enable the Rescue mode");
                                }
                                // The port is closed below, and the next Start opens it directly
                                // instead of probing it.
                                rescueMode = true;
                                label_upgradeState.Text = "To enter the Rescue mode, please press start while holding the power button depressed for 10s.";
                            }
                            else
                            {
                                label_upgradeState.Text = "";
                                label_powerWarn.Text = "";
                            }
                        }
                        EnableGUI(true);
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                        return;
                    }
                }
            }
            else
            {
                //---------------------------------------------------------------
                // If in rescue mode directly open the port (should be already be opened)
                //---------------------------------------------------------------
                try
                {
                    // Rescue mode skips CheckOpenCOMPort and every receiver query. The port is
                    // only opened here, and the star sequence below waits for the bootloader.
                    serialPort_com.Open();
                }
                catch (Exception ex)
                {
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + ex.Message);
                    }
                    MessageBox.Show(ex.Message, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = "";
                    label_powerWarn.Text = "";
                    EnableGUI(true);
                    return;
                }
            }

            //---------------------------------------------------------------
            // Break Rets
            //---------------------------------------------------------------
            if (log != null)
            {
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + serialPort_com.PortName + " opened.");
            }
            if (!rescueMode)
            {
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Breakrets requested");
                }
                // Monitor is copied right after this request. It later decides the end-date check,
                // the confirmation text and the mode passed to the BD routine.
                errCommandResult = commands.RequestBreakRets(serialPort_com);
                monitor = commands.Monitor;
                if (monitor && log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": BD is in monitor mode");
                }
                if (errCommandResult != SPARKCommand.CommandResultsEnum.OK)
                {
                    errorMessage = "Communication with receiver failed";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    label_upgradeState.Text = errorMessage;
                    EnableGUI(true);
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }

                //---------------------------------------------------------------
                // Check Beta Bomb
                //---------------------------------------------------------------
                string productName = "";
                // productTypes was filled during the connection check.
                if (productTypes == ProductTypesEnum.MM300)
                    productName = "MM300";
                else
                    productName = "ProMark700";

                // An expired beta bomb blocks the upgrade. The formatted BD firmware end date is
                // placed in the message before the port is closed.
                if (commands.BetaBomb)
                {
                    errorMessage = string.Format("Beta-Bomb has expired (firmware end date: {0}).\r\nYou can't upgrade your unit in this state.\r\n\r\nPlease, stop the GNSS reception (ex: go to an office without GNSS reception or stop the radiated signals in your office).\r\n\r\nRestart you unit by pressing the power ON/OFF button.\r\n\r\nAnd run again FenbeDex.", commands.FormatedBDFWDate);
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Beta-Bomb has been destected");
                    }
                    MessageBox.Show(errorMessage, "FenbeDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    label_upgradeState.Text = errorMessage;
                    EnableGUI(true);
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }

                //---------------------------------------------------------------
                // get firmware end date
                //---------------------------------------------------------------
                if (!monitor)
                {
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Get Firmware End Date requested");
                    }
                    // Skipped in monitor mode. Otherwise the options reply decides whether upgrade
                    // support has expired.
                    errCommandResult = commands.RequestOptions(serialPort_com);
                    if (errCommandResult != SPARKCommand.CommandResultsEnum.OK)
                    {
                        errorMessage = "Communication with receiver failed";
                        if (log != null)
                        {
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        }
                        label_upgradeState.Text = errorMessage;
                        EnableGUI(true);
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                        return;
                    }
                    // The end-month byte is checked only when the option-state byte is the
                    // character '3' or '1'. A zero month enforces no limit.
                    if (commands.Answer[subevtPositi] == '3' || commands.Answer[subevtPositi] == '1')
                    {
                        if (commands.Answer[subevtLastMonth] != 0)
                        {
                            DateTime dtReferenceDate = new DateTime(2010, 1, 1);
                            // The byte counts months from January 2010. A value of 150 gives 1
                            // July 2022, and any current date on or after that refuses the
                            // upgrade.
                            DateTime dtExpirationDate = dtReferenceDate.AddMonths(commands.Answer[subevtLastMonth]);
                            DateTime dtCurrentDate = DateTime.Now;
                            if (dtCurrentDate >= dtExpirationDate)
                            {
                                // Invariant culture makes "MMM yyyy" render English month names,
                                // such as "Jul 2022", whatever the user's locale. The previous
                                // culture is restored right after formatting.
                                CultureInfo oldCI = System.Threading.Thread.CurrentThread.CurrentCulture;
                                System.Threading.Thread.CurrentThread.CurrentCulture = CultureInfo.InvariantCulture;
                                errorMessage = string.Format("Firmware upgrade support expired on {0}.\r\n\r\nYou are no longer allowed to upgrade.\r\n\r\nPlease contact GarviRo Support to extend firmware upgrade authorization.", dtExpirationDate.ToString("MMM yyyy"));
                                System.Threading.Thread.CurrentThread.CurrentCulture = oldCI;
                                if (log != null)
                                {
                                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                                }
                                MessageBox.Show(errorMessage, "FenbeDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                                label_upgradeState.Text = errorMessage;
                                EnableGUI(true);
                                if (serialPort_com.IsOpen)
                                {
                                    serialPort_com.Close();
                                }
                                return;
                            }
                        }
                    }
                }

                //---------------------------------------------------------------
                // ask confirmation
                //---------------------------------------------------------------
                if (mySparkUpgrade.VersionMSLFW.Length == 0)
                {
                    // A package with no MSL version holds BD only. In monitor mode the receiver
                    // may report no BD version, and the message then just says the GNSS board is
                    // in monitor.
                    if (monitor)
                    {
                        if (commands.VersionBDFW.Length == 0)
                        {
                            errorMessage = string.Format("{0} has been detected.\r\n\r\nCurrent versions:\r\n - MSLv{1}.\r\n - GNSS in MONITOR.\r\n\r\nUpgrade file version:\r\n - GNSSv{2}.\r\n\r\nDo you want to continue?", productName, commands.VersionMSLFW, mySparkUpgrade.VersionBDFW);
                        }
                        else
                        {
                            errorMessage = string.Format("{0} has been detected.\r\n\r\nCurrent versions:\r\n - MSLv{1}.\r\n - GNSSv{2} in MONITOR.\r\n\r\nUpgrade file version:\r\n - GNSSv{3}.\r\n\r\nDo you want to continue?", productName, commands.VersionMSLFW, commands.VersionBDFW, mySparkUpgrade.VersionBDFW);
                        }
                    }
                    else
                    {
                        errorMessage = string.Format("{0} has been detected.\r\n\r\nCurrent versions:\r\n - MSLv{1}.\r\n - GNSSv{2}.\r\n\r\nUpgrade file version:\r\n - GNSSv{3}.\r\n\r\nDo you want to continue?", productName, commands.VersionMSLFW, commands.VersionBDFW, mySparkUpgrade.VersionBDFW);
                    }
                }
                else if (mySparkUpgrade.VersionBDFW.Length == 0)
                {
                    // A package with no BD version holds MSL only.
                    errorMessage = string.Format("{0} has been detected.\r\n\r\nCurrent versions:\r\n - MSLv{1}.\r\n - GNSSv{2}.\r\n\r\nUpgrade file version:\r\n - MSLv{3}.\r\n\r\nDo you want to continue?", productName, commands.VersionMSLFW, commands.VersionBDFW, mySparkUpgrade.VersionMSLFW);
                }
                else
                {
                    // The package holds both MSL and BD.
                    if (monitor)
                    {
                        if (commands.VersionBDFW.Length == 0)
                        {
                            errorMessage = string.Format("{0} has been detected.\r\n\r\nCurrent versions:\r\n - MSLv{1}.\r\n - GNSS in MONITOR.\r\n\r\nUpgrade file versions:\r\n - MSLv{2} (Will not be upgraded).\r\n - GNSSv{3}.\r\n\r\nDo you want to continue?", productName, commands.VersionMSLFW, mySparkUpgrade.VersionMSLFW, mySparkUpgrade.VersionBDFW);
                            // In monitor mode with no BD version reported, the package's MSL part
                            // is dropped. The type is forced to BD, so the BD-only path below runs
                            // and the MSL image is never flashed.
                            mySparkUpgrade.UpgradeType = SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD;
                        }
                        else
                        {
                            errorMessage = string.Format("{0} has been detected.\r\n\r\nCurrent versions:\r\n - MSLv{1}.\r\n - GNSSv{2} in MONITOR.\r\n\r\nUpgrade file versions:\r\n - MSLv{3}.\r\n - GNSSv{4}.\r\n\r\nDo you want to continue?", productName, commands.VersionMSLFW, commands.VersionBDFW, mySparkUpgrade.VersionMSLFW, mySparkUpgrade.VersionBDFW);
                        }
                    }
                    else
                    {
                        errorMessage = string.Format("{0} has been detected.\r\n\r\nCurrent versions:\r\n - MSLv{1}.\r\n - GNSSv{2}.\r\n\r\nUpgrade file versions:\r\n - MSLv{3}.\r\n - GNSSv{4}.\r\n\r\nDo you want to continue?", productName, commands.VersionMSLFW, commands.VersionBDFW, mySparkUpgrade.VersionMSLFW, mySparkUpgrade.VersionBDFW);
                    }
                }
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                }

                // Only an explicit No cancels. The port is then closed and the GUI turned back on.
                DialogResult dialogResult = MessageBox.Show(errorMessage, "FenbeDex", MessageBoxButtons.YesNo);
                if (dialogResult == DialogResult.No)
                {
                    errorMessage = "Upgrade canceled by the user.";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    label_upgradeState.Text = errorMessage;
                    EnableGUI(true);
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }

                //---------------------------------------------------------------
                // Check battery capacity
                //---------------------------------------------------------------
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Battery voltage requested");
                }
                // The power reply decides whether the user must confirm a low battery and which
                // warning stays on screen during the upgrade.
                errCommandResult = commands.RequestPowerTemp(serialPort_com);
                if (errCommandResult != SPARKCommand.CommandResultsEnum.OK)
                {
                    errorMessage = "Communication with receiver failed";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    label_upgradeState.Text = errorMessage;
                    EnableGUI(true);
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    return;
                }
                // When the power-source byte is below 50, the remaining-capacity byte is examined.
                // Under 20, for example 15, the user is asked whether to go on with 15% left, and
                // No cancels.
                if (commands.Answer[subPowerSource] < 50)
                {
                    if (commands.Answer[subPowerRemainingBatteryCapacity] < 20)
                    {
                        errorMessage = string.Format("Remaining battery capacity is equal to {0}%. Please, connect the power cable before upgrading.\r\nDo you want to continue?", commands.Answer[subPowerRemainingBatteryCapacity]);
                        if (log != null)
                        {
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        }

                        DialogResult dialogResult2 = MessageBox.Show(errorMessage, "FenbeDex", MessageBoxButtons.YesNo);
                        if (dialogResult2 == DialogResult.No)
                        {
                            errorMessage = "Upgrade canceled by the user.";
                            if (log != null)
                            {
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            }
                            label_upgradeState.Text = errorMessage;
                            EnableGUI(true);
                            if (serialPort_com.IsOpen)
                            {
                                serialPort_com.Close();
                            }
                            return;
                        }
                    }

                    // This short warning is set whenever the power-source byte is below 50 and the
                    // user did not cancel. In the other branch the warning also mentions the power
                    // cable.
                    label_powerWarn.Text = "Please, do not close the communication link while upgrading.";
                }
                else
                {
                    label_powerWarn.Text = "Please, do not close the communication link and power cable while upgrading.";
                }

            }
            else
            {
                // Rescue mode has no power reading, so the short warning is shown.
                label_powerWarn.Text = "Please, do not close the communication link while upgrading.";
            }

            // MSL-only and combined packages both start with the MSL phase. The BD part of a
            // combined package is started later from timer_waitEnd_Tick once MSL succeeds.
            if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSL ||
               mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
            {
                //*************************************************************
                //* MSL upgrade or MSL + BD upgrade
                //*************************************************************
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": MSL upgrade or MSL + BD upgrade");
                }

                //---------------------------------------------------------------
                // Set MSL upgrade file
                //---------------------------------------------------------------
                mySparkUpgrade.UpgradeSPARKFilePath = temporaryFolder;
                // Points the upgrade object at the unpacked MSL image in the temporary folder. The
                // BD image is set the same way when that phase starts.
                mySparkUpgrade.initMSLUpgradeSPARKFileName();

                //---------------------------------------------------------------
                // Set Booleans
                //---------------------------------------------------------------
                mySparkUpgrade.IsMSLUpgrade = true;

                //---------------------------------------------------------------
                // Reset Receiver
                //---------------------------------------------------------------
                if (!rescueMode)
                {
                    // Outside rescue mode the receiver is sent a reset before the stars. In rescue
                    // mode the user's power-button press takes its place.
                    errCommandResult = commands.RequestReset(serialPort_com);
                    if (errCommandResult != SPARKCommand.CommandResultsEnum.OK)
                    {
                        errorMessage = "Communication with receiver failed";
                        if (log != null)
                        {
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        }
                        label_upgradeState.Text = errorMessage;
                        EnableGUI(true);
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                        return;
                    }
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Reset requested");
                    }
                }

                //---------------------------------------------------------------
                // Send * to receiver to ask waiting for upgrade
                //---------------------------------------------------------------
                timer_sendStar.Enabled = true;
                // Stars go out every 500 ms from timer_sendStar until SetDataReceived reports the
                // bootloader detected, or until the countdown gives up.
                if (rescueMode)
                {
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Press receiver Power Button during 10s.");
                    }
                    label_upgradeState.Text = "Press receiver Power Button during 10s.";
                    // With the one-second power-button timer, 10 produces an on-screen countdown
                    // from 10 to 1, then "Released Power Button" at 0. Without detection the
                    // attempt fails on the 14th tick, when the counter reaches -3.
                    counterBootloader = 10;
                }
                else
                {
                    // Outside rescue mode the counter starts at 2, so without detection the
                    // attempt is abandoned on the 6th tick, about 6 s after start.
                    counterBootloader = 2;
                }

                //---------------------------------------------------------------
                // Init MSL upgrade state
                //---------------------------------------------------------------
                myMSLUpgrade.EnterInBootloader = false;

                //---------------------------------------------------------------
                // Init BD state
                //---------------------------------------------------------------
                mySparkUpgrade.UpgradeIsRunning = false;
                // timer_waitEnd_Tick treats UpgradeIsRunning false as success, so that timer stays
                // off until the MSL Start state turns it on.
                mySparkUpgrade.UpgradeFailed = false;

                //---------------------------------------------------------------
                // reset counter upgrade progress
                //---------------------------------------------------------------
                timer_waitEnd.Enabled = false;

                //---------------------------------------------------------------
                // Start waiting for bootloader
                //---------------------------------------------------------------
                timer_powerButtonPressed.Enabled = true;
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": Send a first *.");
                }
                // The first star goes out now instead of after the first 500 ms tick.
                myMSLUpgrade.SendAStar(serialPort_com);
                return;
            }
            else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
            {
                //---------------------------------------------------------------
                // launch BD upgrade
                //---------------------------------------------------------------
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": BD upgrade only");
                }

                //---------------------------------------------------------------
                // Set BD upgrade file
                //---------------------------------------------------------------
                mySparkUpgrade.UpgradeSPARKFilePath = temporaryFolder;
                // BD-only path: the image is set, IsMSLUpgrade is cleared, and the worker flashes
                // the board while timer_waitEnd watches for the end.
                mySparkUpgrade.initBDUpgradeSPARKFileName();

                //---------------------------------------------------------------
                // Set Booleans
                //---------------------------------------------------------------
                mySparkUpgrade.IsMSLUpgrade = false;

                //---------------------------------------------------------------
                // Start upgrade BD
                //---------------------------------------------------------------
                label_upgradeState.Text = "GNSS board upgrade starts";
                // UpgradeIsRunning must be true before timer_waitEnd is enabled, or its first tick
                // would read a finished upgrade.
                mySparkUpgrade.UpgradeIsRunning = true;
                mySparkUpgrade.UpgradeFailed = false;

                //---------------------------------------------------------------
                // counter upgrade progress
                //---------------------------------------------------------------
                timer_waitEnd.Enabled = true;
                // At one tick per second, 1500 ticks give the BD phase 25 minutes before it times
                // out.
                counterEndUpgrade = 1500;
                counterEndUpgradeDisplay = 0;

                //---------------------------------------------------------------
                // Initialize progress bar
                //---------------------------------------------------------------
                progressBar_upgrade.Visible = true;
                // The bar starts at 1 and gains one step per 12631 ms tick, up to 76.
                progressBar_upgrade.Value = 1;
                timer_upgradeProgress.Interval = timerIntervalBD_BD;
                timer_upgradeProgress.Enabled = true;
                progressUpgradeStates = UpgradeStatesEnum.BD;

                //---------------------------------------------------------------
                // launch BD upgrade
                //---------------------------------------------------------------
                if (!backgroundWorker_BDUpgrade.IsBusy)
                {
                    // The IsBusy guard avoids the InvalidOperationException that RunWorkerAsync
                    // throws while the worker is still running.
                    backgroundWorker_BDUpgrade.RunWorkerAsync();
                }
            }

            return;
        }

        /*! \fn private void timerSendStars_Tick(System.Object sender, System.EventArgs e)
         *  \brief Timer received to send * to receiver
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void timerSendStars_Tick(System.Object sender, System.EventArgs e)
        {
            // Each 500 ms tick sends one more star. The timer is stopped by SetDataReceived on
            // detection or by timer_powerButtonPressed_Tick on failure.
            myMSLUpgrade.SendAStar(serialPort_com);
            return;
        }

        /*! \fn void serialPort_com_DataReceived(object sender, SerialDataReceivedEventArgs e)
         *  \brief Callback generated when received from serial port
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void serialPort_com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Runs on the serial port's event thread, or on the Mono polling thread, never on the
            // UI thread.
            if (serialPort_com.IsOpen)
            {
                // While a command waits for its answer, the bytes belong to commands. Otherwise
                // they are treated as bootloader output.
                if (commands.CommandStatus == SPARKCommand.CommandStatusEnum.Sent)
                {
                    commands.ReadAnswer(serialPort_com);
                }
                else
                {
                    try
                    {
                        //---------------------------------------------------------------
                        // Read serial port only when \r\n (CR LF) is received 
                        //---------------------------------------------------------------
                        messageSpark += serialPort_com.ReadExisting();
                        // Framing example: for the buffer "abc\r\ndef" the index is 5, so
                        // "abc\r\n" is passed on and "def" waits for more data. The whole buffer
                        // is passed as one message when it ends right after its first CR LF, when
                        // it holds both "Erase complete" and "program...", or when it holds both
                        // "Next" and "End".
                        if (messageSpark.Contains("\r\n"))
                        {
                            int indexSubstring = messageSpark.IndexOf("\r\n") + 2;
                            string substringMessageSpark = "";
                            if (indexSubstring == messageSpark.Length)
                            {
                                substringMessageSpark = messageSpark;
                                messageSpark = "";
                            }
                            else if (messageSpark.Contains("Erase complete") && messageSpark.Contains("program..."))
                            {
                                substringMessageSpark = messageSpark;
                                messageSpark = "";
                            }
                            else if (messageSpark.Contains("Next") && messageSpark.Contains("End"))
                            {
                                substringMessageSpark = messageSpark;
                                messageSpark = "";
                            }
                            else
                            {
                                substringMessageSpark = messageSpark.Substring(0, indexSubstring);
                                // Text after the first CR LF stays in messageSpark as the start of
                                // the next message.
                                messageSpark = messageSpark.Substring(indexSubstring, messageSpark.Length - indexSubstring);
                            }
                            // SetDataReceived queues itself on the UI thread, so this thread does
                            // not wait for the MSL state machine.
                            SetDataReceived(substringMessageSpark);
                        }
                    }
                    catch
                    {

                    }
                }
            }
            return;
        }

        /*! \fn void upgradeFile_button_Click(System.Object sender, EventArgs e)
         *  \brief Choose an upgrade file
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void upgradeFile_button_Click(object sender, EventArgs e)
        {
            // The dialog's FileOk handler stores the choice. Cancelling keeps the previous file.
            openFileDialog_UpgradeFile.ShowDialog();
        }

        /*! \fn private void timer_powerButtonPressed_Tick(object sender, EventArgs e)
         *  \brief Manage time for rescue mode
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void timer_powerButtonPressed_Tick(object sender, EventArgs e)
        {
            // The countdown text appears only in rescue mode: 10 down to 1 while the button is
            // held, then the release prompt at 0.
            if (rescueMode)
            {
                if (counterBootloader > 0)
                {
                    label_upgradeState.Text = string.Format("Press receiver Power Button during {0}s.", counterBootloader);
                }
                else if (counterBootloader == 0)
                {
                    label_upgradeState.Text = "Released Power Button";
                }
            }

            // Below -2 the wait is over and the timer stops. If the MSL upgrade never set
            // EnterInBootloader, the stars stop, the port closes and the GUI comes back.
            if (counterBootloader < -2)
            {
                timer_powerButtonPressed.Enabled = false;
                if (!myMSLUpgrade.EnterInBootloader)
                {
                    errorMessage = "Entering Bootloader failed";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    label_upgradeState.Text = errorMessage;
                    timer_sendStar.Enabled = false;
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    EnableGUI(true);
                }
            }
            // Decremented after the checks, so the tick that sees -3 is the last one.
            counterBootloader--;
        }

        /*! \fn private void comboBox_Port_DropDown(object sender, EventArgs e)
         *  \brief Combobox COM port name drop down
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void comboBox_Port_DropDown(object sender, EventArgs e)
        {
            // Rebuilds the list on every drop-down, so ports plugged in after start-up show up.
            UpdatePortList();
            return;
        }

        /*! \fn private void comboBox_Port_SelectionChangeCommitted(object sender, System.EventArgs e)
         *  \brief Combobox COM port name selectionchanged
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void comboBox_Port_SelectionChangeCommitted(object sender, System.EventArgs e)
        {
            // The choice goes to the registry at once. If the key is missing, the choice is kept
            // only in memory for this session.
            portName = (string)comboBox_Port.SelectedItem;
            RegistryKey rkUpgradeFile = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (rkUpgradeFile != null)
            {
                rkUpgradeFile.SetValue("port", portName);
                rkUpgradeFile.Close();
            }
            return;
        }

        /*! \fn private void timer_waitEnd_Tick(System.Object sender, System.EventArgs e)
         *  \brief Waiting for upgrade end
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void timer_waitEnd_Tick(System.Object sender, System.EventArgs e)
        {
            // Checked once per second in this order: failure, completion, reboot wait, otherwise a
            // progress message. Once the counter reaches 0, the phase has timed out.
            if (counterEndUpgrade > 0)
            {
                if (mySparkUpgrade.UpgradeFailed)
                {
                    //---------------------------------------------------------------
                    // In case of failure of MSL or BD upgrade
                    //---------------------------------------------------------------
                    timer_waitEnd.Enabled = false;
                    // An MSL failure releases the image file and closes the port. A BD failure is
                    // only reported, and the port is not touched here.
                    if (mySparkUpgrade.IsMSLUpgrade)
                    {
                        errorMessage = "MSL upgrade failed";
                        if (log != null)
                        {
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        }
                        label_upgradeState.Text = errorMessage;
                        myMSLUpgrade.CloseMSLUpgradeFile();
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                    }
                    else
                    {
                        // The BD message depends on the stored error code. Any value other than -1
                        // also warns that the receiver will restart.
                        if (myBDUpgrade.BdUpgradeErrorCode != -1)
                        {
                            errorMessage = "GNSS board upgrade failed. Receiver is going to restart.";
                            if (log != null)
                            {
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            }
                            label_upgradeState.Text = errorMessage;
                        }
                        else
                        {
                            errorMessage = "GNSS board upgrade failed.";
                            if (log != null)
                            {
                                log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                            }
                            label_upgradeState.Text = errorMessage;
                        }
                    }
                    EnableGUI(true);
                }
                else if (!mySparkUpgrade.UpgradeIsRunning)
                {
                    //---------------------------------------------------------------
                    // In case process has succeeded
                    //---------------------------------------------------------------
                    timer_waitEnd.Enabled = false;
                    // Success branch: for MSL the image file is released, the port is closed, and
                    // then the next phase is chosen from the package kind.
                    if (mySparkUpgrade.IsMSLUpgrade)
                    {
                        myMSLUpgrade.CloseMSLUpgradeFile();
                    }
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    // A combined upgrade goes on to BD. The flags are set again, and WaitReboot
                    // makes the ticks show the wait message during the worker's 60 s sleep. The
                    // timeout becomes 1800 ticks, or 30 minutes.
                    if (mySparkUpgrade.IsMSLUpgrade &&
                        mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
                    {
                        //---------------------------------------------------------------
                        // if MSL upgrade then launch BD upgrade
                        //---------------------------------------------------------------
                        mySparkUpgrade.UpgradeSPARKFilePath = temporaryFolder;
                        mySparkUpgrade.initBDUpgradeSPARKFileName();

                        //---------------------------------------------------------------
                        // Set Booleans
                        //---------------------------------------------------------------
                        mySparkUpgrade.IsMSLUpgrade = false;

                        //---------------------------------------------------------------
                        // Start upgrade BD
                        //---------------------------------------------------------------
                        errorMessage = "GNSS board upgrade is going to start";
                        if (log != null)
                        {
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        }
                        label_upgradeState.Text = errorMessage;
                        mySparkUpgrade.UpgradeIsRunning = true;
                        mySparkUpgrade.UpgradeFailed = false;
                        mySparkUpgrade.WaitReboot = true;

                        //---------------------------------------------------------------
                        // counter upgrade progress
                        //---------------------------------------------------------------
                        timer_waitEnd.Enabled = true;
                        counterEndUpgrade = 1800;
                        counterEndUpgradeDisplay = 0;

                        //---------------------------------------------------------------
                        // Initialize progress bar
                        //---------------------------------------------------------------
                        timer_upgradeProgress.Interval = timerIntervalBD_MSLBD;
                        // The bar keeps its MSL value and then gains one step per 15 s tick, up to
                        // 80.
                        progressUpgradeStates = UpgradeStatesEnum.BD;


                        //---------------------------------------------------------------
                        // launch BD upgrade
                        //---------------------------------------------------------------
                        if (!backgroundWorker_BDUpgrade.IsBusy)
                        {
                            backgroundWorker_BDUpgrade.RunWorkerAsync();
                        }
                    }
                    else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSL)
                    {
                        //---------------------------------------------------------------
                        // wait 1 minute to have a fully rebooted receiver.
                        // In this task get autotest and reset the receiver if needed.
                        //---------------------------------------------------------------

                        //---------------------------------------------------------------
                        // Initialize progress bar
                        //---------------------------------------------------------------
                        timer_upgradeProgress.Interval = timerIntervalReboot_MSL;
                        // An MSL-only success goes straight to the end-upgrade worker, with the
                        // bar moving one step per 2.4 s through the 60 s reboot wait.
                        progressUpgradeStates = UpgradeStatesEnum.MSLReboot;

                        if (!backgroundWorker_EndUpgrade.IsBusy)
                        {
                            backgroundWorker_EndUpgrade.RunWorkerAsync();
                        }
                    }
                }
                else if (mySparkUpgrade.WaitReboot)
                {
                    // The BD worker clears WaitReboot once it has reconnected after the reboot, or
                    // once it gives up.
                    label_upgradeState.Text = "Wait before starting upgrading the GNSS board";
                }
                else
                {
                    //---------------------------------------------------------------
                    // Upgrade is in progress
                    //---------------------------------------------------------------
                    string name = "GNSS board";
                    if (mySparkUpgrade.IsMSLUpgrade)
                    {
                        name = "MSL";
                    }

                    // The dots cycle on each tick from one to three. Trailing spaces keep the text
                    // the same width.
                    if (counterEndUpgradeDisplay == 0)
                    {
                        label_upgradeState.Text = string.Format("{0} upgrade is ongoing.  ", name);
                        counterEndUpgradeDisplay = 1;
                    }
                    else if (counterEndUpgradeDisplay == 1)
                    {
                        label_upgradeState.Text = string.Format("{0} upgrade is ongoing.. ", name);
                        counterEndUpgradeDisplay = 2;
                    }
                    else if (counterEndUpgradeDisplay == 2)
                    {
                        label_upgradeState.Text = string.Format("{0} upgrade is ongoing...", name);
                        counterEndUpgradeDisplay = 0;
                    }
                }
            }
            else
            {
                //---------------------------------------------------------------
                // In case timeout has expired
                //---------------------------------------------------------------
                if (mySparkUpgrade.IsMSLUpgrade)
                {
                    // On timeout, MSL releases the image and closes the port. BD only shows the
                    // message.
                    errorMessage = "MSL upgrade failed";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage + "Timeout as expired");
                    }
                    label_upgradeState.Text = errorMessage;
                }
                else
                {
                    errorMessage = "GNSS board upgrade failed";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage + "Timeout as expired");
                    }
                    label_upgradeState.Text = errorMessage;
                }

                timer_waitEnd.Enabled = false;
                if (mySparkUpgrade.IsMSLUpgrade)
                {
                    myMSLUpgrade.CloseMSLUpgradeFile();
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                }
                EnableGUI(true);
            }
            // The counter keeps going down on every tick, including the tick that stops the timer.
            counterEndUpgrade--;
            return;
        }

        /*! \fn void openFileDialog_UpgradeFile_FileOk(object sender, CancelEventArgs e)
         *  \brief Callback to get firmware filename (without path)
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void openFileDialog_UpgradeFile_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            upgradeSPARKFileName = openFileDialog_UpgradeFile.SafeFileName;
            // SafeFileName is the bare name. Cutting the full path at its last occurrence leaves
            // the folder with its trailing separator, so C:\fw\pkg.bin gives C:\fw\.
            upgradeSPARKFilePath = openFileDialog_UpgradeFile.FileName.Remove(openFileDialog_UpgradeFile.FileName.LastIndexOf(upgradeSPARKFileName));
            openFileDialog_UpgradeFile.InitialDirectory = upgradeSPARKFilePath;
            label_upgradeFile.Text = upgradeSPARKFileName;
            // Stored so that the next launch preselects the same folder and file.
            RegistryKey rkUpgradeFile = Registry.CurrentUser.OpenSubKey(SubKeyUpgradeFile, RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (rkUpgradeFile != null)
            {
                rkUpgradeFile.SetValue("path", upgradeSPARKFilePath);
                rkUpgradeFile.SetValue("name", upgradeSPARKFileName);
                rkUpgradeFile.Close();
            }
            return;
        }

        /*! \fn void OnBackgroundWorker_BDUpgrade_DoWork(object sender, DoWorkEventArgs e)
         *  \brief BD upgrade task
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void OnBackgroundWorker_BDUpgrade_DoWork(object sender, DoWorkEventArgs e)
        {
            // Runs on a worker thread. For a combined upgrade the receiver first gets time to
            // reboot after the MSL flash: the port is closed, the thread sleeps 60 s, and
            // CheckOpenCOMPort reconnects.
            if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
            {
                //---------------------------------------------------------------
                // Wait 1 min to have a restarted receiver
                //---------------------------------------------------------------
                if (serialPort_com.IsOpen)
                {
                    serialPort_com.Close();
                }
                Thread.Sleep(TimeOutPM700RebootMSLUpgrade);

                try
                {
                    if (!CheckOpenCOMPort())
                    {
                        // -100 sends the completion handler into its failure branch. Clearing
                        // WaitReboot stops timer_waitEnd from showing the wait message.
                        myBDUpgrade.BdUpgradeErrorCode = -100;
                        errorMessage = "Communication with receiver has failed";
                        if (log != null)
                        {
                            log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                        }
                        MessageBox.Show(errorMessage, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        if (serialPort_com.IsOpen)
                        {
                            serialPort_com.Close();
                        }
                        myBDUpgrade.BdUpgradeErrorCode = -100;
                        mySparkUpgrade.WaitReboot = false;
                        return;
                    }
                }
                catch (Exception ex)
                {
                    errorMessage = ex.Message;
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    MessageBox.Show(errorMessage, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // GUI changes from this thread are posted to the UI thread with BeginInvoke.
                    this.BeginInvoke(new Action<bool>(EnableGUI), true);
                    myBDUpgrade.BdUpgradeErrorCode = -100;
                    mySparkUpgrade.WaitReboot = false;
                    return;
                }
                // Cleared only after a successful reconnect, so the ticks switch from the wait
                // message to the progress dots.
                mySparkUpgrade.WaitReboot = false;
            }
            commands.SwitchOFFLeds(serialPort_com); //switch off the leds as this can interfer with the BD upgrade
            if (log != null)
            {
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": Switch OFF the leds");
            }
            // The port is closed before RunBDUpgrade, which receives the closed port, the monitor
            // flag and the shared state by ref.
            serialPort_com.Close();
            if (log != null)
            {
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": Run BD upgrade");
            }
            // The completion handler reads the result from BdUpgradeErrorCode once this returns.
            myBDUpgrade.RunBDUpgrade(serialPort_com, monitor, ref mySparkUpgrade);
        }

        /*! \fn void OnBackgroundWorker_BDUpgrade_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
         *  \brief BD upgrade callback after task end
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void OnBackgroundWorker_BDUpgrade_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread. Clearing UpgradeIsRunning is how timer_waitEnd_Tick learns
            // that the BD phase has ended.
            mySparkUpgrade.UpgradeIsRunning = false;
            // Code 0 means success. The bar switches to its reboot pace, and the end-upgrade
            // worker sleeps 240 s and then checks the receiver.
            if (myBDUpgrade.BdUpgradeErrorCode == 0)
            {
                errorMessage = "GNSS board upgrade nearing completion. Please wait...";
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                }
                label_upgradeState.Text = errorMessage;

                //---------------------------------------------------------------
                // Initialize progress bar
                //---------------------------------------------------------------
                if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
                {
                    // Either way the last steps match the reboot wait: 24 steps at 12.5 s after BD
                    // alone, or 20 steps at 12 s after MSL then BD.
                    timer_upgradeProgress.Interval = timerIntervalReboot_BD;
                    progressUpgradeStates = UpgradeStatesEnum.BDReboot;
                }
                else
                {
                    timer_upgradeProgress.Interval = timerIntervalReboot_MSLBD;
                    progressUpgradeStates = UpgradeStatesEnum.BDReboot;
                }
                if (!backgroundWorker_EndUpgrade.IsBusy)
                {
                    backgroundWorker_EndUpgrade.RunWorkerAsync();
                }
            }
            else
            {
                // Any other code hides the bar and turns the GUI back on. The failure text comes
                // from timer_waitEnd_Tick.
                timer_upgradeProgress.Enabled = false;
                progressBar_upgrade.Visible = false;
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
                EnableGUI(true);
            }
        }

        /*! \fn void backgroundWorker_EndUpgrade_DoWork(object sender, DoWorkEventArgs e)
         *  \brief End upgrade (to a task for progress bar)
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void backgroundWorker_EndUpgrade_DoWork(object sender, DoWorkEventArgs e)
        {
            //---------------------------------------------------------------
            // wait to have a fully rebooted receiver
            // In this task get autotest and reset the receiver if needed.
            //---------------------------------------------------------------
            if (mySparkUpgrade.IsMSLUpgrade)
            {
                // Runs on a worker thread and sleeps through the reboot, 60 s after MSL and 240 s
                // after BD, before reconnecting.
                Thread.Sleep(TimeOutPM700RebootMSLUpgrade);
            }
            else
            {
                Thread.Sleep(TimeOutPM700RebootBDUpgrade);
            }

            //---------------------------------------------------------------
            // Open COM port
            //---------------------------------------------------------------
            try
            {
                // A failed reconnect, an exception or a failed command sets endUpgradeStatusError
                // for the completion handler and ends the task.
                if (!CheckOpenCOMPort())
                {
                    errorMessage = "Communication with receiver has failed";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    endUpgradeStatusError = true;
                    return;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                }
                endUpgradeStatusError = true;
                return;
            }

            //---------------------------------------------------------------
            // Check autotest
            //---------------------------------------------------------------
            if (log != null)
            {
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": GETAUTOTEST");
            }

            // The autotest reply carries two status bytes, at offsets 6 and 7.
            SPARKCommand.CommandResultsEnum errCommandResult = commands.RequestAutoTest(serialPort_com);
            if (errCommandResult != SPARKCommand.CommandResultsEnum.OK)
            {
                if (serialPort_com.IsOpen)
                {
                    serialPort_com.Close();
                }
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": GETAUTOTEST failed");
                }
                endUpgradeStatusError = true;
                return;
            }

            //---------------------------------------------------------------
            // Reset receiver if autotest is wrong
            //---------------------------------------------------------------
            if (commands.Answer[subAUTTSTST1] == 255 || commands.Answer[subAUTTSTST2] == 255)
            {
                // If either status byte is 255, a reset is sent and both values are logged.
                // Otherwise the receiver is left as it is.
                errCommandResult = commands.RequestReset(serialPort_com);
                if (errCommandResult != SPARKCommand.CommandResultsEnum.OK)
                {
                    if (serialPort_com.IsOpen)
                    {
                        serialPort_com.Close();
                    }
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": Reset failed");
                    }
                    endUpgradeStatusError = true;
                    return;
                }
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ":  Reset sent (" + commands.Answer[subAUTTSTST1] + ", " + commands.Answer[subAUTTSTST2] + ")");
                }
            }

            return;
        }

        /*! \fn void backgroundWorker_EndUpgrade_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
         *  \brief Function called after end upgrade task
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void backgroundWorker_EndUpgrade_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after the worker, so endUpgradeStatusError is already final.
            // The bar is hidden and set back to 1 for the next run.
            timer_upgradeProgress.Enabled = false;
            progressBar_upgrade.Visible = false;
            progressBar_upgrade.Value = 1;
            progressUpgradeStates = UpgradeStatesEnum.None;
            // On failure both labels are cleared instead of showing the error, and the text goes
            // only to the log.
            if (endUpgradeStatusError)
            {
                errorMessage = "Receiver upgrade end failed.";
                if (log != null)
                {
                    log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                }
                label_upgradeState.Text = "";
                label_powerWarn.Text = "";
            }
            else
            {
                label_upgradeState.Text = "Receiver upgrade succeeded.";
                label_powerWarn.Text = "";
            }
            // The port is closed here whether or not the worker already closed it.
            if (serialPort_com.IsOpen)
            {
                serialPort_com.Close();
            }
            if (log != null)
            {
                log.WriteLine(DateTime.Now.ToLongTimeString() + ": upgrade complete.");
            }
            EnableGUI(true);
        }

        /*! \fn void backgroundWorker_CheckCOMPort_DoWork(object sender, DoWorkEventArgs e)
         *  \brief Open COM port and check with PM700 is connected
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void backgroundWorker_CheckCOMPort_DoWork(object sender, DoWorkEventArgs e)
        {
            // Cleared first so that text from an earlier run is not taken as a new failure.
            checkCOMPortExceptionString = "";
            //---------------------------------------------------------------
            // Open COM port
            //---------------------------------------------------------------
            try
            {
                // An exception, such as a port that cannot be opened, becomes the failure text the
                // Start handler shows.
                checkCOMPortStatus = CheckOpenCOMPort();
            }
            catch (Exception ex)
            {
                checkCOMPortStatus = false;
                checkCOMPortExceptionString = ex.Message;
            }

            //---------------------------------------------------------------
            // Stop all ports from sending data while upgrading
            //---------------------------------------------------------------
            if (checkCOMPortStatus)
            {
                // After a successful probe, outputs 0 and 1 are told to stop sending so that
                // unrequested data does not mix with the upgrade. Failures here are only logged.
                SPARKCommand.CommandResultsEnum errSubResult = commands.RequestStopAllOutput(serialPort_com, 0);
                if (errSubResult != SPARKCommand.CommandResultsEnum.OK)
                {
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToString() + ": Fail to stop NMEA on COM1");
                    }
                }
                errSubResult = commands.RequestStopAllOutput(serialPort_com, 1);
                if (errSubResult != SPARKCommand.CommandResultsEnum.OK)
                {
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToString() + ": Fail to stop NMEA on COM2");
                    }
                }
            }
        }

        /*! \fn void backgroundWorker_CheckCOMPort_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
         *  \brief Callback after open COM port
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void backgroundWorker_CheckCOMPort_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        /*! \fn private void MainForm_FormClosed(System.Object sender, FormClosedEventArgs e)
         *  \brief MainForm closed, kill all processes
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void MainForm_FormClosed(System.Object sender, FormClosedEventArgs e)
        {
            //---------------------------------------------------------------
            // If BD process is always running, kill it
            //---------------------------------------------------------------
            if (!mySparkUpgrade.IsMSLUpgrade)
            {
                // Only when the last phase was BD: a BD process that is still running is killed
                // and waited for before the temporary folder is deleted.
                if (myBDUpgrade.BdProcess != null)
                {
                    if (!myBDUpgrade.BdProcess.HasExited)
                    {
                        myBDUpgrade.BdProcess.Kill();
                        myBDUpgrade.BdProcess.WaitForExit();
                    }
                }
            }

            //---------------------------------------------------------------
            // Delete temporary folder
            //---------------------------------------------------------------
            if (Directory.Exists(temporaryFolder))
            {
                Directory.Delete(temporaryFolder, true);
            }

            //---------------------------------------------------------------
            // Close log file
            //---------------------------------------------------------------
            if (log != null)
            {
                // A closing line marks the end of the session before the writer is closed.
                log.WriteLine(DateTime.Now.ToString() + ": Loader closed");
                log.Close();
            }

            // If the connection check is still running, the Start handler is still in its DoEvents
            // loop beneath this call. Environment.Exit ends the process instead of returning into
            // that loop.
            if (backgroundWorker_CheckCOMPort.IsBusy)
            {
                if (serialPort_com.IsOpen)
                {
                    serialPort_com.Close();
                }
                Environment.Exit(0);
            }
        }

        /*! \fn void timer_upgradeProgress_Tick(System.Object sender, System.EventArgs e)
         *  \brief Refresh progress bar
         *  \param[in] sender: Not used.
         *  \param[in] e: Not used.
         *  \return None
         */
        private void timer_upgradeProgress_Tick(System.Object sender, System.EventArgs e)
        {
            // Branches on the package kind. In every branch the bar stops once Value reaches 100,
            // and ProgressBar.Increment never goes past Maximum.
            if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSL)
            {
                if (progressBar_upgrade.Value != 100)
                {
                    // During MSL the value follows the lines sent: 400 of 1000 lines gives
                    // 75*400/1000 = 30. A zero result or an unknown total shows 1. Integer
                    // division reaches 75 only when every line is sent, and the bar then holds
                    // there until the state changes.
                    if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value < progressBarElementsMSL_MSL))
                    {
                        if (myMSLUpgrade.TotalLineCount != 0)
                        {
                            int tempPBV = (progressBarElementsMSL_MSL * myMSLUpgrade.LineCount) / myMSLUpgrade.TotalLineCount;
                            if (tempPBV == 0)
                            {
                                progressBar_upgrade.Value = 1;
                            }
                            else
                            {
                                progressBar_upgrade.Value = tempPBV;
                            }
                        }
                        else
                        {
                            progressBar_upgrade.Value = 1;
                        }
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value == progressBarElementsMSL_MSL))
                    {
                        progressBar_upgrade.Value = progressBarElementsMSL_MSL;
                    }
                    else
                    {
                        // After MSL, in MSLReboot, each tick adds one step, from 75 to 100 over 25
                        // ticks of 2.4 s.
                        progressBar_upgrade.Increment(1);
                    }
                }
                else
                {
                    progressBar_upgrade.Value = 100;
                }
            }
            else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
            {
                if (progressBar_upgrade.Value != 100)
                {
                    if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value < progressBarElementsMSL_MSLBD))
                    {
                        if (myMSLUpgrade.TotalLineCount != 0)
                        {
                            // The same line-based value is scaled to 12 steps: 400 of 1000 lines
                            // gives 4.8, which truncates to 4.
                            int tempPBV = (progressBarElementsMSL_MSLBD * myMSLUpgrade.LineCount) / myMSLUpgrade.TotalLineCount;
                            if (tempPBV == 0)
                            {
                                progressBar_upgrade.Value = 1;
                            }
                            else
                            {
                                progressBar_upgrade.Value = tempPBV;
                            }
                        }
                        else
                        {
                            progressBar_upgrade.Value = 1;
                        }
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.MSL) && (progressBar_upgrade.Value == progressBarElementsMSL_MSLBD))
                    {
                        progressBar_upgrade.Value = progressBarElementsMSL_MSLBD;
                    }
                    else if (progressUpgradeStates == UpgradeStatesEnum.BD && (progressBar_upgrade.Value < (progressBarElementsMSL_MSLBD + progressBarElementsBD_MSLBD)))
                    {
                        // During BD the bar gains one step per tick and holds at 80 (12 + 68)
                        // until BD finishes.
                        progressBar_upgrade.Increment(1);
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.BD) && (progressBar_upgrade.Value == (progressBarElementsMSL_MSLBD + progressBarElementsBD_MSLBD)))
                    {
                        progressBar_upgrade.Value = (progressBarElementsMSL_MSLBD + progressBarElementsBD_MSLBD);
                    }
                    else
                    {
                        // In BDReboot it keeps adding one step per tick toward 100.
                        progressBar_upgrade.Increment(1);
                    }
                }
                else
                {
                    progressBar_upgrade.Value = 100;
                }
            }
            else if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.BD)
            {
                if (progressBar_upgrade.Value != 100)
                {
                    // BD alone: one step per tick up to 76, held there until the BD phase ends,
                    // then one step per reboot tick toward 100.
                    if ((progressUpgradeStates == UpgradeStatesEnum.BD) && (progressBar_upgrade.Value < progressBarElementsBD_BD))
                    {
                        progressBar_upgrade.Increment(1);
                    }
                    else if ((progressUpgradeStates == UpgradeStatesEnum.BD) && (progressBar_upgrade.Value == progressBarElementsBD_BD))
                    {
                        progressBar_upgrade.Value = progressBarElementsBD_BD;
                    }
                    else
                    {
                        progressBar_upgrade.Increment(1);
                    }
                }
                else
                {
                    progressBar_upgrade.Value = 100;
                }
            }

            return;
        }

        /*! \fn private void UpdatePortList()
         *  \brief Function to update list of com ports within combobox
         *  \return None
         */
        private void UpdatePortList()
        {
            // The list is rebuilt from the ports present now, so a port that has disappeared drops
            // out.
            comboBox_Port.Items.Clear();
            string[] ports = SerialPort.GetPortNames();

            foreach (string port in ports)
            {
                //If the port list contains COM1 or COM2, it's a port listing. A Unix device path
                //such as /dev/ttyUSB0 is kept whole.
                if (port.Length == 4 || port.StartsWith("/"))
                {
                    // Four-character names such as COM3, and Unix device paths, go in unchanged.
                    comboBox_Port.Items.Add(port);
                }
                else
                {
                    // Other names are cut to five characters. COM12 stays COM12, and a name whose
                    // fifth character is not a digit, such as COM4a, becomes COM4.
                    char[] tab = port.Substring(0, 5).ToCharArray();
                    if (tab.Length == 5)
                    {
                        if ((tab[4] > '9') || (tab[4] < '0'))
                        {
                            char[] tabtmp = new char[4];
                            int c;
                            for (c = 0; c < 4; c++)
                            {
                                tabtmp[c] = tab[c];
                            }
                            string name = new string(tabtmp);
                            comboBox_Port.Items.Add(name);
                        }
                        else
                        {
                            string name = new string(tab);
                            comboBox_Port.Items.Add(name);
                        }
                    }
                    else
                    {
                        //it's a COMXXX port, but only COMXX are supported
                        comboBox_Port.Items.Add(port);
                    }
                }
            }

            // The saved port is selected if it is listed. Otherwise portName falls back to the
            // SerialPort's current name. If that is not listed either, nothing is selected, and
            // the Start handler keeps the SerialPort's own name.
            if (comboBox_Port.Items.Contains(portName))
            {
                comboBox_Port.SelectedItem = portName;
            }
            else
            {
                portName = serialPort_com.PortName;
                comboBox_Port.SelectedItem = serialPort_com.PortName;
            }
        }

        /*! \fn private void SetDataReceived(string text)
         *  \brief Function for serial port callback
         *  \param[in] text: String of data received from serial port
         *  \return None
         */
        private void SetDataReceived(string text)
        {
            // InvokeRequired required compares the thread ID of the
            // calling thread to the thread ID of the creating thread.
            // If these threads are different, it returns true.
            if (this.label_upgradeState.InvokeRequired)
            {
                // Called from the serial thread, so the same call is queued on the UI thread with
                // BeginInvoke, which returns without waiting.
                OnDataReceived d = new OnDataReceived(SetDataReceived);
                this.BeginInvoke(d, new object[] { text });
            }
            else
            {
                SPARKUpgradeMSL.UpgradeMSL.UpgradeState mslState;
                // The MSL state machine receives each framed message, the port to answer on, the
                // shared state by ref and the log, and returns the state it reached.
                mslState = myMSLUpgrade.SetDataReceived(text, serialPort_com, ref mySparkUpgrade, log);
                if (mslState == SPARKUpgradeMSL.UpgradeMSL.UpgradeState.SPARKDetected)
                {
                    // Detection ends the star sequence and the bootloader countdown, so
                    // timer_powerButtonPressed_Tick can no longer report a failure.
                    timer_powerButtonPressed.Enabled = false;
                    errorMessage = "Receiver is detected, upgrade is going to start in few seconds.";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    label_upgradeState.Text = errorMessage;
                    timer_sendStar.Enabled = false;
                }
                if (mslState == SPARKUpgradeMSL.UpgradeMSL.UpgradeState.Start)
                {
                    errorMessage = "MSL upgrade starts.";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    label_upgradeState.Text = errorMessage;
                    timer_waitEnd.Enabled = true;
                    // 300 one-second ticks give the MSL flash 5 minutes before it times out.
                    counterEndUpgrade = 300;
                    counterEndUpgradeDisplay = 0;

                    //---------------------------------------------------------------
                    // Initialize progress bar
                    //---------------------------------------------------------------
                    progressBar_upgrade.Visible = true;
                    progressBar_upgrade.Value = 1;
                    // The MSL share of the bar is 12 steps refreshed every 10 s in a combined
                    // package, or 75 steps refreshed every second for MSL alone.
                    if (mySparkUpgrade.UpgradeType == SPARKUpgrade.UpgradeSpark.SPARKUpgradeType.MSLAndBD)
                    {
                        timer_upgradeProgress.Interval = timerIntervalMSL_MSLBD;
                    }
                    else
                    {
                        timer_upgradeProgress.Interval = timerIntervalMSL_MSL;
                    }
                    timer_upgradeProgress.Enabled = true;
                    progressUpgradeStates = UpgradeStatesEnum.MSL;
                }
                else if (mslState == SPARKUpgradeMSL.UpgradeMSL.UpgradeState.End)
                {
                    errorMessage = "MSL upgrade nearing completion. Please wait...";
                    if (log != null)
                    {
                        log.WriteLine(DateTime.Now.ToLongTimeString() + ": " + errorMessage);
                    }
                    label_upgradeState.Text = errorMessage;
                    // Clearing rescue mode here means the next Start goes through the normal
                    // connection checks again.
                    rescueMode = false;
                }
            }
            return;
        }

        /*! \fn private bool CheckOpenCOMPort()
         *  \brief Function to open serial port and check PM700 is connected
         *  \return: true if PM700 is connected and port is correctly open
         */
        private bool CheckOpenCOMPort()
        {
            // An open port is closed first so that Open starts fresh. Open throws if the port is
            // missing or busy, and every caller catches that.
            if (serialPort_com.IsOpen)
            {
                serialPort_com.Close();
            }
            serialPort_com.Open();
            int counter = LimitNumberTriesPortOpenChecking;
            // Waits 1.5 s after opening before the first probe.
            Thread.Sleep(1500);                                     //wait 1,5s
            if (serialPort_com.IsOpen)
            {
                do
                {
                    // Makes up to three probes, and between them the port is closed, left for 1 s
                    // and reopened. After three negative answers the counter is 0 and the result
                    // is false, about 4.5 s after opening plus the probe times, with the port
                    // reopened.
                    if (commands.CheckIfSparkConnected(serialPort_com, ref productTypes) == true)
                    {
                        // productTypes has been updated by reference during the successful probe.
                        return true;
                    }
                    serialPort_com.Close();
                    Thread.Sleep(timerIntervalMSL_MSL);               //wait 1 s
                    serialPort_com.Open();
                    counter -= 1;
                } while (counter > 0);
                if (counter == 0)
                {
                    return false;
                }
            }
            return false;
        }
    }
}
