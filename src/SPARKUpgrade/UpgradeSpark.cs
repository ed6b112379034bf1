/*
 * Turns a gzip-compressed firmware package into the files the board uploaders take.
 * ProcessSPARKFirmware first unpacks the package into FWSPARK.bin in a temporary folder with
 * DecompressFile. ParseUpgradeFile then splits that file into FWMSL.bin, FWBD.timg or both, and
 * records the layout in UpgradeType and the version strings in VersionMSLFW and VersionBDFW.
 * Afterwards a caller picks which output file to hand on with initMSLUpgradeSPARKFileName or
 * initBDUpgradeSPARKFileName; together with UpgradeSPARKFilePath, which starts as C:\, that names
 * the file an uploader is given.
 */
using System;
using System.Text;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace SPARKUpgrade
{
    public class UpgradeSpark
    {
        #region varibales

        #region SPARK Firmware files
        /// <summary>
        /// Fixed names of the unpacked package and of the two parts cut from it, all written into
        /// the temporary folder passed to ProcessSPARKFirmware.
        /// </summary>
        string FirmwareSPARKName = "FWSPARK.bin";
        string FirmwareMSLName = "FWMSL.bin";
        string FirmwareBDName = "FWBD.timg";
        #endregion

        #region Enum for Processing upgrade file result
        /// <summary>
        /// Result of ProcessSPARKFirmware: which step stopped it, or OK.
        /// </summary>
        public enum SPARKFirmwareState {
            DecompressFailed = 0,
            ParseFailed,
            OK
        };
        #endregion

        /// <summary>
        /// Size of the line buffer in ParseUpgradeFile and ParseMSLPart, so it caps how long a
        /// version or MSL line may be; it is also the chunk size for copying BD data.
        /// </summary>
        const int BufferSize = 10000;
        #endregion

        #region Enum for Upgrade type
        /// <summary>
        /// Which parts the parsed package held; Failed means parsing stopped.
        /// </summary>
        public enum SPARKUpgradeType {
            Failed = 0,
            MSL,            
            BD,
            MSLAndBD
        };
        #endregion

        #region Properties
        private bool isMSLUpgrade = true;
        public bool IsMSLUpgrade
        {
            get { return isMSLUpgrade; }
            set { isMSLUpgrade = value; }
        }

        private SPARKUpgradeType upgradeType;
        public SPARKUpgradeType UpgradeType
        {
            get { return upgradeType; }
            set { upgradeType = value; }
        }

        private bool upgradeIsRunning = false;
        public bool UpgradeIsRunning
        {
            get { return upgradeIsRunning; }
            set { upgradeIsRunning = value; }
        }

        private bool upgradeFailed = false;
        public bool UpgradeFailed
        {
            get { return upgradeFailed; }
            set { upgradeFailed = value; }
        }

        private bool waitReboot = false;
        public bool WaitReboot
        {
            get { return waitReboot; }
            set { waitReboot = value; }
        }

        string upgradeSPARKFileName = "";
        public String UpgradeSPARKFileName
        {
            get { return upgradeSPARKFileName; }
            set { upgradeSPARKFileName = value; }
        }

        /// <summary>
        /// Folder half of the path an uploader is given; the file half comes from the init methods
        /// below.
        /// </summary>
        string upgradeSPARKFilePath = @"C:\";
        public string UpgradeSPARKFilePath
        {
            get { return upgradeSPARKFilePath; }
            set { upgradeSPARKFilePath = value; }
        }
        
        String versionMSLFW = "";
        public string VersionMSLFW
        {
            get { return versionMSLFW; }
            set { versionMSLFW = value; }
        }

        String versionBDFW = "";
        public string VersionBDFW
        {
            get { return versionBDFW; }
            set { versionBDFW = value; }
        }

        #endregion        

        #region Function
        public void initMSLUpgradeSPARKFileName()
        {
            upgradeSPARKFileName = this.FirmwareMSLName;
        }

        public void initBDUpgradeSPARKFileName()
        {
            upgradeSPARKFileName = this.FirmwareBDName;
        }     
        
        #endregion

        #region Process the Upgrade File
        #region The main routine
        /// <summary>
        /// temporaryFolder must exist; files written there replace any with the same name. Returns
        /// OK only when both steps succeed, and UpgradeType is set only once decompression has
        /// succeeded.
        /// </summary>
        public SPARKFirmwareState ProcessSPARKFirmware(string completeUpgradeFileName, string temporaryFolder)
        {
            // Cleared first so that after a failed run the versions of an earlier package are not
            // left in place; they are set again only on the successful parse paths.
            versionMSLFW = "";
            versionBDFW = "";

            // Decompress
            if (DecompressFile(completeUpgradeFileName, temporaryFolder) == false)
            {
                return SPARKFirmwareState.DecompressFailed;
            }

            // Parsing
            this.upgradeType = ParseUpgradeFile(Path.Combine(temporaryFolder, this.FirmwareSPARKName), temporaryFolder);

            if (upgradeType == SPARKUpgradeType.Failed)
            {
                return SPARKFirmwareState.ParseFailed;
            }

            return SPARKFirmwareState.OK;
        }
        #endregion

        #region Use a gzip decompresser
        /// <summary>
        /// Runs gzip.exe from this assembly's folder with -c, so the decompressed data arrives on
        /// standard output and is copied into FWSPARK.bin in resultPath. Returns false when the
        /// process will not start, gzip reports an error or nothing at all was written.
        /// </summary>
        bool DecompressFile(string completeUpgradeFileName, string resultPath)
        {

            string executablePath = Assembly.GetExecutingAssembly().Location;
            string executableFolder = Path.GetDirectoryName( executablePath );
            string gzipCommand = Path.Combine( executableFolder, "gzip.exe");

            // -d decompresses, -c sends the result to standard output, -f forces gzip on, and -S
            // .bin makes it accept a package whose name ends in .bin as compressed input.
            ProcessStartInfo startInfo = new ProcessStartInfo(gzipCommand, String.Format("-d -f -c -S .bin \"{0}\"", completeUpgradeFileName));
            startInfo.CreateNoWindow = true;
            startInfo.UseShellExecute = false;
            startInfo.RedirectStandardInput = false;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = false;
			
	        Process gzipProcess = new Process();
            gzipProcess.StartInfo = startInfo;

            if (gzipProcess.Start() == false)
            {
                return false;
            }

			// Get the output stream from gzip process
            Stream streamFromGZIP = gzipProcess.StandardOutput.BaseStream;
			
			// Open output file to write decompressed file, emptied first so that no byte of an
			// earlier, longer package is left behind
			FileStream outputFileStreamWriter = File.Create( Path.Combine(resultPath, this.FirmwareSPARKName) );
						
			// Standard output is drained completely before WaitForExit, because waiting first
			// could stall once gzip had filled the pipe. Read returns 0 only when gzip closes its
			// output.
			byte[] buffer = new byte[4096];
			int bytesRead;
			long outputFileLength = 0;
			do
			{
				bytesRead = streamFromGZIP.Read(buffer, 0, 4096);
				if (bytesRead > 0)
				{
					outputFileStreamWriter.Write(buffer, 0, bytesRead);
					outputFileLength += bytesRead;
				}
			} 
			while (bytesRead != 0) ;
			  
			streamFromGZIP.Close();
            outputFileStreamWriter.Close();

            // gzip exits with 1 on an error, such as a corrupt or cut archive whose output is only
            // partial, and with 2 on a mere warning, such as trailing garbage after a whole one.
            gzipProcess.WaitForExit();
            int gzipExitCode = gzipProcess.ExitCode;
            gzipProcess.Close();

            // An empty result or exit code 1 fails; exit code 2 with output still counts as
            // success.
            if (outputFileLength == 0 || gzipExitCode == 1)
            {
                return false;
            }

            return true;
        }

        #endregion

        #region parsing result gunzip file
        /// <summary>
        /// Expects a version line starting with ';' and ending in a line feed. That line is
        /// followed either by an MSL section beginning with ':', optionally followed by raw BD
        /// bytes, or by raw BD bytes alone. A missing part, an overlong line or an early end
        /// returns Failed.
        /// </summary>
        SPARKUpgradeType ParseUpgradeFile(string completeUpgradeFileName, string resultPath)
        {
            
            byte[] bytes = new byte[BufferSize];
            int i;
            int k = 0;
            if (!File.Exists(completeUpgradeFileName))
            {
                return SPARKUpgradeType.Failed;
            }

            Stream InputFileStream = File.Open(completeUpgradeFileName, FileMode.Open);
            if (InputFileStream == null)
            {
                InputFileStream.Close();
                return SPARKUpgradeType.Failed;
            }

            i = InputFileStream.ReadByte();
            // The package must start with ';'; an empty file gives -1 and also fails.
            if (i == -1 || i != ';')
            {
                InputFileStream.Close();
                return SPARKUpgradeType.Failed;
            }

            bytes[k] = (byte)i;
            k++;

            while (((i = InputFileStream.ReadByte()) != -1) && (i != 10))  //Version
            {
                // Stops two short of the buffer end so that the line feed and the terminating 0
                // written below still fit.
                if (k >= BufferSize - 2)
                {
                    InputFileStream.Close();
                    return SPARKUpgradeType.Failed;
                }
                bytes[k] = (byte)i;
                k++;
            }

            if (i == -1)
            {
                InputFileStream.Close();
                return SPARKUpgradeType.Failed;
            }

            bytes[k] = (byte)i;
            k++;

            bytes[k] = 0;


      
            // Worked example: the version line ';1.2;3.4\r\n' decodes, with the zero bytes left in
            // the buffer, and splits on ';' and '\r' into '', '1.2', '3.4' and a tail. So tab[1]
            // is the MSL version and tab[2] the BD version; a BD-only package with ';5.6\r\n'
            // gives tab[1] = '5.6'.
            string version = System.Text.Encoding.UTF8.GetString(bytes);
            string[] tab = version.Split(new char[2] { ';', '\r' });

            k = 0;
            // The first byte after the version line chooses the layout: ':' starts an MSL section,
            // and any other byte is already the first byte of BD data.
            i = InputFileStream.ReadByte();
            if (i == -1)
            {
                InputFileStream.Close();
                return SPARKUpgradeType.Failed;
            }

            if (i == ':')
            {
                // parse block to MSL
                Stream OutputMSLFileStreamWriter = File.Open(Path.Combine(resultPath, this.FirmwareMSLName), FileMode.Create, FileAccess.Write, FileShare.Write);
                if (OutputMSLFileStreamWriter == null)
                {
                    OutputMSLFileStreamWriter.Close();
                    InputFileStream.Close();
                    return SPARKUpgradeType.Failed;
                }

                // ParseMSLPart expects this ':' already stored at bytes[0], with k = 1 as the next
                // free index, since the byte has been consumed from the stream.
                bytes[k] = (byte)i;
                k++;
                if (ParseMSLPart(InputFileStream, OutputMSLFileStreamWriter, ref bytes, ref k) == false)
                {
                    OutputMSLFileStreamWriter.Close();
                    InputFileStream.Close();
                    return SPARKUpgradeType.Failed;
                }

                OutputMSLFileStreamWriter.Close();

                // Input ending right after the MSL section means an MSL-only package; tab[1] is
                // then its version.
                i = InputFileStream.ReadByte();
                if (i == -1)
                {
                    InputFileStream.Close();
                    versionMSLFW = tab[1];
                    return SPARKUpgradeType.MSL;
                }
               
                // parse block to BD

                Stream OutputBDFileStreamWriter = File.Open(Path.Combine(resultPath, this.FirmwareBDName), FileMode.Create, FileAccess.Write, FileShare.Write);
                if (OutputBDFileStreamWriter == null)
                {
                    InputFileStream.Close();
                    return SPARKUpgradeType.Failed;
                }
                
                // The byte just read to test for end of input belongs to the BD data, so it is
                // written before ParseBDPart copies the rest.
                k = 0;
                bytes[k] = (byte)i;
                OutputBDFileStreamWriter.Write(bytes, 0, 1);

                ParseBDPart(InputFileStream, OutputBDFileStreamWriter);
                
                OutputBDFileStreamWriter.Close();
                InputFileStream.Close();
                versionMSLFW = tab[1];
                versionBDFW = tab[2];
                return SPARKUpgradeType.MSLAndBD;

            }

            // parse block to BD

            Stream OutputBDFileStreamWriter2 = File.Open(Path.Combine(resultPath, this.FirmwareBDName), FileMode.Create, FileAccess.Write, FileShare.Write);
            if (OutputBDFileStreamWriter2 == null)
            {
                InputFileStream.Close();
                return SPARKUpgradeType.Failed;
            }

            // Here too the byte that failed the ':' test is the first BD byte and must be written
            // first.
            k = 0;
            bytes[k] = (byte)i;
            OutputBDFileStreamWriter2.Write(bytes, 0, 1);

            ParseBDPart(InputFileStream, OutputBDFileStreamWriter2);

            OutputBDFileStreamWriter2.Close();
            InputFileStream.Close();
            versionBDFW = tab[1];
            return SPARKUpgradeType.BD;


        }

        /// <summary>
        /// Copies the MSL section line by line, each line with its line feed, into MSLFileStream.
        /// On entry bytes[0..i) holds the start of the first line. Copying runs until a line
        /// starting with a fixed 16-byte marker has been written, and then one more line is copied.
        /// A line too long for bytes, or input ending before the marker line, returns false.
        /// </summary>
        bool ParseMSLPart(Stream inputFileStream, Stream MSLFileStream, ref byte[] bytes, ref int i)
        {
            int j = -1;

            while (((j = inputFileStream.ReadByte()) != -1) && (j != 10))  //Version
            {
                // Keeps one slot free for the line feed appended after the loop.
                if (i >= bytes.Length - 1)
                {
                    return false;
                }
                bytes[i] = (byte)j;
                i++;
            }

            if (j == -1)
            {
                return false;
            }

            bytes[i] = (byte)j;
            i++;

            
            MSLFileStream.Write(bytes, 0, i);

            while(true)
            {
                // The line in bytes is compared from index 0. The first line begins with ':', so
                // it never matches, and the check always runs on the line just written.
                if (bytes[0] == ';' && bytes[1] == 'P' && bytes[2] == 'I' && bytes[3] == 'C' && bytes[4] == '2' && bytes[5] == '4' && bytes[6] == 'F' && bytes[7] == 'J' && bytes[8] == '1' && bytes[9] == '2' && bytes[10] == '8' && bytes[11] == 'G' && bytes[12] == 'A' && bytes[13] == '3' && bytes[14] == '0' && bytes[15] == '6') 
                {
                    break;
                }

                i = 0;

                while (((j = inputFileStream.ReadByte()) != -1) && (j != 10))  //Record
                {
                    if (i >= bytes.Length - 1)
                    {
                        return false;
                    }
                    bytes[i] = (byte)j;
                    i++;
                }

                if (j == -1)
                {
                    return false;
                }

                bytes[i] = (byte)j;
                i++;

                MSLFileStream.Write(bytes, 0, i);
            }

            // The line after the marker line closes the MSL section and is copied as the last one.
            i = 0;
            while (((j = inputFileStream.ReadByte()) != -1) && (j != 10))  //Record
            {
                if (i >= bytes.Length - 1)
                {
                    return false;
                }
                bytes[i] = (byte)j;
                i++;
            }

            // Unlike the loops above, the input may end here (j == -1): the line is then written
            // without a line feed.
            if (j != -1)
            {
                bytes[i] = (byte)j;
                i++;
            }

            MSLFileStream.Write(bytes, 0, i);


            return true;
        }

        /// <summary>
        /// Copies everything left in InputFileStream to BDFileStream in BufferSize chunks until
        /// Read returns 0; the byte the caller already consumed is not included.
        /// </summary>
        void ParseBDPart(Stream InputFileStream, Stream BDFileStream)
        {
            byte[] bytes = new byte[BufferSize];
            int i;

            while ((i = InputFileStream.Read(bytes, 0, BufferSize)) != 0)
            {
                BDFileStream.Write(bytes, 0, i);
            }
        }
        #endregion

        #endregion
    }
}
