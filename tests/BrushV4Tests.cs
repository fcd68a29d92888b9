/*
 * Exercises the fourth-generation brush. It reads a source card's areas into packages whose first
 * entry is a checksummed header area. It writes those packages to two targets, as bin pages under
 * UServer or as plain commands over Udp. It also covers the failures from an offline source or an
 * empty config folder, and the one-step brush driven by ScanBrush.txt for protocol versions 2 and
 * 1.
 */
using System.IO;
using System.Linq;
using Nova.DMLayer.Common;
using ProtocalLibComomon;
using SI.ControllerMode;
using Xunit;

namespace FormatBrush.Tests
{
    public class BrushV4Tests
    {
        // 0x09000028 lies inside 0x09000000's area, so its header is written after the fill.
        static readonly (uint, int)[] Areas =
        {
            (0x03000018, 256), (0x04000028, 272), (0x09000000, 2048), (0x09000400, 1024 * 5),
        };

        static Rig SourceRig(EquipmentConnectionMode mode, bool isUServer)
        {
            var rig = new Rig(mode, isUServer);
            rig.Fill(Areas);
            // The header at 0x04000028 holds 16 and its area is listed at 256 + 16 = 272 bytes;
            // the one at 0x09000028 holds 4, and the 260 bytes from there make the checksummed
            // first package.
            rig.Source.Write(0x04000028, new byte[] { 16, 0, 0, 0 });
            rig.Source.Write(0x09000028, new byte[] { 4, 0, 0, 0 });
            foreach (var target in rig.Targets.Cast<SI.ControllerNetworkLayer.ScanBoard>())
            {
                // Both targets start with 9 at 0x01000202 and at 0x202, so a test can tell which
                // of these addresses a brush cleared.
                target.Write(0x01000202, new byte[] { 9 });
                target.Write(0x202, new byte[] { 9 });
            }
            return rig;
        }

        [Fact]
        public void ReadsTheConfigurationInWriteOrder()
        {
            var rig = SourceRig(EquipmentConnectionMode.Udp, false);
            var packages = BrushCommon.Instance.FormatBrush.ReadData(rig.Source, rig.Report).Cast<PackageRequestV4>().ToList();

            // There are eleven packages in exactly this order, beginning with the 0x09000028 area
            // and ending at 0x01000100.
            Assert.Equal(new uint[] { 0x09000028, 0x01000038, 0x04000028, 0x01000018, 0x09000000, 0x09000400, 0x01000020, 0x01010000, 0x01000002,
                0x03000018, 0x01000100 }, packages.Select(r => r.ScanboardAddr));
            foreach (var (address, length) in Areas)
            {
                Assert.Equal(rig.Source.Read(address, length), packages.Single(r => r.ScanboardAddr == address).DataThree);
            }
            // The first package is the 260 bytes from 0x09000028 followed by their sum plus
            // 0x5555, cut to 16 bits and stored low byte first.
            var sumArea = rig.Source.Read(0x09000028, 260);
            var sum = (ushort)(0x5555 + sumArea.Sum(r => r));
            Assert.Equal(sumArea.Concat(new[] { (byte)sum, (byte)(sum >> 8) }), packages[0].DataThree);
            // Only the first nine packages are checked for model id 0x1234; the last one holds the
            // single byte 1.
            Assert.All(packages.Take(9), r => Assert.Equal(0x1234, r.ModelID));
            Assert.Equal(new byte[] { 1 }, packages.Last().DataThree);
            Assert.Equal((101, true), rig.Progress.Last());
        }

        [Fact]
        public void WritesTheReadPackagesAsBinPagesUnderUServer()
        {
            // NetBinLib with UServer set.
            var rig = SourceRig(EquipmentConnectionMode.NetBinLib, true);
            var packages = BrushCommon.Instance.FormatBrush.ReadData(rig.Source, null);

            Assert.True(BrushCommon.Instance.FormatBrush.BrushData(packages, rig.Targets, false, rig.Report));

            // Only the first target is compared area by area here; both targets are checked for
            // the two single bytes.
            rig.AssertHolds(rig.Target(0), Areas);
            foreach (var target in new[] { rig.Target(0), rig.Target(1) })
            {
                // On both targets 0x01000202 goes from the preset 9 to 0, and 0x01000016 becomes
                // 1.
                Assert.Equal(new byte[] { 0, 1 }, new[] { target.Read(0x01000202, 1)[0], target.Read(0x01000016, 1)[0] });
            }
            Assert.Equal((101, true), rig.Progress.Last());
        }

