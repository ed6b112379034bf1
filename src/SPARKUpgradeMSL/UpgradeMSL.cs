/*
 * Runs an MSL firmware upgrade over a serial port by reacting to text received from the device.
 * Each received chunk goes to SetDataReceived, which moves through three phases held in
 * enterInBootloader and in the shared UpgradeSpark's UpgradeIsRunning flag. It greets the device
 * on "SPARK", opens and counts the upgrade file on "program...", then sends one file line per
 * "Next" until "End" or "BadChk" arrives. The file reader stays open between calls, so
 * CloseMSLUpgradeFile must be called after the upgrade finishes or fails.
 */
using System;
using System.IO.Ports;
using System.IO;
using SPARKUpgrade;


namespace SPARKUpgradeMSL
{
    public class UpgradeMSL
    {
        /// <summary>
        /// Set on the first text containing "SPARK" and never cleared here; set it false through
        /// EnterInBootloader to look for a device again.
        /// </summary>
        private bool enterInBootloader;
        private StreamReader upgradeFileStream;
        /// <summary>
        /// Counted in a full pass before any line is sent, while lineCount counts lines written;
        /// for example, 120 of 480 means a quarter has been sent.
        /// </summary>
        private int totalLineCount;
        private int lineCount;

        public enum UpgradeState { None, SPARKDetected, Start, InProgress, BadChk, End };


        #region Accessors

        public bool EnterInBootloader
        {
            get { return this.enterInBootloader; }
            set { this.enterInBootloader = value; }
        }

        public StreamReader UpgradeFileStream
        {
            get { return this.upgradeFileStream; }
            set { this.upgradeFileStream = value; }
        }

        public int TotalLineCount
        {
            get { return this.totalLineCount; }
            set { this.totalLineCount = value; }
        }

        public int LineCount
        {
            get { return this.lineCount; }
            set { this.lineCount = value; }
        }

        #endregion


        #region Public Methods
        public UpgradeMSL.UpgradeState SetDataReceived(string text, SerialPort serialPort, ref UpgradeSpark sparkUpgrade, TextWriter log)
        {
            string message = null;

            // Look for the string starting beginng with SPARK
            if (!enterInBootloader)
            {
                if (text.Contains("SPARK"))
                {
                    enterInBootloader = true;
                    serialPort.WriteLine("Hello\r\n");
                    return UpgradeMSL.UpgradeState.SPARKDetected;
                }
            }

            // Look for the string ending by program...", and start upgrade
            else if (!sparkUpgrade.UpgradeIsRunning)
            {
                if (text.Contains("program..."))
                {
                    sparkUpgrade.UpgradeIsRunning = true;

                    upgradeFileStream = File.OpenText(Path.Combine(sparkUpgrade.UpgradeSPARKFilePath, sparkUpgrade.UpgradeSPARKFileName));

                    // Get file line count
                    totalLineCount = 0;
                    lineCount = 0;

                    // Counting reads to the end of the file, so the reader must be rewound before
                    // sending; DiscardBufferedData stops the StreamReader from returning text it
                    // already buffered.
                    while ((message = upgradeFileStream.ReadLine()) != null)
                        totalLineCount++;

                    upgradeFileStream.DiscardBufferedData();
                    upgradeFileStream.BaseStream.Seek(0, SeekOrigin.Begin);
                    upgradeFileStream.BaseStream.Position = 0;

                    // Send first line
                    if ((message = upgradeFileStream.ReadLine()) != null)
                    {
                        // Send message
                        serialPort.WriteLine(message);

                        lineCount++;
                    }
                    else
                    {
                        // No characters left to send
                        sparkUpgrade.UpgradeFailed = true;
                    }

                    // Start is returned even for an empty file that set UpgradeFailed, so callers
                    // must check that flag.
                    return UpgradeMSL.UpgradeState.Start;
                }
            }

            else if (sparkUpgrade.UpgradeIsRunning)
            {
                // Each "Next" sends at most one line; once the file is exhausted, nothing more is
                // written.
                if (text.Contains("Next"))
                {
                    // Get the new message
                    if ((message = upgradeFileStream.ReadLine()) != null)
                    {
                        serialPort.WriteLine(message);
                        lineCount++;
                    }

                    // Text with "Next" but no "End" returns here, before BadChk is tested; text
                    // with both falls through so the End branch clears UpgradeIsRunning.
                    if (!text.Contains("End"))
                        return UpgradeMSL.UpgradeState.InProgress;
                }

                if (text.Contains("BadChk"))
                {
                    // UpgradeIsRunning stays true and the file stays open after a bad checksum.
                    sparkUpgrade.UpgradeFailed = true;
                    return UpgradeMSL.UpgradeState.BadChk;
                }
                else if (text.Contains("End"))
                {
                    sparkUpgrade.UpgradeIsRunning = false;
                    return UpgradeMSL.UpgradeState.End;
                }
            }
            return UpgradeMSL.UpgradeState.None;
        }

        public void CloseMSLUpgradeFile()
        {
            // Call only after the reader has been opened on "program..." or assigned through
            // UpgradeFileStream.
            upgradeFileStream.Close();
        }

        public void SendAStar(SerialPort serialPort)
        {
            // Writes nothing when the port is closed, without reporting it.
            if (serialPort.IsOpen)
                serialPort.Write("*");
        }

        #endregion
    }
}
