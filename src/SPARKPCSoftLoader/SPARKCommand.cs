using System;
using System.IO.Ports;
using System.Threading;
using System.Text;

namespace SPARKPCSoftLoader
{
    /// <summary>
    /// Builds binary command frames, writes them to the serial port and interprets the reply held
    /// in Answer. GetAnswer only waits; the reply is read by ReadAnswer, which must run elsewhere
    /// while a command is pending.
    /// </summary>
    public class SPARKCommand
    {
        // Error message is set by the Serial Port event handler.
        private CommandStatusEnum commandStatus;
        private String errorMessage;
        private Int64 answerLength;
        private bool monitor = false;
        private bool betaBomb = false;
        /// <summary>
        /// This buffer is fixed at 255 bytes and reused for every command, and nothing here clears
        /// it. After a short reply, bytes beyond AnswerLength still hold an older one.
        /// </summary>
        private byte[] answer = new byte[255];
        private string versionMSLFW = "";
        private string versionBDFW = "";
        private string formatedBDFWDate = "";

        /// <summary>
        /// Each Send method sets Sent, and the reader moves it to Received or Error. GetAnswer
        /// keeps waiting as long as it stays Sent.
        /// </summary>
        public enum CommandStatusEnum { None, Sent, Received, Error };
        public enum CommandResultsEnum { SendFailed, NoAnswer, BadAnswer, OK };


        #region Accessors

        /// <summary>
        /// SPARK command status
        /// </summary>
        public CommandStatusEnum CommandStatus
        {
            get { return commandStatus; }
            set { commandStatus = value; }
        }

        /// <summary>
        /// If problem occurs, error message
        /// </summary>
        public String ErrorMessage
        {
            get { return errorMessage; }
            set { errorMessage = value; }
        }

        /// <summary>
        /// Received answer by the SPARK
        /// </summary>
        public byte[] Answer
        {
            get { return answer; }
            set { answer = value; }
        }

        /// <summary>
        /// Received answer length by the SPARK
        /// </summary>
        public Int64 AnswerLength
        {
            get { return answerLength; }
            set { answerLength = value; }
        }

        /// <summary>
        /// MSL firmware version as received by the SPARK
        /// </summary>
        public String VersionMSLFW
        {
            get { return versionMSLFW; }
            set { versionMSLFW = value; }
        }

        /// <summary>
        /// BD firmware version as received by the SPARK
        /// </summary>
        public String VersionBDFW
        {
            get { return versionBDFW; }
            set { versionBDFW = value; }
        }

        /// <summary>
        /// If the SPARK has been put in monitor mode
        /// </summary>
        public bool Monitor
        {
            get { return monitor; }
            set { monitor = value; }
        }

        /// <summary>
        /// If the SPARK application is a Beta version
        /// </summary>
        public bool BetaBomb
        {
            get { return betaBomb; }
            set { betaBomb = value; }
        }

        /// <summary>
        /// Returned Formated Date
        /// </summary>
        public string FormatedBDFWDate
        {
            get { return formatedBDFWDate; }
            set { formatedBDFWDate = value; }
        }

        #endregion


        #region Public Methods


        /// <summary>
        /// Initialize SPARK command family
        /// </summary>
        public void Initialize()
        {
            // Call before querying another receiver so that the monitor and beta flags and the
            // versions from the previous one do not carry over.
            commandStatus = CommandStatusEnum.None;
            answerLength = 0;
            errorMessage = "";
            monitor = false;
            betaBomb = false;
            versionMSLFW = "";
            versionBDFW = "";
        }

        /// <summary>
        /// Read answer from SPARK
        /// </summary>
        /// <param name="stream">Current serial port</param>
        public bool ReadAnswer(SerialPort stream)
        {
            bool exit;

            if (stream.IsOpen)
            {
                try
                {
                    exit = false;

                    // The 200 ms pause lets the rest of the reply arrive before draining. Bytes
                    // arriving later, or beyond the 255-byte buffer, stay in the driver for the
                    // next call, and answerLength keeps growing until the next send resets it.
                    Thread.Sleep(200);

                    // Get answer from GPS
                    while ((stream.BytesToRead > 0) && (answerLength < answer.Length))
                        answer[answerLength++] = (byte)stream.ReadByte();

                    commandStatus = CommandStatusEnum.Received;
                    exit = true;
                }
                catch (System.InvalidOperationException ex)
                {
                    ErrorMessage = ex.Message;
                    commandStatus = CommandStatusEnum.Error;
                }
                finally
                {
                    exit = true;
                }

                return (exit);
            }
            else
            {
                return (false);
            }

        }

