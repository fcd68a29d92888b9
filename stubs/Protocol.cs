// Stand-in for the vendor's protocol libraries: the package types that src/ builds and the
// results that the accessor gives, with only the members that src/ uses.
using System;
using System.Collections.Generic;
using SI.ControllerMode.Equipment;

namespace ProtocalLibComomon
{
    public interface IPackage
    {
    }

    public enum PackageResult
    {
        RESULT_OK,
        RESULT_FAIL,
        NoSendData,
        Success = RESULT_OK
    }

    public class PackageReadResult
    {
        public PackageResult State { get; set; }
        public byte[] Data { get; set; }
    }

    public class ReadWriteException : Exception
    {
        public PackageResult State { get; set; }
    }

    public interface IFormatBrush
    {
        bool BrushData(List<IPackage> packages, List<AbstractEquipment> equipments, bool isBroadCast, Action<double, bool> Pencent);
        bool BrushData(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast);
        List<IPackage> ReadData(AbstractEquipment equipment, Action<double, bool> Pencent);
    }

    public class PackageBaseV4 : IPackage
    {
        public int ModelID { get; set; }
        public int ProtocolVer { get; set; }
        public uint ScanboardAddr { get; set; }
        public int CmdType { get; set; }
        public int Timeout { get; set; }
        public bool IsWriteBack { get; set; }
        public Dictionary<uint, List<byte>> DataMap { get; } = new Dictionary<uint, List<byte>>();
    }

    /// <summary>
    /// A fourth-generation package: addressed by ScanboardAddr with DataThree, or, when TagAddr is
    /// set, by tag and offset with DataFour.
    /// </summary>
    public class PackageRequestV4 : PackageBaseV4
    {
        public byte[] DataThree { get; set; }
        public int Length { get; set; }
        public int SleepTime { get; set; }
        public int AfterTimeout { get; set; }
        public int PortIndex { get; set; }
        public int ScanBoardIndex { get; set; }
        public uint TagAddr { get; set; }
        public int Offset { get; set; }
        public byte[] DataFour { get; set; }
        public int Type { get; set; }
    }
}

namespace ProtocalLibComomon.Logic
{
    public class PollingScannerLogic
    {
        /// <summary>
        /// Waits firstDelay, then polls the card up to count times, interval apart, until it
        /// answers as online.
        /// </summary>
        public bool CheckOneScannerState(int count, int interval, int firstDelay, AbstractEquipment equipment)
        {
            Nova.SampleFrameWork.Utilities.ThreadUtils.Delay(firstDelay);
            for (int i = 0; i < count; i++)
            {
                if (SI.ControllerNetworkLayer.ScanBoard.Find(equipment)?.Online == true)
                {
                    return true;
                }
                Nova.SampleFrameWork.Utilities.ThreadUtils.Delay(interval);
            }
            return false;
        }
    }
}

namespace ThirdGenProtocolLib
{
    public class PackageRequestV3 : ProtocalLibComomon.IPackage
    {
        public uint ScanboardAddr { get; set; }
        public int Length { get; set; }
        public byte[] DataThree { get; set; }
        public int SleepTime { get; set; }
        public int Timeout { get; set; }
        public int AfterTimeout { get; set; }
        public int PortIndex { get; set; }
        public int ScanBoardIndex { get; set; }
    }
}
