/*
 * Picks one brush implementation for the whole process from the selected equipment's connection
 * mode. The first read of Instance builds the object under a lock, and the constructor runs
 * SetCommand once, so FormatBrush matches the connection mode at that moment.
 */
using Nova.SampleFrameWork.Common;
using ProtocalLibComomon;
using SI.ControllerMode.Equipment;

namespace FormatBrush
{
    public class BrushCommon
    {
        private static readonly object syncRoot = new object();
        private static BrushCommon instance;
        public static BrushCommon Instance
        {
            get
            {
                // The outer check skips the lock once the object exists. The inner check stops two
                // threads that both passed the outer check from each building an instance.
                if (instance == null)
                {
                    lock (syncRoot)
                    {
                        if (instance == null)
                        {
                            instance = new BrushCommon();
                        }
                    }
                }
                return instance;
            }
        }
        /// <summary>
        /// A connection mode outside the four listed cases leaves this unchanged. That means null
        /// when only the constructor has run, so callers must handle a null brush.
        /// </summary>
        public IFormatBrush FormatBrush = null;
        private BrushCommon() 
        {
            if (FormatBrush == null)
            {
                SetCommand();
            }
        }
        /// <summary>
        /// Public, so it can be called again after a mode change; Udp and NetBinLib select BrushV4,
        /// and both Com modes select BrushV3.
        /// </summary>
        public void SetCommand()
        {
            switch (Singleton.NormalSingleton<SI.ControllerMode.Equipment.SelectedEquipmentManager>.Instance.SelectedEquipmentConnectionMode)
            {
                case SI.ControllerMode.EquipmentConnectionMode.Udp:
                case SI.ControllerMode.EquipmentConnectionMode.NetBinLib:
                    FormatBrush = new BrushV4();
                    break;
                case SI.ControllerMode.EquipmentConnectionMode.ComDebugLib:
                case SI.ControllerMode.EquipmentConnectionMode.ComBinLib:
                    FormatBrush = new BrushV3();
                    break;
                default:
                    break;
            }
        }
    }
}
