// Stand-in for the vendor's scan-board accessor: reads and writes the receiving cards (see
// ScanBoard), packs and unpacks bin pages, and builds packages from ScanBrush.txt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using ProtocalLibComomon;
using ScanBoardAccessor.Opration;
using SI.ControllerMode.Equipment;
using SI.ControllerNetworkLayer;
using ThirdGenProtocolLib;

namespace ScanBoardAccessor
{
    public class SendScanBoardParameters
    {
        public static SendScanBoardParameters Instance { get; } = new SendScanBoardParameters();

        public SendScanBoardParameters Accessor => this;

        public PackageReadResult ReadData(IPackage package, bool isWriteBack, AbstractEquipment equipment)
        {
            var board = ScanBoard.Find(equipment);
            if (board == null || !board.Online)
            {
                return new PackageReadResult() { State = PackageResult.RESULT_FAIL, Data = new byte[0] };
            }
            var (address, length, _) = Locate(package);
            return new PackageReadResult() { State = PackageResult.RESULT_OK, Data = board.Read(address, length) };
        }

        public PackageResult SendData(IPackage package, bool isWriteBack, List<AbstractEquipment> equipments, bool isBroadCast, int timeout = 0)
        {
            var (address, _, data) = Locate(package);
            return Write(equipments, isBroadCast, board => board.Write(address, data));
        }

        /// <summary>
        /// Unpacks the bin page in the package's data; a protocol-2 command carries no page and is
        /// written as it is.
        /// </summary>
        public PackageResult SendBinData(IPackage package, bool isWriteBack, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            if (package is PackageRequestV4 { ProtocolVer: 2 })
            {
                return SendData(package, isWriteBack, equipments, isBroadCast);
            }
            var (_, _, page) = Locate(package);
            return Write(equipments, isBroadCast, board => BinOperate.Unpack(page, board.Write));
        }

        public PackageResult SendBinDataV4(List<PackageRequestV4> packages, bool isWriteBack, AbstractEquipment equipment, bool isBroadCast, bool isReadBack, int timeout = 0, bool isSingle = false)
        {
            return Write(new List<AbstractEquipment>() { equipment }, isBroadCast, board => packages.ForEach(r => board.Write(r.ScanboardAddr, r.DataThree)));
        }

        public PackageResult SendBinDataV4(PackageBaseV4 package, bool isWriteBack, EquipmentV4 equipment, bool isBroadCast)
        {
            return SendDataV4(package, isWriteBack, new List<AbstractEquipment>() { equipment }, isBroadCast);
        }

        public PackageResult SendDataV4(PackageBaseV4 package, bool isWriteBack, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            return Write(equipments, isBroadCast, board =>
            {
                foreach (var item in package.DataMap)
                {
                    board.Write(package.ScanboardAddr + item.Key, item.Value.ToArray());
                }
            });
        }

        private static (uint, int, byte[]) Locate(IPackage package)
        {
            switch (package)
            {
                case PackageRequestV3 v3:
                    return (v3.ScanboardAddr, v3.Length, v3.DataThree);
                case PackageRequestV4 v4 when v4.TagAddr != 0:
                    return ((v4.TagAddr << 24) + (uint)v4.Offset, v4.Length, v4.DataFour);
                case PackageRequestV4 v4:
                    return (v4.ScanboardAddr, v4.Length, v4.DataThree);
                default:
                    throw new ArgumentException("unknown package " + package);
            }
        }

        /// <summary>
        /// Broadcast reaches every online card behind the equipments' controllers; otherwise each
        /// listed card must be known and online, or nothing is written.
        /// </summary>
        private static PackageResult Write(List<AbstractEquipment> equipments, bool isBroadCast, Action<ScanBoard> write)
        {
            var boards = isBroadCast
                ? XxControllerCabinetController.Instance.ScanBoards.FindAll(r => r.Online && equipments.Exists(e => e.IpAddress == r.IpAddress))
                : equipments.ConvertAll(ScanBoard.Find);
            if (boards.Count == 0 || boards.Exists(r => r == null || !r.Online))
            {
                return PackageResult.RESULT_FAIL;
            }
            boards.ForEach(write);
            return PackageResult.RESULT_OK;
        }
    }