        /// <summary>
        /// Check if SPARK is connected, this command must be sent at step 1
        /// </summary>
        /// <param name="serialPort">Command serial port</param>
        public bool CheckIfSparkConnected(SerialPort serialPort, ref MainForm.ProductTypesEnum productTypes)
        {

            // Bytes 6 onward of the reply carry the product identifier, compared below against two
            // fixed byte sequences.
            if (!SendGETID(serialPort))
                return (false);

            if (!GetAnswer())
                return (false);

            if (((Answer[6] != 0x50) || (Answer[7] != 0x72) || (Answer[8] != 0x6F) || (Answer[9] != 0x4D) || (Answer[10] != 0x61) || (Answer[11] != 0x72) || (Answer[12] != 0x6B) || (Answer[13] != 0x37) || (Answer[14] != 0x30) || (Answer[15] != 0x30)) && ((Answer[6] != 0x4D) || (Answer[7] != 0x4D) || (Answer[8] != 0x33) || (Answer[9] != 0x30) || (Answer[10] != 0x30)))
            {
                productTypes = MainForm.ProductTypesEnum.NONE;
                return (false);
            }

            // Set product type received from spark
            if ((Answer[6] == 0x4D) && (Answer[7] == 0x4D) && (Answer[8] == 0x33) && (Answer[9] == 0x30) && (Answer[10] == 0x30))
            {
                productTypes = MainForm.ProductTypesEnum.MM300;
            }
            else if ((Answer[6] == 0x50) && (Answer[7] == 0x72) && (Answer[8] == 0x6F) && (Answer[9] == 0x4D) && (Answer[10] == 0x61) && (Answer[11] == 0x72) && (Answer[12] == 0x6B) && (Answer[13] == 0x37) && (Answer[14] == 0x30) && (Answer[15] == 0x30))
            {
                productTypes = MainForm.ProductTypesEnum.PM700;
            }

            return (true);
        }

        public CommandResultsEnum RequestReset(SerialPort serialPort)
        {
            if (!SendReset(serialPort))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            // A reply whose first byte is 6 counts as accepted; the other bytes are not checked.
            if (Answer[0] != 6)
                return (CommandResultsEnum.BadAnswer);

            return (CommandResultsEnum.OK);
        }

        /// <summary>
        /// Request auto test to the SPARK
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        public CommandResultsEnum RequestAutoTest(SerialPort serialPort)
        {
            if (!SendGETAUTOTEST(serialPort))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            if ((Answer[0] != 2) || (Answer[1] != 0) || (Answer[2] != 0x99) || (Answer[3] != 0x09) || (Answer[4] != 0x0A) || (Answer[5] != 0xB3))
                return (CommandResultsEnum.BadAnswer);

            return (CommandResultsEnum.OK);
        }

        /// <summary>
        /// Request power temp to the SPARK (Not implemented in MSL)
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        public CommandResultsEnum RequestPowerTemp(SerialPort serialPort)
        {
            if (!SendGETPOWERTEMP(serialPort))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            /*
             *On STX=0x02, ADDRH=0x00, ADDRL=0x99, LNG=0x08, CMD_ID=0x0A(answer), STATUS=0xAB
             * DATA - (uint8_t)Temperature Status Byte (Only Bit 0 is used)
             * DATA - (uint8_t)Ambiant Temperature degrees Celsius (two digits)
             * DATA - (uint8_t)Antenna short status (not to be used)
             * DATA - (uint8_t)Antenna open/missing status (not to be used)
            */
            if ((Answer[0] != 2) || (Answer[1] != 0) || (Answer[2] != 0x99) || (Answer[3] != 0x08) || (Answer[4] != 0x0A) || (Answer[5] != 0xAB))
                return (CommandResultsEnum.BadAnswer);

            return (CommandResultsEnum.OK);
        }

