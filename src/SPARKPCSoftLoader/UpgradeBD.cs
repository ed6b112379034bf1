/*
 * Runs an external board uploader from this assembly's folder against a serial port and the
 * firmware file named by an UpgradeSpark's UpgradeSPARKFilePath and UpgradeSPARKFileName, so those
 * two must be set before RunBDUpgrade is called. The call blocks until the uploader exits or the
 * wait runs out. It then turns the exit code into a true/false result, an error dialog and the
 * UpgradeFailed flag on the shared UpgradeSpark. The Process of the latest run stays in BdProcess
 * and is disposed when the next run starts.
 */
using System;
using System.IO.Ports;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Windows.Forms;
using SPARKUpgrade;

namespace SPARKPCSoftLoader
{
    public class UpgradeBD
    {
        #region Varriables
        private Process bdprocess;

        /// <summary>
        /// Holds the uploader's exit code after a finished run; it starts at -1, a value the checks
        /// below also report as a failure to open the port.
        /// </summary>
        int bdUpgradeErrorCode = -1;

        #endregion

        #region properies

        public Process BdProcess
        {
            get { return bdprocess; }
            set { bdprocess = value; }
        }

        public int BdUpgradeErrorCode
        {
            get { return bdUpgradeErrorCode; }
            set { bdUpgradeErrorCode = value; }
        }


        #endregion

        #region function
        
        /// <summary>
        /// Returns true only when the uploader started, exited within the wait and returned 0;
        /// every failure after a successful start sets sparkUpgrade.UpgradeFailed and shows a
        /// dialog.
        /// </summary>
        public bool RunBDUpgrade(SerialPort serialPort, bool monitor, ref UpgradeSpark sparkUpgrade )
        {
            String executablePath = Assembly.GetExecutingAssembly().Location;
            String executableFolder = Path.GetDirectoryName(executablePath);
            String bduploader = Path.Combine(executableFolder, "BDUpVS2005.exe");
            
            ProcessStartInfo startInfo;

            // The two modes differ only in the uploader flags: --appmode, or -r with --monitor.
            // The firmware path is quoted so that a folder with spaces stays one argument.
            if (monitor == false)
            {
                startInfo = new ProcessStartInfo(bduploader, String.Format("-D{0} -B115200 --rtscts --appmode \"{1}\"", serialPort.PortName, Path.Combine(sparkUpgrade.UpgradeSPARKFilePath, sparkUpgrade.UpgradeSPARKFileName)));
            }
            else
            {
                startInfo = new ProcessStartInfo(bduploader, String.Format("-D{0} -B115200 -r --rtscts --monitor \"{1}\"", serialPort.PortName, Path.Combine(sparkUpgrade.UpgradeSPARKFilePath, sparkUpgrade.UpgradeSPARKFileName)));
            }
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            if (monitor == true)
            {
				startInfo.Verb = "runas";
				startInfo.CreateNoWindow = false;
            }
            if (BdProcess != null)
            {
                BdProcess.Dispose();
            }
            BdProcess = new Process();
            BdProcess.StartInfo = startInfo;

            try
            {
				if (BdProcess.Start() == false)
				{
					return false;
				}
                 // Waits at most 1,200,000 ms; if the uploader is still running then, reading
                 // ExitCode throws and the catch below kills it.
                 BdProcess.WaitForExit(1200000);
                 bdUpgradeErrorCode = BdProcess.ExitCode;
             }
            catch             
            {
                sparkUpgrade.UpgradeFailed = true;
                string message = String.Format("GNSS board upgrade failed. Catch Exception", bdUpgradeErrorCode);
                MessageBox.Show(message, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);    
                
                try
                {
                    BdProcess.Kill();
                }
                catch
                {
                }
                return false;
            }

            // Exit codes -1 and -27 get their own messages; any other nonzero code is shown as a
            // number.
            if (bdUpgradeErrorCode != 0)
            {
                sparkUpgrade.UpgradeFailed = true;                
                
                string message = String.Format("GNSS board upgrade failed. Error code = {0}", bdUpgradeErrorCode);
                if (bdUpgradeErrorCode == -1)
                {
                    MessageBox.Show("Error opening " + serialPort.PortName, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);                
                }
                else if (bdUpgradeErrorCode == -27)
                {
                    MessageBox.Show("Communication error while programming", "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);                
                }
                else
                {
                    MessageBox.Show(message, "FenbeDex error", MessageBoxButtons.OK, MessageBoxIcon.Error);                
                }
                return false;
            }
            return true;
        }


        #endregion

    }
}
