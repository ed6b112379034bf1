/*
 * Runs UpgradeBD.RunBDUpgrade against a ReceiverLine port, using a four-byte image written to a
 * uniquely named temp file. It then expects success, error code 0 and no failure flag on the
 * UpgradeSpark passed by reference.
 */
using System;
using System.IO;
using SPARKUpgrade;
using Xunit;

namespace SPARKPCSoftLoader.Tests
{
    public class UpgradeBDTests
    {
        [Fact]
        public void UploaderProgramsTheImageThroughThePort()
        {
            UpgradeSpark spark = new UpgradeSpark();
            spark.UpgradeSPARKFilePath = Path.GetTempPath();
            spark.UpgradeSPARKFileName = "UpgradeBDTests-" + Guid.NewGuid().ToString("N") + ".timg";
            string image = Path.Combine(spark.UpgradeSPARKFilePath, spark.UpgradeSPARKFileName);
            File.WriteAllBytes(image, new byte[] { 0x7F, 0x45, 0x4C, 0x46 });
            UpgradeBD upgrade = new UpgradeBD();

            using (ReceiverLine line = new ReceiverLine(false))
            {
                Assert.True(upgrade.RunBDUpgrade(line.Port, false, ref spark));
            }

            Assert.Equal(0, upgrade.BdUpgradeErrorCode);
            Assert.False(spark.UpgradeFailed);
            // The image is removed only if the assertions before it pass.
            File.Delete(image);
        }
    }
}