        /// <summary>
        /// Switch off power led to the SPARK (Not implemented in MSL)
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        public CommandResultsEnum SwitchOFFLeds(SerialPort serialPort)
        {
            if (!SendSwitchOFFLeds(serialPort))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            if (Answer[0] != 6)
                return (CommandResultsEnum.BadAnswer);

            return (CommandResultsEnum.OK);
        }

        /// <summary>
        /// Ask SPARK diagnostic
        /// </summary>
        /// <param name="serialPort"></param>
        /// <returns></returns>
        public CommandResultsEnum RequestBreakRets(SerialPort serialPort)
        {
            // This takes two round trips. The first reply gives the MSL version and monitor flag,
            // and the BD firmware query follows only when the receiver is not in monitor mode.
            // Replies are decoded as UTF-8 text and split into tokens on ';' and ','.
            string[] list;
            int i;
            DateTime dt = new DateTime();

            char[] delimiterChars = { ';', ',' };

            if (!SendSPARKBREAKRET(serialPort))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            // Get return
            string s = System.Text.Encoding.UTF8.GetString(this.Answer);
            list = s.Split(delimiterChars);
            i = 0;

            foreach (string item in list)
            {
                // Only the single token right after the one containing "PRODUCT" is checked for
                // "MONITOR".
                if ((i == 0) && (item.Contains("PRODUCT")))
                    i = 1;  // Product

                else if (i == 1)
                {
                    if (item.Contains("MONITOR"))
                        monitor = true;
                    break;
                }
            }

            i = 0;

            // The token after the one containing "VERSION" is the MSL version, and the token after
            // that is its date as mm/dd/yy.
            foreach (string item in list)
            {
                if (item.Contains("VERSION"))
                    i = 1;  // Version

                else if (i == 1)
                {
                    // It's the version of the product
                    versionMSLFW = item;
                    i = 2;
                }
                else if (i == 2)
                {
                    // It's the date
                    try
                    {
                        // For example, "08/10/09" gives year 9 + 2000, month 8 and day 10, shown
                        // as "10 Aug 2009". A token with a leading space or another layout throws
                        // here.
                        dt = new DateTime(Convert.ToInt32(item.Substring(6)) + 2000, Convert.ToInt32(item.Substring(0, 2)), Convert.ToInt32(item.Substring(3, 2)));
                        versionMSLFW += " (" + dt.ToString("d MMM yyyy") + ")";
                    }
                    catch
                    {
                        // An unparsable date is appended exactly as received.
                        versionMSLFW += " (" + item + ")";
                    }

                    break;
                }
            }

            // No VERSION token in the reply leaves the version empty, and this is reported as
            // SendFailed.
            if (versionMSLFW.Length == 0)
                return (CommandResultsEnum.SendFailed);

            // In monitor mode the BD query is skipped, so VersionBDFW stays empty after
            // Initialize.
            if (monitor)
                return (CommandResultsEnum.OK);

            // Send command to get the BDFW version
            if (!SendBDBREAKRET(serialPort))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            // Get return
            s = System.Text.Encoding.UTF8.GetString(this.Answer);
            // The whole 255-byte buffer is decoded, so bytes left over from the first, longer
            // reply can appear as extra tokens after this one.
            list = s.Split(delimiterChars);
            i = 0;
            string tempVersion = "";

            // "MONITOR" anywhere in the reply sets the flag. After "VERSION", the next token is
            // the version, and the whole result if monitor is already set. Otherwise the token
            // after it is the date, and scanning goes on for EXPIRED, REFVER or CORE_VER.
            foreach (string item in list)
            {
                if (item.Contains("MONITOR"))
                    monitor = true;

                else if (item.Contains("VERSION"))
                {
                    i = 1;  // Version
                }
                else if (i == 1)
                {
                    if (monitor)
                    {
                        // It's the version of the product
                        versionBDFW = item;
                        break;
                    }

                    // It's the version of the product
                    tempVersion = item;
                    i = 2;
                }
                else if (i == 2)
                {
                    // It's the data
                    try
                    {
                        // The layout is chosen by slash position, month first. "12/25/13" gives 25
                        // Dec 2013, "12/5/13" gives 5 Dec 2013, "1/25/13" gives 25 Jan 2013 and
                        // "1/5/13" gives 5 Jan 2013. Tokens too short for these substrings throw,
                        // and the raw text is then kept.
                        if (item.Substring(2, 1) == "/")
                        {
                            // Version (mm/dd/yy)
                            if (item.Substring(5, 1) == "/")
                                dt = new DateTime(Convert.ToInt32(item.Substring(6)) + 2000, Convert.ToInt32(item.Substring(0, 2)), Convert.ToInt32(item.Substring(3, 2)));

                            // Version (mm/d/yy)
                            else
                                dt = new DateTime(Convert.ToInt32(item.Substring(5)) + 2000, Convert.ToInt32(item.Substring(0, 2)), Convert.ToInt32(item.Substring(3, 1)));
                        }
                        else if (item.Substring(4, 1) == "/")
                        {
                            // Version (m/dd/yy)
                            dt = new DateTime(Convert.ToInt32(item.Substring(5)) + 2000, Convert.ToInt32(item.Substring(0, 1)), Convert.ToInt32(item.Substring(2, 2)));
                        }
                        else
                        {
                            // Version (m/d/yy)
                            dt = new DateTime(Convert.ToInt32(item.Substring(4)) + 2000, Convert.ToInt32(item.Substring(0, 1)), Convert.ToInt32(item.Substring(2, 1)));
                        }

                        formatedBDFWDate = dt.ToString("d MMM yyyy");
                    }
                    catch
                    {
                        // Error or unknown format
                        formatedBDFWDate = item;
                    }
                    i = 3;
                }
                else if (i == 3)
                {
                    // These tokens may come in any order after the date, and each is handled
                    // without leaving this state.
                    if (item.Contains("EXPIRED"))
                    {
                        betaBomb = true;

                        // For a beta build the shown date becomes the build date plus three
                        // months, so 25 Jan 2013 becomes 25 Apr 2013.
                        dt = dt.AddMonths(3);
                        formatedBDFWDate = dt.ToString("d MMM yyyy");

                        continue;
                    }
                    else if (item.Contains("REFVER"))
                    {
                        // After "REFVER", the next token is put in front of the version, joined
                        // with "b".
                        i = 4;

                        continue;
                    }
                    else if (!item.Contains("CORE_VER")) // Wait for "CORE_VER" before setting the version
                        continue;

                    // The version is only committed once a CORE_VER token follows the date. A
                    // reply with neither CORE_VER nor REFVER leaves VersionBDFW empty.
                    versionBDFW = tempVersion + " (" + formatedBDFWDate + ")";

                    break;
                }

                else if (i == 4)
                {
                    // For example, a token "R2" with version "V1.5" gives "R2bV1.5 (25 Jan 2013)".
                    versionBDFW = item + "b" + tempVersion + " (" + formatedBDFWDate + ")";

                    break;
                }

            }

            // Empty means none of the expected tokens were found, and this too is reported as
            // SendFailed.
            if (versionBDFW.Length == 0)
                return (CommandResultsEnum.SendFailed);

            return (CommandResultsEnum.OK);
        }

