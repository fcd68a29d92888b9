/*
 * Checks which brush BrushCommon gives for each connection mode: BrushV4 for Udp, BrushV3 for
 * ComDebugLib, and none for an instance made while no mode is selected.
 */
using System;
using ProtocalLibComomon;
using SI.ControllerMode;
using Xunit;

namespace FormatBrush.Tests
{
    public class BrushCommonTests
    {
        [Fact]
        public void ChoosesTheBrushForTheConnectionMode()
        {
            new Rig(EquipmentConnectionMode.Udp);
            Assert.IsType<BrushV4>(BrushCommon.Instance.FormatBrush);
            new Rig(EquipmentConnectionMode.ComDebugLib);
            Assert.IsType<BrushV3>(BrushCommon.Instance.FormatBrush);

            // default is 0, which names no mode, since EquipmentConnectionMode starts at 1.
            new Rig(default);
            var unselected = (BrushCommon)Activator.CreateInstance(typeof(BrushCommon), nonPublic: true);
            Assert.Null(unselected.FormatBrush);
        }
    }
}
