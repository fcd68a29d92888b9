// Stand-in for the vendor's controller layer: connection modes, equipment descriptions, the
// selection, and the controller that lists its cabinets and records the state posted to it.
using System.Collections.Generic;
using SI.ControllerMode.Equipment;

namespace SI.ControllerMode
{
    // Numbered from 1, so a mode that nothing has selected is none of these.
    public enum EquipmentConnectionMode
    {
        Udp = 1,
        NetBinLib,
        ComDebugLib,
        ComBinLib
    }
}

namespace SI.ControllerMode.Equipment
{
    public class AbstractEquipment
    {
        public string IpAddress { get; set; }
        public int ModelId { get; set; }
        public int OutputId { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public EquipmentConnectionMode ConnectionMode { get; set; }
    }

    public class EquipmentV4 : AbstractEquipment
    {
        // One stored value with ModelId.
        public int ModelID { get => ModelId; set => ModelId = value; }
        public int ProtocolVeir { get; set; }
    }

    public class SelectedEquipmentManager
    {
        public static SelectedEquipmentManager Instance => Singleton.NormalSingleton<SelectedEquipmentManager>.Instance;
        public EquipmentConnectionMode SelectedEquipmentConnectionMode { get; set; }
        public bool IsUServer { get; set; }
        public List<AbstractEquipment> SelectedEquipmentList { get; set; } = new List<AbstractEquipment>();
    }
}

namespace SI.ControllerMode.Status
{
    public enum CarbinetMode
    {
        Broadcast = 1
    }
}

namespace SI.ControllerNetworkLayer
{
    public class XxControllerCabinetController
    {
        public static XxControllerCabinetController Instance => Singleton.NormalSingleton<XxControllerCabinetController>.Instance;

        /// <summary>The receiving cards behind the controllers (see ScanBoard).</summary>
        public List<ScanBoard> ScanBoards { get; } = new List<ScanBoard>();

        /// <summary>The last state posted for each controller address.</summary>
        public Dictionary<string, uint> CabinetStates { get; } = new Dictionary<string, uint>();

        public void MxPostCabinetStateOp(string ip, uint state) => CabinetStates[ip] = state;

        public List<ScanBoard> GetCabinet(string ip) => ScanBoards.FindAll(r => r.IpAddress == ip && r.Online);
    }
}
