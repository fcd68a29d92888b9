/*
 * Exercises the third-generation brush on a ComBinLib rig. It reads a source card whose base block
 * and headers are set by hand, then writes the read packages, or the source itself in one step, to
 * two targets. It also checks the package lengths that CalcPkgLength derives from a base block,
 * and the failures from an offline source, an empty config folder or an offline target. The areas
 * listed below go to Fill first and are then partly overwritten, so the later writes decide the
 * bytes the tests compare.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nova.DMLayer.Common;
using ProtocalLibComomon;
using SI.ControllerMode;
using ThirdGenProtocolLib;
using Xunit;

namespace FormatBrush.Tests
{
    public class BrushV3Tests
    {
        // The areas that a read of the source below covers, with the lengths that its base block
        // and headers give.
        static readonly (uint, int)[] Areas =
        {
            (0x2000000, 0x200), (0x03000000, 32), (0x03004000, 4096), (0x04000000, 12), (0x2C000000, 8192),
            (0x6000200, 0x200), (0x08000000, 272), (0x09000000, 260), (0x19000000, 8192), (0x20000000, 1024 * 25),
        };

        /// <summary>
        /// Bytes 13, 23 to 34, 251, 0x100 and 0x102 of the 0x2000000 block are set over the fill,
        /// so the block is read back, changed and written whole to keep the rest of it.
        /// </summary>
        static Rig SourceRig()
        {
            var rig = new Rig(EquipmentConnectionMode.ComBinLib);
            rig.Fill(Areas);
            var baseBlock = rig.Source.Read(0x2000000, 0x200);
            baseBlock[13] = 1;
            (baseBlock[23], baseBlock[24], baseBlock[25], baseBlock[26]) = (64, 0, 32, 0);
            (baseBlock[29], baseBlock[30], baseBlock[31], baseBlock[32]) = (16, 0, 3, 0);
            (baseBlock[33], baseBlock[34], baseBlock[251]) = (0, 2, 0);
            (baseBlock[0x100], baseBlock[0x102]) = (0, 0);
            rig.Source.Write(0x2000000, baseBlock);
            // The headers fit the area lengths above: 0x08000000 holds 16 and is listed at 256 +
            // 16 = 272 bytes, and 0x09000000 holds 4 and is listed at 256 + 4 = 260.
            rig.Source.Write(0x08000000, new byte[] { 16, 0, 0, 0 });
            rig.Source.Write(0x09000000, new byte[] { 4, 0, 0, 0 });
            // These 256 bytes of 0xFF after the 0x09000000 header give the checksum worked out in
            // ReadsTheConfigurationInWriteOrder.
            rig.Source.Write(0x09000004, Enumerable.Repeat((byte)0xFF, 256).ToArray());
            return rig;
        }

        [Fact]
        public void ReadsTheConfigurationInWriteOrder()
        {
            var rig = SourceRig();
            var packages = BrushCommon.Instance.FormatBrush.ReadData(rig.Source, rig.Report).Cast<PackageRequestV3>().ToList();

            // There are seventeen packages, the ten areas plus seven in the 0x01000000 range, in
            // exactly this order; only the first seven areas are compared byte for byte below.
            Assert.Equal(new uint[] { 0x09000000, 0x1000082, 0x08000000, 0x100000C, 0x20000000, 0x10000A2, 0x19000000, 0x1000089, 0x1000080, 0x100000B,
                0x2000000, 0x03000000, 0x03004000, 0x04000000, 0x2C000000, 0x6000200, 0x1000090 }, packages.Select(r => r.ScanboardAddr));
            foreach (var (address, length) in Areas.Take(7))
            {
                var package = packages.Single(r => r.ScanboardAddr == address);
                Assert.Equal(rig.Source.Read(address, length), package.DataThree);
            }
            // The 0x09000000 package comes first and is two bytes longer than its 260-byte area,
            // because its data is followed by a 16-bit checksum stored low byte first.
            var sumArea = packages[0];
            Assert.Equal(262, sumArea.Length);
            Assert.Equal(rig.Source.Read(0x09000000, 260), sumArea.DataThree.Take(260));
            // 0x5555 + 4 + 256 * 0xFF wraps to 0x5459.
            Assert.Equal(new byte[] { 0x59, 0x54 }, sumArea.DataThree.Skip(260));
            // The 0x1000082 package carries 0x1234, low byte first.
            Assert.Equal(new byte[] { 0x34, 0x12 }, packages[1].DataThree);
            Assert.Equal(new byte[] { 1 }, packages.Last().DataThree);
            // The last progress report is 101 with success.
            Assert.Equal((101, true), rig.Progress.Last());
        }

        [Fact]
        public void WritesTheReadPackagesToEveryTarget()
        {
            var rig = SourceRig();
            // A null progress callback is accepted.
            var packages = BrushCommon.Instance.FormatBrush.ReadData(rig.Source, null);
            // Byte 82 of the 0x2000000 block is not 3: the source has no power-on carrier.
            packages.Add(new PackageRequestV3() { ScanboardAddr = 0x10000A8, DataThree = new byte[] { 1 } });

            Assert.True(BrushCommon.Instance.FormatBrush.BrushData(packages, rig.Targets, false, rig.Report));

            foreach (var target in new[] { rig.Target(0), rig.Target(1) })
            {
                rig.AssertHolds(target, Areas);
                // The added 1 for 0x10000A8 does not stand on either target, while 0x10000C6 ends
                // at 1.
                Assert.Equal(new byte[] { 1, 0 }, new[] { target.Read(0x10000C6, 1)[0], target.Read(0x10000A8, 1)[0] });
            }
            Assert.Equal((101, true), rig.Progress.Last());
        }

        [Fact]
        public void BrushesFromSourceToTargetsInOneStep()
        {
            var rig = SourceRig();

            Assert.True(BrushCommon.Instance.FormatBrush.BrushData(rig.Source, rig.Targets, false));

            rig.AssertHolds(rig.Target(0), Areas);
            rig.AssertHolds(rig.Target(1), Areas);
        }

        [Fact]
        public void CalcPkgLengthTakesLengthsAndSleepFromTheBaseBlock()
        {
            var packages = new uint[] { 0x03000000, 0x03004000, 0x04000000, 0x2C000000 }
                .Select(r => new PackageRequestV3() { ScanboardAddr = r, Length = 0x4000 }).ToList<IPackage>();
            var data = new byte[256];
            (data[13], data[23], data[25], data[29], data[30], data[31], data[33], data[34], data[251]) = (2, 64, 32, 0, 1, 3, 0x10, 5, 0x10);

            new BrushV3().CalcPkgLength(data, packages);

            var lengths = packages.Cast<PackageRequestV3>().Select(r => r.Length);
            // With these bytes 0x03000000 becomes 512, 0x03004000 is 0x4000, 0x04000000 is 5 * 3 *
            // 2 * 8 / 2 = 120 and 0x2C000000 is 64 * 32 * 4 = 8192, with a sleep time of 9.
            Assert.Equal(new[] { 512, 0x4000, 5 * 3 * 2 * 8 / 2, 64 * 32 * 4 }, lengths);
            Assert.Equal(9, ((PackageRequestV3)packages[3]).SleepTime);

            (data[33], data[251]) = (0, 0);
            new BrushV3().CalcPkgLength(data, packages);
            // lengths is a deferred query over the same package objects, so it reads their new
            // Length values. With bytes 33 and 251 cleared, 0x03004000 falls to 4096 and
            // 0x04000000 to 5 * 3 * 2 * 4 / 2 = 60, and the other two keep their values.
            Assert.Equal(new[] { 512, 4096, 5 * 3 * 2 * 4 / 2, 64 * 32 * 4 }, lengths);
        }

        [Fact]
        public void AFailedSourceOrConfigReadGivesNull()
        {
            var rig = SourceRig();
            // An offline source makes ReadData give null and end its progress at 101 with failure.
            rig.Source.Online = false;

            Assert.Null(BrushCommon.Instance.FormatBrush.ReadData(rig.Source, rig.Report));
            Assert.Equal((101, false), rig.Progress.Last());

            rig.Source.Online = true;
            // With the source online again, a new empty directory as the FormatBrush folder also
            // makes ReadData give null.
            ApplicationConstants.FormatBrushFolderPath = Directory.CreateTempSubdirectory().FullName;
            Assert.Null(BrushCommon.Instance.FormatBrush.ReadData(rig.Source, rig.Report));
        }

        [Fact]
        public void AnOfflineTargetFailsTheBrush()
        {
            var rig = SourceRig();
            var packages = BrushCommon.Instance.FormatBrush.ReadData(rig.Source, null);
            // One offline target of the two is enough for BrushData to return false and to report
            // failure last.
            rig.Target(1).Online = false;

            Assert.False(BrushCommon.Instance.FormatBrush.BrushData(packages, rig.Targets, false, rig.Report));
            Assert.Equal((101, false), rig.Progress.Last());
        }
    }
}
