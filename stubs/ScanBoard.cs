// Stand-in for the receiving cards (scan boards), a device: each is found by its controller
// address, OutputId and Index, may be offline, and holds a sparse byte memory.
using System.Collections.Generic;
using SI.ControllerMode.Equipment;

namespace SI.ControllerNetworkLayer
{
    public class ScanBoard : EquipmentV4
    {
        public bool Online { get; set; } = true;

        /// <summary>Address to byte; an unwritten byte reads 0.</summary>
        public Dictionary<uint, byte> Memory { get; } = new Dictionary<uint, byte>();

        public byte[] Read(uint address, int length)
        {
            var data = new byte[length];
            for (int i = 0; i < length; i++)
            {
                Memory.TryGetValue(address + (uint)i, out data[i]);
            }
            return data;
        }

        public void Write(uint address, byte[] data)
        {
            for (int i = 0; i < (data?.Length ?? 0); i++)
            {
                Memory[address + (uint)i] = data[i];
            }
        }

        /// <summary>The card that the equipment describes, or null when none is known.</summary>
        public static ScanBoard Find(AbstractEquipment equipment) =>
            XxControllerCabinetController.Instance.ScanBoards.Find(r => r.IpAddress == equipment.IpAddress && r.OutputId == equipment.OutputId && r.Index == equipment.Index);
    }
}
