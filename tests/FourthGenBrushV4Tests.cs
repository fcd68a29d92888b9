/*
 * Tests the fourth-generation V4 brush, which reads configuration blocks from a source scan board
 * and writes them to two target boards set up by a shared Rig. Each test builds a fresh Rig
 * through SourceRig, which fills the two tagged areas and then sets the bytes the brush reads to
 * size the image and to decide which commands to send. ReadData turns the source into a list of
 * PackageRequestV4 objects, and BrushData sends that list to Rig.Targets, reporting progress
 * through a callback into Rig.Progress. The tests then compare target memory with the source,
 * check the two command bytes and look at the last progress entry.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nova.DMLayer.Common;
using ProtocalLibComomon;
using SI.ControllerMode;
using SI.ControllerMode.Status;
using SI.ControllerNetworkLayer;
using Xunit;

namespace FormatBrush.Tests
{
    public class FourthGenBrushV4Tests
    {
        // Tags 0xa0 and 0x37 stand at 0xA0000000 and 0x37000000.
        static readonly (uint, int)[] Areas = { (0xA0000000, 0x100), (0x37000000, 0x400) };

        /// <summary>
        /// Builds a UDP rig that loads its brush configuration from FormatBrush/FourthGen and fills
        /// Areas with patterned bytes. It then overwrites four bytes at 0xA0000017, which the
        /// sleep-time comment below reads as a 64 by 32 image, and single bytes at 0xA0000052 and
        /// 0x3700034E. The default values 3 and 5 lead to both commands being written, while 2 and
        /// 4 lead to neither. All three addresses lie inside the filled areas, so these writes must
        /// come after Fill or the pattern would replace them.
        /// </summary>
        static Rig SourceRig(byte ssConfig = 3, byte lightGamma = 5)
        {
            var rig = new Rig(EquipmentConnectionMode.Udp, configFolder: "FormatBrush/FourthGen");
            rig.Fill(Areas);
            rig.Source.Write(0xA0000017, new byte[] { 64, 0, 32, 0 });
            rig.Source.Write(0xA0000052, new[] { ssConfig });
            rig.Source.Write(0x3700034E, new[] { lightGamma });
            return rig;
        }

        /// <summary>
        /// Reads the first byte of the 0xA3 and 0x2E command areas; the tests expect 1, 1 when both
        /// commands were sent and 0, 0 when they were not.
        /// </summary>
        static byte[] Commands(ScanBoard target) => new[] { target.Read(0xA3000000, 1)[0], target.Read(0x2E000000, 1)[0] };

        [Fact]
        public void ReadsTheTaggedBlocksThenTheFixedLines()
        {
            var rig = SourceRig();
            var packages = new FourthGen.BrushV4().ReadData(rig.Source, rig.Report).Cast<PackageRequestV4>().ToList();

            // TagAddr holds the top byte of each address: first the two tagged blocks in the order
            // of Areas, then the fixed command lines.
            Assert.Equal(new uint[] { 0xa0, 0x37, 0xa3, 0x2e }, packages.Select(r => r.TagAddr));
            Assert.Equal(rig.Source.Read(0xA0000000, 0x100), packages[0].DataFour);
            Assert.Equal(rig.Source.Read(0x37000000, 0x400), packages[1].DataFour);
            // The 0x2e command package carries the single byte 1.
            Assert.Equal(new byte[] { 1 }, packages[3].DataFour);
            Assert.Equal((101, true), rig.Progress.Last());
        }

        [Fact]
        public void WritesEveryBlockAndTheEnabledCommands()
        {
            var rig = SourceRig();
            var brush = new FourthGen.BrushV4();
            // ReadData accepts a null report callback.
            var packages = brush.ReadData(rig.Source, null);

            Assert.True(brush.BrushData(packages, rig.Targets, false, rig.Report));

            foreach (var target in new[] { rig.Target(0), rig.Target(1) })
            {
                rig.AssertHolds(target, Areas);
                Assert.Equal(new byte[] { 1, 1 }, Commands(target));
            }
            // A 64 by 32 image gives (0 * 380 + (int)(128 * 0.3)) / 4.
            Assert.Equal(9, ((PackageRequestV4)packages[3]).SleepTime);
            // After a successful brush, the controller records Broadcast mode for the IP that all
            // boards share.
            Assert.Equal((uint)CarbinetMode.Broadcast, XxControllerCabinetController.Instance.CabinetStates[Rig.Ip]);
            Assert.Equal((101, true), rig.Progress.Last());
        }

        [Fact]
        public void SkipsTheCommandsThatTheBlocksDoNotEnable()
        {
            var rig = SourceRig(ssConfig: 2, lightGamma: 4);
            var brush = new FourthGen.BrushV4();
            var packages = brush.ReadData(rig.Source, null);

            Assert.True(brush.BrushData(packages, rig.Targets, false, null));

            rig.AssertHolds(rig.Target(0), Areas);
            Assert.Equal(new byte[] { 0, 0 }, Commands(rig.Target(0)));
            // When the commands are not enabled, the command package's sleep time stays 0.
            Assert.Equal(0, ((PackageRequestV4)packages[3]).SleepTime);
        }

        [Fact]
        public void TheFirstFailedSendStopsTheRest()
        {
            var rig = SourceRig();
            var brush = new FourthGen.BrushV4();
            var packages = brush.ReadData(rig.Source, null);
            int reports = 0;

            // The second target is offline only while the 0x37 block, the second, is sent.
            Assert.False(brush.BrushData(packages, rig.Targets, false, (value, ok) =>
            {
                rig.Report(value, ok);
                // Online is false only while the counter equals 3; every other report sets it back
                // to true.
                rig.Target(1).Online = ++reports != 3;
            }));

            // Target 0 keeps the 0xA0 block but gets neither the 0x37 block nor the commands, so a
            // failure on one target halts the sending for all of them.
            rig.AssertHolds(rig.Target(0), Areas[0]);
            Assert.Equal(new byte[0x400], rig.Target(0).Read(0x37000000, 0x400));
            Assert.Equal(new byte[] { 0, 0 }, Commands(rig.Target(0)));
            Assert.Equal((101, false), rig.Progress.Last());
        }

        [Fact]
        public void AFailedReadGivesNull()
        {
            var rig = SourceRig();
            // With the source offline, ReadData returns null and its last report carries false.
            rig.Source.Online = false;

            Assert.Null(new FourthGen.BrushV4().ReadData(rig.Source, rig.Report));
            Assert.Equal((101, false), rig.Progress.Last());

            rig.Source.Online = true;
            // With the source online again, pointing the brush folder at an empty temporary
            // directory also makes ReadData return null.
            ApplicationConstants.FormatBrushFolderPath = Directory.CreateTempSubdirectory().FullName;
            Assert.Null(new FourthGen.BrushV4().ReadData(rig.Source, rig.Report));
        }

        [Fact]
        public void BrushesFromSourceToTargetsInOneStep()
        {
            var rig = SourceRig();

            // This overload takes the source board itself and reads and brushes in one call, with
            // no callback.
            Assert.True(new FourthGen.BrushV4().BrushData(rig.Source, rig.Targets, false));

            rig.AssertHolds(rig.Target(0), Areas);
            rig.AssertHolds(rig.Target(1), Areas);
            Assert.Equal(new byte[] { 1, 1 }, Commands(rig.Target(1)));
        }
    }
}
