// Does the host program's part: selects the connection mode (udp or com) and two target cards
// behind the stand-in controller, reads a configured source card through BrushCommon, brushes
// the targets, and prints which blocks read from the source now stand on each target.
using System;
using System.Collections.Generic;
using System.Linq;
using FormatBrush;
using ProtocalLibComomon;
using SI.ControllerMode;
using SI.ControllerMode.Equipment;
using SI.ControllerNetworkLayer;
using ThirdGenProtocolLib;

var com = args.FirstOrDefault() == "com";
var source = new ScanBoard() { IpAddress = "127.0.0.1", Index = 0, ModelId = 0x1234 };
var targets = new List<AbstractEquipment>()
{
    new ScanBoard() { IpAddress = "127.0.0.1", Index = 1, ModelId = 0x1234 },
    new ScanBoard() { IpAddress = "127.0.0.1", Index = 2, ModelId = 0x1234 },
};
XxControllerCabinetController.Instance.ScanBoards.Add(source);
XxControllerCabinetController.Instance.ScanBoards.AddRange(targets.Cast<ScanBoard>());
SelectedEquipmentManager.Instance.SelectedEquipmentConnectionMode = com ? EquipmentConnectionMode.ComBinLib : EquipmentConnectionMode.Udp;
SelectedEquipmentManager.Instance.SelectedEquipmentList = targets;

// A configuration: every byte of the areas that a read covers, and the sizes it is read by.
foreach (uint address in new uint[] { 0x2000000, 0x03000000, 0x03004000, 0x04000000, 0x2C000000, 0x6000200, 0x08000000, 0x09000000, 0x19000000, 0x20000000, 0x03000018, 0x04000028, 0x09000400 })
{
    source.Write(address, Enumerable.Range(0, 0x2000).Select(i => (byte)(i * 7 + (address >> 24))).ToArray());
}
source.Write(0x200000D, new byte[] { 1 });
source.Write(0x2000017, new byte[] { 64, 0, 32, 0, 0, 0, 16, 0, 3, 0, 0, 2 });
source.Write(0x20000FB, new byte[] { 0 });
foreach (uint header in new uint[] { 0x08000000, 0x09000000, 0x04000028, 0x09000028 })
{
    source.Write(header, new byte[] { 16, 0, 0, 0 });
}

var brush = BrushCommon.Instance.FormatBrush;
var packages = brush.ReadData(source, (value, ok) => Console.WriteLine($"read {value:0.#} {ok}"));
brush.BrushData(packages, targets, false, (value, ok) => Console.WriteLine($"brush {value:0.#} {ok}"));

foreach (ScanBoard target in targets)
{
    var differing = packages.Select(r => r is PackageRequestV3 v3 ? (v3.ScanboardAddr, v3.DataThree) : (((PackageRequestV4)r).ScanboardAddr, ((PackageRequestV4)r).DataThree))
        .Where(r => !target.Read(r.Item1, r.Item2.Length).SequenceEqual(r.Item2))
        .Select(r => $"0x{r.Item1:X8} ({target.Read(r.Item1, r.Item2.Length).Where((b, i) => b != r.Item2[i]).Count()} bytes differ)").ToList();
    Console.WriteLine($"target {target.Index}: {packages.Count - differing.Count} of {packages.Count} blocks stand" + (differing.Count > 0 ? "; not " + string.Join(", ", differing) : ""));
}
