/*
 * Drives SPARKCommand over a ReceiverLine port with the test standing in for the receiver. Each
 * request runs on a worker task. The test thread reads the frame the request sent, writes a
 * scripted reply and calls ReadAnswer. The test then checks the request's result and the recorded
 * frames. One SPARKCommand and one line serve a whole test, so requests in a test run one after
 * another and the sent list fills in that order.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SPARKPCSoftLoader.Tests
{
    public class SPARKCommandTests : IDisposable
    {
        readonly ReceiverLine line = new ReceiverLine();
        readonly SPARKCommand commands = new SPARKCommand();
        readonly List<byte[]> sent = new List<byte[]>();
        /// <summary>
        /// Starts as PM700, so the cases expecting NONE show that CheckIfSparkConnected overwrites
        /// it.
        /// </summary>
        MainForm.ProductTypesEnum productType = MainForm.ProductTypesEnum.PM700;

        public void Dispose()
        {
            line.Dispose();
        }

        /// <summary>
        /// Runs a request while the test plays the receiver: for each reply it reads what the code
        /// sent, writes the reply (none when null) and hands it to ReadAnswer, as the form's
        /// DataReceived handler does.
        /// </summary>
        T Exchange<T>(Func<SerialPort, T> request, params byte[][] replies)
        {
            // The request runs on a pool thread so the test thread stays free to read its frame
            // and feed the reply; Result below waits for the request to finish.
            Task<T> running = Task.Run(() => request(line.Port));
            foreach (byte[] reply in replies)
            {
                // Reading first also waits until the frame is on the line, so a reply is never
                // written before the request it answers.
                sent.Add(line.Read());
                // A null reply leaves the request nothing to read, which
                // SilentReceiverGivesNoAnswer expects to end as NoAnswer.
                if (reply != null)
                {
                    line.Write(reply);
                    commands.ReadAnswer(line.Port);
                }
            }
            return running.Result;
        }

        /// <summary>A reply frame to a command sent to address 0x99: 0x0A, the status + 1, data.</summary>
        static byte[] Answer(byte status, byte[] data)
        {
            // The length counts the 0x0A and status bytes plus the data, so seven data bytes give
            // 0x09.
            List<byte> frame = new List<byte> { 0x02, 0x00, 0x99, (byte)(data.Length + 2), 0x0A, (byte)(status + 1) };
            frame.AddRange(data);
            // The checksum is the low byte of the sum of every byte after 0x02: for the auto-test
            // reply, 0x00+0x99+0x09+0x0A+0xB3 plus seven zeros is 0x15F, giving 0x5F.
            frame.Add((byte)frame.Skip(1).Sum(b => b));
            frame.Add(0x03);
            return frame.ToArray();
        }

        static byte[] Text(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        static readonly byte[] Ack = { 0x06 };

        [Fact]
        public void RequestsSendTheirFrames()
        {
            // RequestOptions is answered with a short frame rather than Answer: it sends
            // 02-00-4A-00-4A-03 and gets back the command byte plus one, with the same sum rule
            // giving 0x4B as checksum.
            SPARKCommand.CommandResultsEnum[] results =
            {
                Exchange(commands.RequestReset, Ack),
                Exchange(commands.SwitchOFFLeds, Ack),
                Exchange(port => commands.RequestStopAllOutput(port, 1), Ack),
                Exchange(commands.RequestAutoTest, Answer(0xB2, new byte[7])),
                Exchange(commands.RequestPowerTemp, Answer(0xAA, new byte[] { 0, 0, 25, 80, 0, 0 })),
                Exchange(commands.RequestOptions, new byte[] { 0x02, 0x00, 0x4B, 0x00, 0x4B, 0x03 }),
            };

            Assert.All(results, result => Assert.Equal(SPARKCommand.CommandResultsEnum.OK, result));
            // The reset frame follows the same sum rule: 0x00+0x99+0x02+0x0A+0xB1 is 0x156, so
            // 0x56 comes before 0x03.
            Assert.Equal(new[]
            {
                "02-00-99-02-0A-B1-56-03",
                "02-00-99-04-0A-B5-01-00-5D-03",
                "02-00-64-0D-00-00-00-03-00-01-00-07-04-00-01-00-00-81-03",
                "02-00-99-02-0A-B2-57-03",
                "02-00-99-02-0A-AA-4F-03",
                "02-00-4A-00-4A-03",
            }, sent.Select(frame => BitConverter.ToString(frame)));
        }

        [Theory]
        [InlineData("ProMark700", true, MainForm.ProductTypesEnum.PM700)]
        [InlineData("MM300", true, MainForm.ProductTypesEnum.MM300)]
        [InlineData("XYZ#$%&'()", false, MainForm.ProductTypesEnum.NONE)]
        [InlineData("ProMark500", false, MainForm.ProductTypesEnum.NONE)]
        public void CheckIfSparkConnectedTellsTheProduct(string id, bool connected, MainForm.ProductTypesEnum product)
        {
            // The reply returns the 0xAE command as 0xAF with the id as ASCII data; only the two
            // listed ids count as connected, and ProMark500 shows a similar name is not enough.
            Assert.Equal(connected, Exchange(port => commands.CheckIfSparkConnected(port, ref productType), Answer(0xAE, Text(id))));
            Assert.Equal(product, productType);
            Assert.Equal(new byte[] { 0x02, 0x00, 0x99, 0x02, 0x0A, 0xAE, 0x53, 0x03 }, sent[0]);
        }

        [Fact]
        public void BreakRetsReadBothVersionsWithTheirDates()
        {
            // The first reply is bare ASCII with no frame, answering the short 0x6F request; the
            // GNSS reply comes framed to 0xB6.
            SPARKCommand.CommandResultsEnum result = Exchange(commands.RequestBreakRets,
                Text("PRODUCT,ProMark700,VERSION,2.10,08/10/09,OS_USE,CQ2713;"),
                Answer(0xB6, Text("VERSION,5.3,12/25/13,CORE_VER,1.09;")));

            Assert.Equal(SPARKCommand.CommandResultsEnum.OK, result);
            Assert.Equal(new byte[] { 0x02, 0x00, 0x6F, 0x00, 0x6F, 0x03 }, sent[0]);
            Assert.Equal(new byte[] { 0x02, 0x00, 0x99, 0x02, 0x0A, 0xB6, 0x5B, 0x03 }, sent[1]);
            // Dates arrive as month/day/year, so 08/10/09 becomes 10 Aug 2009, formatted in the
            // current culture just as the expected strings are built here.
            Assert.Equal("2.10 (" + new DateTime(2009, 8, 10).ToString("d MMM yyyy") + ")", commands.VersionMSLFW);
            Assert.Equal("5.3 (" + new DateTime(2013, 12, 25).ToString("d MMM yyyy") + ")", commands.VersionBDFW);
            Assert.False(commands.Monitor);
            Assert.False(commands.BetaBomb);
        }

        [Fact]
        public void BreakRetsInMonitorModeSkipTheGNSSQuery()
        {
            // Only one reply is scripted, so the OK result depends on no GNSS request following
            // the MONITOR product.
            SPARKCommand.CommandResultsEnum result = Exchange(commands.RequestBreakRets,
                Text("PRODUCT,MONITOR,VERSION,2.10,08/10/09,"));

            Assert.Equal(SPARKCommand.CommandResultsEnum.OK, result);
            Assert.True(commands.Monitor);
            Assert.Equal("", commands.VersionBDFW);
        }

        /// <summary>
        /// With EXPIRED, BetaBomb is set and the reported date is three months after 1/25/13; with
        /// REFVER, the version reads reference, then b, then version, as in R2bV1.5.
        /// </summary>
        [Theory]
        [InlineData("VERSION,5.3,1/25/13,EXPIRED,CORE_VER,1.09;", true, "5.3", 2013, 4, 25)]
        [InlineData("VERSION,V1.5,1/5/13,REFVER,R2,", false, "R2bV1.5", 2013, 1, 5)]
        public void GNSSBreakRetsReadBetaAndReferenceVersions(string gnssReply, bool betaBomb, string version, int year, int month, int day)
        {
            string date = new DateTime(year, month, day).ToString("d MMM yyyy");

            SPARKCommand.CommandResultsEnum result = Exchange(commands.RequestBreakRets,
                Text("PRODUCT,ProMark700,VERSION,2.10,08/10/09,"), Answer(0xB6, Text(gnssReply)));

            Assert.Equal(SPARKCommand.CommandResultsEnum.OK, result);
            Assert.Equal(betaBomb, commands.BetaBomb);
            Assert.Equal(date, commands.FormatedBDFWDate);
            Assert.Equal(version + " (" + date + ")", commands.VersionBDFW);
        }

        [Theory]
        [InlineData("PRODUCT,ProMark700,", null)]
        [InlineData("PRODUCT,ProMark700,VERSION,2.10,08/10/09,", "VERSION,5.3,12/5/13,")]
        public void BreakRetsWithoutTheirVersionsFail(string sparkReply, string gnssReply)
        {
            // The first case lacks VERSION and gets only one reply; the second gets both replies,
            // but its GNSS text stops after the date with no CORE_VER or REFVER field.
            byte[][] replies = gnssReply == null ? new[] { Text(sparkReply) } : new[] { Text(sparkReply), Answer(0xB6, Text(gnssReply)) };

            Assert.Equal(SPARKCommand.CommandResultsEnum.SendFailed, Exchange(commands.RequestBreakRets, replies));
        }

        [Fact]
        public void SilentReceiverGivesNoAnswer()
        {
            Assert.Equal(SPARKCommand.CommandResultsEnum.NoAnswer, Exchange(commands.RequestReset, (byte[])null));
        }

        [Fact]
        public void WrongReplyIsABadAnswer()
        {
            Assert.Equal(SPARKCommand.CommandResultsEnum.BadAnswer, Exchange(commands.RequestReset, new byte[] { 0x15 }));
        }

        [Fact]
        public void ReplyFrameWithOneWrongByteIsABadAnswer()
        {
            byte[] autoTest = Answer(0xB2, new byte[7]);
            // Puts the request's own status byte where status+1 belongs, keeping the length and
            // checksum as built.
            autoTest[5] = 0xB2;
            byte[] power = Answer(0xAA, new byte[6]);
            // Overwrites the length byte, 0x08 for six data bytes, with 0x06.
            power[3] = 0x06;

            Assert.Equal(SPARKCommand.CommandResultsEnum.BadAnswer, Exchange(commands.RequestAutoTest, autoTest));
            Assert.Equal(SPARKCommand.CommandResultsEnum.BadAnswer, Exchange(commands.RequestPowerTemp, power));
        }

        [Fact]
        public async Task PortLostWhileReadingTheReplyGivesNoAnswer()
        {
            Task<SPARKCommand.CommandResultsEnum> running = Task.Run(() => commands.RequestReset(line.Port));
            line.Read();
            line.Write(Ack);
            // ReadAnswer runs on its own thread, and the sleep lets it start before the port is
            // closed under it; Join hangs the test if closing does not end the read.
            Thread reading = new Thread(() => commands.ReadAnswer(line.Port));
            reading.Start();
            Thread.Sleep(100);
            line.Port.Close();
            reading.Join();

            // NoAnswer is expected even though the Ack was already written to the line.
            Assert.Equal(SPARKCommand.CommandResultsEnum.NoAnswer, await running);
        }

        [Fact]
        public void ClosedPortFailsToSend()
        {
            line.Port.Close();

            // No Exchange is needed here, since on a closed port the request fails while sending
            // and reads nothing.
            Assert.Equal(SPARKCommand.CommandResultsEnum.SendFailed, commands.RequestReset(line.Port));
        }
    }
}