    public static class BinOpreationV4
    {
        /// <summary>Without a model id each package keeps the model of its ScanBrush.txt line.</summary>
        public static List<PackageRequestV4> ReadPackages(List<IScanBrushCreator> creators, int? modelId = null)
        {
            return creators.ConvertAll(r => new PackageRequestV4() { ModelID = modelId ?? r.ModelId, ScanboardAddr = r.Address, DataThree = r.Data, Length = r.Data.Length });
        }
    }
}

namespace ScanBoardAccessor.Opration
{
    /// <summary>
    /// A bin page holds, for each package, its address and data length (four bytes each, low byte
    /// first) and then its data.
    /// </summary>
    public class BinOperate
    {
        public byte[] GetBinPage(List<PackageRequestV3> packages) => Pack(packages.Select(r => (r.ScanboardAddr, r.DataThree)));

        public byte[] GetBinPage(List<PackageRequestV4> packages) => Pack(packages.Select(r => (r.ScanboardAddr, r.DataThree)));

        private static byte[] Pack(IEnumerable<(uint Address, byte[] Data)> blocks)
        {
            var page = new List<byte>();
            foreach (var block in blocks)
            {
                var data = block.Data ?? new byte[0];
                page.AddRange(BitConverter.GetBytes(block.Address));
                page.AddRange(BitConverter.GetBytes(data.Length));
                page.AddRange(data);
            }
            return page.ToArray();
        }

        internal static void Unpack(byte[] page, Action<uint, byte[]> write)
        {
            for (int i = 0; i < page.Length; i += 8 + BitConverter.ToInt32(page, i + 4))
            {
                write(BitConverter.ToUInt32(page, i), page.Skip(i + 8).Take(BitConverter.ToInt32(page, i + 4)).ToArray());
            }
        }
    }

    public enum ScanBrushPackageType
    {
        Config
    }

    public interface IScanBrushCreator
    {
        int ModelId { get; }
        uint Address { get; }
        byte[] Data { get; }
    }

    /// <summary>
    /// Reads ScanBrush.txt: a line a block, holding the model id, the address in hex and the hex
    /// data bytes, separated by tabs.
    /// </summary>
    public class ScanBrushPackageFactory
    {
        public static ScanBrushPackageFactory Instance { get; } = new ScanBrushPackageFactory();

        public Dictionary<int, List<IScanBrushCreator>> Configs { get; } = new Dictionary<int, List<IScanBrushCreator>>();

        private string filePath;

        public static ScanBrushPackageFactory CreateAdapter(ScanBrushPackageType type) => Instance;

        public ScanBrushPackageFactory SetFilePath(string path)
        {
            filePath = path;
            return this;
        }

        public PackageResult DoInit()
        {
            Configs.Clear();
            if (!File.Exists(filePath))
            {
                return PackageResult.RESULT_FAIL;
            }
            foreach (var columns in File.ReadAllLines(filePath).Select(r => r.Split('\t')).Where(r => r.Length == 3))
            {
                var line = new ScanBrushLine(int.Parse(columns[0]), uint.Parse(columns[1], NumberStyles.HexNumber), columns[2].Split(' ').Select(r => byte.Parse(r, NumberStyles.HexNumber)).ToArray());
                if (!Configs.ContainsKey(line.ModelId))
                {
                    Configs[line.ModelId] = new List<IScanBrushCreator>();
                }
                Configs[line.ModelId].Add(line);
            }
            return PackageResult.RESULT_OK;
        }

        public List<IScanBrushCreator> CreatePackages(AbstractEquipment equipment) =>
            Configs.TryGetValue(equipment.ModelId, out var lines) ? new List<IScanBrushCreator>(lines) : new List<IScanBrushCreator>();

        private record ScanBrushLine(int ModelId, uint Address, byte[] Data) : IScanBrushCreator;
    }
}
