/*
 * Builds firmware packages in a temporary folder and runs UpgradeSpark.ProcessSPARKFirmware on
 * them. It checks the upgrade type, the versions, and the FWMSL.bin and FWBD.timg files written
 * into the same folder. A package is a gzip stream holding a ;-separated header line, then the MSL
 * image as text, then the BD image as raw bytes. Either image may be left out, and broken or
 * headerless input must give the matching failure state.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using SPARKUpgrade;
using Xunit;

namespace SPARKPCSoftLoader.Tests
{
    public class UpgradeSparkTests : IDisposable
    {
        const string Header = ";2.10;5.3\r\n";
        /// <summary>
        /// FWMSL.bin is expected to hold this block whole, including the line after the
        /// ;PIC24FJ128GA306 line, with the BD bytes starting right after it.
        /// </summary>
        const string MSLBlock = ":020000040000FA\n:00000001FF\n;PIC24FJ128GA306 end\nchecksum line\n";
        /// <summary>
        /// Includes 0x0A and 0x3B, the ASCII newline and semicolon, as well as 0x00 and 0xFF, so
        /// FWBD.timg must match byte for byte rather than as text.
        /// </summary>
        static readonly byte[] BDData = { 0x7F, 0x45, 0x00, 0x0A, 0xFF, 0x3B, 0x01 };

        readonly string folder = Path.Combine(Path.GetTempPath(), "UpgradeSparkTests-" + Guid.NewGuid().ToString("N"));
        readonly UpgradeSpark upgrade = new UpgradeSpark();

        public UpgradeSparkTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string Package(byte[] content, bool compress = true)
        {
            string name = Path.Combine(folder, "package.bin");
            using (Stream file = File.Create(name))
            {
                if (!compress)
                {
                    file.Write(content, 0, content.Length);
                }
                else
                {
                    // Disposing the GZipStream before the file stream flushes the gzip trailer
                    // into the file.
                    using (GZipStream gzip = new GZipStream(file, CompressionMode.Compress))
                        gzip.Write(content, 0, content.Length);
                }
            }
            return name;
        }

        static byte[] Concat(params byte[][] parts)
        {
            MemoryStream all = new MemoryStream();
            foreach (byte[] part in parts)
                all.Write(part, 0, part.Length);
            return all.ToArray();
        }

        static byte[] Ascii(string text)
        {
            return Encoding.ASCII.GetBytes(text);
        }

        [Fact]
        public void MSLAndBDPackageIsSplitIntoBothImages()
        {
            string package = Package(Concat(Ascii(Header), Ascii(MSLBlock), BDData));

            Assert.Equal(UpgradeSpark.SPARKFirmwareState.OK, upgrade.ProcessSPARKFirmware(package, folder));

            Assert.Equal(UpgradeSpark.SPARKUpgradeType.MSLAndBD, upgrade.UpgradeType);
            Assert.Equal(MSLBlock, File.ReadAllText(Path.Combine(folder, "FWMSL.bin")));
            Assert.Equal(BDData, File.ReadAllBytes(Path.Combine(folder, "FWBD.timg")));
            Assert.Equal("2.10", upgrade.VersionMSLFW);
            Assert.Equal("5.3", upgrade.VersionBDFW);
        }

        [Fact]
        public void SmallerPackageAfterALongerOneLeavesNoOldBytesInTheBDImage()
        {
            // The first run leaves a FWBD.timg twice as long, so the second run must replace the
            // file rather than write over its start.
            upgrade.ProcessSPARKFirmware(Package(Concat(Ascii(Header), Ascii(MSLBlock), BDData, BDData)), folder);

            Assert.Equal(UpgradeSpark.SPARKFirmwareState.OK, upgrade.ProcessSPARKFirmware(Package(Concat(Ascii(Header), Ascii(MSLBlock), BDData)), folder));

            Assert.Equal(BDData, File.ReadAllBytes(Path.Combine(folder, "FWBD.timg")));
        }

        [Fact]
        public void MSLOnlyPackageWritesNoBDImage()
        {
            string package = Package(Ascii(Header + MSLBlock));

            Assert.Equal(UpgradeSpark.SPARKFirmwareState.OK, upgrade.ProcessSPARKFirmware(package, folder));

            Assert.Equal(UpgradeSpark.SPARKUpgradeType.MSL, upgrade.UpgradeType);
            Assert.Equal(MSLBlock, File.ReadAllText(Path.Combine(folder, "FWMSL.bin")));
            Assert.False(File.Exists(Path.Combine(folder, "FWBD.timg")));
            Assert.Equal("2.10", upgrade.VersionMSLFW);
        }

        [Fact]
        public void BDOnlyPackageTakesItsVersionFromTheFirstHeaderField()
        {
            // With a single header field the version goes to BD and the MSL version stays empty.
            string package = Package(Concat(Ascii(";5.3\r\n"), BDData));

            Assert.Equal(UpgradeSpark.SPARKFirmwareState.OK, upgrade.ProcessSPARKFirmware(package, folder));

            Assert.Equal(UpgradeSpark.SPARKUpgradeType.BD, upgrade.UpgradeType);
            Assert.Equal(BDData, File.ReadAllBytes(Path.Combine(folder, "FWBD.timg")));
            Assert.Equal("5.3", upgrade.VersionBDFW);
            Assert.Equal("", upgrade.VersionMSLFW);
        }

        [Fact]
        public void EmptyPackageFailsToDecompress()
        {
            // Zero bytes written without gzip give DecompressFailed, while the headerless test
            // below shows uncompressed text reaching ParseFailed.
            string package = Package(new byte[0], false);

            Assert.Equal(UpgradeSpark.SPARKFirmwareState.DecompressFailed, upgrade.ProcessSPARKFirmware(package, folder));
        }

        [Fact]
        public void CutPackageFailsToDecompress()
        {
            // Random bytes from a fixed seed barely compress, so halving the file cuts into the
            // gzip data itself and the result repeats from run to run.
            byte[] bd = new byte[200000];
            new Random(1).NextBytes(bd);
            string package = Package(Concat(Ascii(Header), Ascii(MSLBlock), bd));
            using (FileStream file = File.OpenWrite(package))
                file.SetLength(file.Length / 2);

            Assert.Equal(UpgradeSpark.SPARKFirmwareState.DecompressFailed, upgrade.ProcessSPARKFirmware(package, folder));
        }

        [Fact]
        public void FileWithoutHeaderFailsToParseAndClearsEarlierVersions()
        {
            // A good MSL-only package first sets VersionMSLFW to 2.10, so the empty value below
            // shows that the failed parse clears it.
            upgrade.ProcessSPARKFirmware(Package(Ascii(Header + MSLBlock)), folder);

            string package = Package(Ascii("plain text, no header\r\n"), false);

            Assert.Equal(UpgradeSpark.SPARKFirmwareState.ParseFailed, upgrade.ProcessSPARKFirmware(package, folder));
            Assert.Equal("", upgrade.VersionMSLFW);
            Assert.Equal("", upgrade.VersionBDFW);
        }
    }
}
