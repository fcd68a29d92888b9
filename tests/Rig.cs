/*
 * Builds the setup the brush tests share by registering one source and two target scan boards on
 * the controller singleton, selecting the targets and setting the connection mode and brush
 * folder. Tests then fill the source with patterned bytes and compare target memory against it.
 * The constructor clears and refills process-wide singletons, so the assembly attribute turns off
 * parallel test runs to keep one Rig from overwriting another's state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nova.DMLayer.Common;
using SI.ControllerMode;
using SI.ControllerMode.Equipment;
using SI.ControllerNetworkLayer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FormatBrush.Tests
{
    /// <summary>
    /// A source card and two target cards behind one stand-in controller, the targets selected,
    /// the connection mode set and the brush chosen for it.
    /// </summary>
    public class Rig
    {
        public const string Ip = "127.0.0.1";
        /// <summary>
        /// All three boards share Ip, so a single CabinetStates entry keyed by Ip covers them, and
        /// their Index values tell them apart.
        /// </summary>
        public readonly ScanBoard Source = new ScanBoard() { IpAddress = Ip, Index = 0, ModelId = 0x1234 };
        public readonly List<AbstractEquipment> Targets = new List<AbstractEquipment>()
        {
            new ScanBoard() { IpAddress = Ip, Index = 1, ModelId = 0x1234 },
            new ScanBoard() { IpAddress = Ip, Index = 2, ModelId = 0x1234 },
        };
        /// <summary>
        /// Records each (value, ok) pair passed to Report, in call order.
        /// </summary>
        public readonly List<(double, bool)> Progress = new List<(double, bool)>();

        public Rig(EquipmentConnectionMode mode, bool isUServer = false, string configFolder = "FormatBrush")
        {
            var controller = XxControllerCabinetController.Instance;
            // Clearing first removes boards and cabinet states left behind by an earlier Rig.
            controller.ScanBoards.Clear();
            controller.CabinetStates.Clear();
            controller.ScanBoards.Add(Source);
            controller.ScanBoards.AddRange(Targets.Cast<ScanBoard>());
            SelectedEquipmentManager.Instance.SelectedEquipmentConnectionMode = mode;
            SelectedEquipmentManager.Instance.IsUServer = isUServer;
            // The selection is a new list, so it is a separate list object from Targets.
            SelectedEquipmentManager.Instance.SelectedEquipmentList = new List<AbstractEquipment>(Targets);
            // The brush folder resolves under the test output directory.
            ApplicationConstants.FormatBrushFolderPath = Path.Combine(AppContext.BaseDirectory, configFolder);
            BrushCommon.Instance.SetCommand();
        }

        public ScanBoard Target(int index) => (ScanBoard)Targets[index];

        public void Report(double value, bool ok) => Progress.Add((value, ok));

        /// <summary>Gives each source area a byte pattern of its own.</summary>
        public void Fill(params (uint Address, int Length)[] areas)
        {
            foreach (var (address, length) in areas)
            {
                // Byte i of an area is i * 7 plus the top byte of its address, truncated to a
                // byte; for 0x37000000 this gives 0x37, 0x3E, 0x45 and so on, so the two areas
                // hold different patterns.
                Source.Write(address, Enumerable.Range(0, length).Select(i => (byte)(i * 7 + (address >> 24))).ToArray());
            }
        }

        public void AssertHolds(ScanBoard target, params (uint Address, int Length)[] areas)
        {
            foreach (var (address, length) in areas)
            {
                // Both sides are read over the same address and length, so a partly written area
                // fails the assertion.
                Assert.Equal(Source.Read(address, length), target.Read(address, length));
            }
        }
    }
}
