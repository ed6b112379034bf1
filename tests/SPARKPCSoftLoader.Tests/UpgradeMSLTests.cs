/*
 * Feeds UpgradeMSL.SetDataReceived the bootloader's text as it would arrive from the port and
 * reads back what it writes to the ReceiverLine. At each step it checks the returned state and the
 * flags set on the shared UpgradeSpark. Each test gets its own temp folder holding FWMSL.bin, and
 * text seen before the bootloader banner starts nothing.
 */
using System;
using System.IO;
using SPARKUpgrade;
using SPARKUpgradeMSL;
using Xunit;

namespace SPARKPCSoftLoader.Tests
{
    public class UpgradeMSLTests : IDisposable
    {
        readonly ReceiverLine line = new ReceiverLine();
        readonly UpgradeMSL upgrade = new UpgradeMSL();
        UpgradeSpark spark = new UpgradeSpark();

        public UpgradeMSLTests()
        {
            spark.UpgradeSPARKFilePath = Path.Combine(Path.GetTempPath(), "UpgradeMSLTests-" + Guid.NewGuid().ToString("N"));
            spark.initMSLUpgradeSPARKFileName();
            Directory.CreateDirectory(spark.UpgradeSPARKFilePath);
        }

        public void Dispose()
        {
            line.Dispose();
            Directory.Delete(spark.UpgradeSPARKFilePath, true);
        }

        UpgradeMSL.UpgradeState Receive(string text)
        {
            // TextWriter.Null discards whatever the upgrade logs.
            return upgrade.SetDataReceived(text, line.Port, ref spark, TextWriter.Null);
        }

        void StartWith(string image)
        {
            File.WriteAllText(Path.Combine(spark.UpgradeSPARKFilePath, "FWMSL.bin"), image);
            // The following read consumes the greeting that the banner triggers, so later reads
            // see only image lines.
            Receive("SPARK bootloader\r\n");
            line.Read();
        }

        [Fact]
        public void WholeImageIsSentOneLinePerNext()
        {
            // Lines end in \n in the file but are sent with \r\n, and the count of 3 includes the
            // closing ;PIC24FJ128GA306 line.
            File.WriteAllText(Path.Combine(spark.UpgradeSPARKFilePath, "FWMSL.bin"), ":0100000011EE\n:00000001FF\n;PIC24FJ128GA306\n");

            Assert.Equal(UpgradeMSL.UpgradeState.None, Receive("program...\r\n"));
            Assert.Equal(UpgradeMSL.UpgradeState.SPARKDetected, Receive("SPARK bootloader\r\n"));
            Assert.Equal("Hello\r\n\r\n", line.ReadText());

            // Erase complete and the first program prompt arrive in one chunk, and that chunk
            // alone sends the first line and sets UpgradeIsRunning.
            Assert.Equal(UpgradeMSL.UpgradeState.Start, Receive("Erase complete\r\nprogram...\r\n"));
            Assert.Equal(":0100000011EE\r\n", line.ReadText());
            Assert.Equal(3, upgrade.TotalLineCount);
            Assert.Equal(1, upgrade.LineCount);
            Assert.True(spark.UpgradeIsRunning);

            Assert.Equal(UpgradeMSL.UpgradeState.InProgress, Receive("Next\r\n"));
            Assert.Equal(":00000001FF\r\n", line.ReadText());
            Assert.Equal(UpgradeMSL.UpgradeState.InProgress, Receive("Next\r\n"));
            Assert.Equal(";PIC24FJ128GA306\r\n", line.ReadText());
            Assert.Equal(3, upgrade.LineCount);

            Assert.Equal(UpgradeMSL.UpgradeState.End, Receive("End\r\n"));
            Assert.False(spark.UpgradeIsRunning);
            Assert.False(spark.UpgradeFailed);
            upgrade.CloseMSLUpgradeFile();
        }

        [Fact]
        public void BadChecksumFailsTheUpgrade()
        {
            StartWith(":0100000011EE\n:00000001FF\n");
            Receive("Erase complete\r\nprogram...\r\n");

            Assert.Equal(UpgradeMSL.UpgradeState.BadChk, Receive("BadChk\r\n"));
            Assert.True(spark.UpgradeFailed);
            upgrade.CloseMSLUpgradeFile();
        }

        [Fact]
        public void EmptyImageStartsFailed()
        {
            StartWith("");

            // An empty image still returns Start; the failure shows only in UpgradeFailed.
            Assert.Equal(UpgradeMSL.UpgradeState.Start, Receive("Erase complete\r\nprogram...\r\n"));
            Assert.True(spark.UpgradeFailed);
            upgrade.CloseMSLUpgradeFile();
        }
    }
}