        public CommandResultsEnum RequestOptions(SerialPort serialPort)
        {
            if (!SendGETOptions(serialPort))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            if ((Answer[0] != 2) && (Answer[2] != 0x4B))
                return (CommandResultsEnum.BadAnswer);

            return (CommandResultsEnum.OK);
        }

        public CommandResultsEnum RequestStopAllOutput(SerialPort serialPort, int port)
        {
            if (!SendStopAllOutput(serialPort, port))
                return (CommandResultsEnum.SendFailed);

            if (!GetAnswer())
                return (CommandResultsEnum.NoAnswer);

            if (Answer[0] != 6)
                return (CommandResultsEnum.BadAnswer);

            return (CommandResultsEnum.OK);
        }

        #endregion


        #region Private Methods

        /// <summary>
        /// Send command GET_RESET (614 = 0x266)
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        private bool SendReset(SerialPort stream)
        {
            // The frame is STX, address high, address low, length, command ID, status, any data,
            // checksum, ETX. The array is sized so that the last write fills it exactly, because
            // Write sends the whole array.
            byte i, checksum;
            byte[] commandString = new byte[8];

            // Payload
            i = 0;
            commandString[i++] = 0x02;      // STX
            commandString[i++] = 0x00;      // Address High
            commandString[i++] = 0x99;      // Address Low
            commandString[i++] = 0x00;      // Length
            commandString[i++] = 10;        // Command ID
            commandString[i++] = 177;       // Status

            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            // The checksum is the byte sum, modulo 256, from address high through the last payload
            // byte, leaving out STX. Here 0x00 + 0x99 + 0x02 + 10 + 177 = 342, which wraps to 86
            // (0x56).
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                // Resetting the length and status here makes GetAnswer wait for a reply to this
                // command rather than accept an earlier one.
                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        private bool SendGETID(SerialPort stream)
        {
            byte i, checksum;
            byte[] commandString = new byte[8];

            // Payload
            i = 0;
            commandString[i++] = 0x02;      // STX
            commandString[i++] = 0x00;      // Address High
            commandString[i++] = 0x99;      // Address Low
            commandString[i++] = 0x00;      // Length
            commandString[i++] = 10;
            commandString[i++] = 174;

            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Send command GET_AUTO_TEST
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        /// This command aims to force the SPARK to enter in test mode. With theses tests, user will check all
        /// features working in the SPARK
        private bool SendGETAUTOTEST(SerialPort stream)
        {
            byte i, checksum;
            byte[] commandString = new byte[8];

            // Payload
            i = 0;
            commandString[i++] = 0x02;       // STX
            commandString[i++] = 0x00;       // Address High
            commandString[i++] = 0x99;       // Address Low
            commandString[i++] = 0x00;       // Length
            commandString[i++] = 10;
            commandString[i++] = 178;
            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;   // Checksum
            commandString[i++] = 0x03;       // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Send command GET_POWER_TEMP (614 = 0x266=> U2 Cmd)
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        /// This command aims to check power/temp features
        private bool SendGETPOWERTEMP(SerialPort stream)
        {
            byte i, checksum;
            byte[] commandString = new byte[8];

            // Payload
            i = 0;
            commandString[i++] = 0x02;      // STX
            commandString[i++] = 0x00;      // Address High
            commandString[i++] = 0x99;      // Address Low
            commandString[i++] = 0x00;      // Length
            commandString[i++] = 10;
            commandString[i++] = 170;

            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Send command GET_SPARK_BREAK_RET (0x6F)
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        /// <returned message should look similar to: PRODUCT=DL-V3,VERSION=MSL108, 08/10/09, OS_USE=CQ2713, 15%,  Apr 24 2012, 16:45:58,  CORE_VER= 1.09, EXPIRED		///DL 0X96		#0x0A(\n)#0x0D(\r)
        private bool SendSPARKBREAKRET(SerialPort stream)
        {
            byte i, checksum;
            // This frame has no command ID or data, so the length is 0, the checksum is just 0x6F,
            // and the array is 6 bytes.
            byte[] commandString = new byte[6];

            // Payload
            i = 0;
            commandString[i++] = 0x02;       // STX
            commandString[i++] = 0x00;       // Address High
            commandString[i++] = 0x6F;       // Address Low	0x6F
            commandString[i++] = 0x00;       // Length

            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Send command GET_BREAK_RETS (CHAR *command = "$BDBREAKRET\0")
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        /// <returned message should look similar to: PRODUCT=DL-V3,VERSION=MSL108, 08/10/09, OS_USE=CQ2713, 15%,  Apr 24 2012, 16:45:58,  CORE_VER= 1.09, EXPIRED		///DL 0X96		#0x0A(\n)#0x0D(\r)
        private bool SendBDBREAKRET(SerialPort stream)
        {
            byte i, checksum;
            byte[] commandString = new byte[8];

            // Payload
            i = 0;
            commandString[i++] = 0x02;       // STX
            commandString[i++] = 0x00;       // Address High
            commandString[i++] = 0x99;       // Address Low
            // The 0x02 written here is replaced by the computed length, which also comes out as 2.
            commandString[i++] = 0x02;       // Length
            commandString[i++] = 10;	// Command ID
            commandString[i++] = 182;	// Status


            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Send command LED OFF ON 0 (CHAR *command = "$SPARK_LED_OFFON0                    ,1\0")
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        private bool SendSwitchOFFLeds(SerialPort stream)
        {
            byte i, checksum;
            byte[] commandString = new byte[10];

            // Payload
            i = 0;
            commandString[i++] = 0x02;       // STX
            commandString[i++] = 0x00;       // Address High
            commandString[i++] = 0x99;       // Address Low
            commandString[i++] = 0x04;       // Length
            commandString[i++] = 10;
            commandString[i++] = 181;

            // Data
            commandString[i++] = 0x01;       //| 0x00 = OUT OF Test,0x01
            commandString[i++] = 0x00;       //| 0x00 = Process Quit,0x01

            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Send command GET_OPTIONS
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        private bool SendGETOptions(SerialPort stream)
        {
            byte i, checksum;
            byte[] commandString = new byte[6];

            // Payload
            i = 0;
            commandString[i++] = 0x02;      // STX
            commandString[i++] = 0x00;      // Address High
            commandString[i++] = 0x4A;      // Address Low
            commandString[i++] = 0x00;      // Length

            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Send command STOP_ALL_OUTPUT
        /// </summary>
        /// <param name="stream">Serial stream on which command shall be send</param>
        /// This command aims to stop all output
        private bool SendStopAllOutput(SerialPort stream, int port)
        {
            byte i, checksum;
            // 17 bytes before the checksum plus checksum and ETX make 19. The computed length is
            // 17 - 4 = 13.
            byte[] commandString = new byte[19];

            // Payload
            i = 0;
            commandString[i++] = 0x02;      // STX
            commandString[i++] = 0x00;      // Address High
            commandString[i++] = 0x64;      // Address Low = 0x64

            // This byte lands at index 3, the length slot, and is overwritten below with 13.
            commandString[i++] = 0x00;      // Data = 0x0
            commandString[i++] = 0x00;
            commandString[i++] = 0x00;
            commandString[i++] = 0x00;

            commandString[i++] = 0x03;
            commandString[i++] = 0x00;
            commandString[i++] = 0x01;
            commandString[i++] = 0x00;

            commandString[i++] = 0x07;
            commandString[i++] = 0x04;
            commandString[i++] = 0x00;
            // Only the low byte of port is sent, and the checksum changes with it.
            commandString[i++] = (byte)port;
            commandString[i++] = 0x00;
            commandString[i++] = 0x00;


            // Set length
            commandString[3] = (byte)(i - 4);

            // Checksum
            checksum = 0;
            for (int j = 1; j < i; j++)
            {
                checksum += commandString[j];
            }
            commandString[i++] = checksum;    // Checksum
            commandString[i++] = 0x03;      // ETX

            if (stream.IsOpen)
            {
                // Send command
                stream.Write(commandString, 0, commandString.Length);

                errorMessage = "";
                commandStatus = CommandStatusEnum.Sent;
                answerLength = 0;

                return (true);
            }
            else
            {
                return (false);
            }
        }

        /// <summary>
        /// Polls commandStatus every 50 ms, 40 times at most, so it waits about 2 s before giving
        /// up, and at least 50 ms even if the reply is already in. It never reads the port itself.
        /// </summary>
        private bool GetAnswer()
        {
            int cpt = 40;

            // Wait for answer
            do
            {
                Thread.Sleep(50);
                cpt--;
            }
            while ((commandStatus == CommandStatusEnum.Sent) && (cpt > 0));

            // Error and a timeout still at Sent both count as no answer.
            if (commandStatus == CommandStatusEnum.Received)
                return (true);
            else
                return (false);
        }

        #endregion
    }
}