        [Fact]
        public void OutsideUServerTheTouchWritesArePlainProtocol2Commands()
        {
            var rig = SourceRig(EquipmentConnectionMode.Udp, false);
            var packages = BrushCommon.Instance.FormatBrush.ReadData(rig.Source, null);

            Assert.True(BrushCommon.Instance.FormatBrush.BrushData(packages, rig.Targets, false, rig.Report));

            rig.AssertHolds(rig.Target(0), Areas);
            // Over Udp without UServer, the second target's 0x202 drops from 9 to 0 and 0x16
            // becomes 1, while 0x01000202 keeps its 9 and 0x01000016 stays 0: the writes land at
            // the low addresses.
            Assert.Equal(new byte[] { 0, 1, 9, 0 }, new uint[] { 0x202, 0x16, 0x01000202, 0x01000016 }.Select(r => rig.Target(1).Read(r, 1)[0]));
        }

        [Fact]
        public void AFailedSourceOrConfigReadGivesNull()
        {
            var rig = SourceRig(EquipmentConnectionMode.Udp, false);
            rig.Source.Online = false;

            Assert.Null(BrushCommon.Instance.FormatBrush.ReadData(rig.Source, rig.Report));
            Assert.Equal((101, false), rig.Progress.Last());

            rig.Source.Online = true;
            ApplicationConstants.FormatBrushFolderPath = Directory.CreateTempSubdirectory().FullName;
            Assert.Null(BrushCommon.Instance.FormatBrush.ReadData(rig.Source, rig.Report));
        }

        /// <summary>
        /// Writes a two-line ScanBrush.txt into a new folder that becomes the application folder:
        /// model 1 at 0x03000100 with 01 02, and model 2 at 0x03000200 with 03 04 05. Both targets
        /// get the protocol version under test.
        /// </summary>
        static Rig ScanBrushRig(int protocolVersion)
        {
            var rig = SourceRig(EquipmentConnectionMode.Udp, false);
            var folder = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllLines(Path.Combine(folder, "ScanBrush.txt"), new[] { "1\t03000100\t01 02", "2\t03000200\t03 04 05" });
            ReaderData.ApplicationFolderPath = folder;
            rig.Target(0).ProtocolVeir = protocolVersion;
            rig.Target(1).ProtocolVeir = protocolVersion;
            return rig;
        }

        [Fact]
        public void BrushesEveryScanBrushModelToTheFirstTarget()
        {
            var rig = ScanBrushRig(2);

            Assert.True(BrushCommon.Instance.FormatBrush.BrushData(rig.Source, rig.Targets, false));

            // The blocks of both models land on the first target only; the second target still
            // reads zeros at 0x03000100.
            Assert.Equal(new byte[] { 1, 2 }, rig.Target(0).Read(0x03000100, 2));
            Assert.Equal(new byte[] { 3, 4, 5 }, rig.Target(0).Read(0x03000200, 3));
            Assert.Equal(new byte[2], rig.Target(1).Read(0x03000100, 2));
            // Protocol version 2 gets the 0x0019 command at its address 0, not the plain write.
            Assert.Equal(new byte[] { 1, 0 }, new[] { rig.Target(1).Read(0, 1)[0], rig.Target(1).Read(0x01000016, 1)[0] });

            // With ScanBrush.txt deleted, the one-step brush returns false.
            File.Delete(Path.Combine(ReaderData.ApplicationFolderPath, "ScanBrush.txt"));
            Assert.False(BrushCommon.Instance.FormatBrush.BrushData(rig.Source, rig.Targets, false));
        }

        [Fact]
        public void OtherProtocolVersionsGetThePlainWrite()
        {
            var rig = ScanBrushRig(1);

            Assert.True(BrushCommon.Instance.FormatBrush.BrushData(rig.Source, rig.Targets, false));

            Assert.Equal(new byte[] { 3, 4, 5 }, rig.Target(0).Read(0x03000200, 3));
            // Version 1 gives the opposite of the protocol-2 result: the second target's address 0
            // stays 0 and 0x01000016 becomes 1.
            Assert.Equal(new byte[] { 0, 1 }, new[] { rig.Target(1).Read(0, 1)[0], rig.Target(1).Read(0x01000016, 1)[0] });
        }
    }
}
