/*
 * Copies scan card parameters between cards using PackageRequestV4 packets. ReadData reads the
 * blocks listed in V4.txt, two size-prefixed blocks and two fixed blocks from the source, and
 * returns them interleaved with command packets, followed by the configured entries. The first
 * BrushData overload writes a zero byte to 0x01000202, sends the packages one at a time through
 * SendBinDataV4 to the first target, and handles two addresses with a flash command and a wait for
 * the card to return. It then writes zero to 0x01000202 again and 1 to 0x01000016 five times. The
 * second overload writes the ScanBrush.txt configs through Adapter instead, and GetBinPackage
 * shapes its packets according to IsUServer.
 */
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using ProtocalLibComomon.Logic;
using ScanBoardAccessor.Opration;
using Question;
using Singleton;
using SI.ControllerMode.Equipment;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Nova.SampleFrameWork.Common;
using System.IO;
using Nova.DMLayer.Common;
using System.Threading;
using NovaMessageBox = Controls.MessageBox.NovaMessageBox;

namespace FormatBrush
{
    public class BrushV4 : AbstractService<BrushV4>, ProtocalLibComomon.IFormatBrush
    {
        public BrushV4()
        {
        }

        /// <summary>
        /// Any failed write ends at once with Pencent(101, false) and false, and the earlier writes
        /// stay on the card. Unlike the V3 path, no packages are skipped and no bytes are forced.
        /// </summary>
        public bool BrushData(List<IPackage> packages, List<AbstractEquipment> equipments, bool isBroadCast, Action<double, bool> Pencent)
        {
            try
            {
                //第一步禁用真彩屏
                double per = 0;
                // Progress splits 100 into packages.Count + 4 steps, and the loop uses Count of
                // them. For example, 21 packages give 4 per step, and the first step is reported
                // before any write.
                double perValue = 100d / (packages.Count + 4);
                Pencent?.Invoke(perValue, true);
                // Outside UServer, GetBinPackage makes no bin page here. It turns the address into
                // a CmdType 17 request at 0x202 instead. In UServer, DataThree becomes a bin page.
                var TouchEnableState = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0 }, 0x01000202), true, equipments, isBroadCast);// 只传组点前的所有配置
                if (TouchEnableState != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }
                var state = PackageResult.RESULT_OK;
                foreach (IPackage item in packages)
                {
                    per += perValue;
                    if (per > 100)
                    {
                        per = 100;
                    }
                    Pencent?.Invoke(per, true);
                    var temppack = item as PackageRequestV4;
                    // The package is copied so the raising of SleepTime below does not change the
                    // item. Length and CmdType are not carried over to the copy.
                    var buitem = new PackageRequestV4()
                    {
                        AfterTimeout = temppack.AfterTimeout,
                        DataThree = temppack.DataThree,
                        PortIndex = temppack.PortIndex,
                        ScanboardAddr = temppack.ScanboardAddr,
                        ScanBoardIndex = temppack.ScanBoardIndex,
                        SleepTime = temppack.SleepTime,
                        Timeout = temppack.Timeout,
                        ModelID = temppack.ModelID
                    };
                    // Outside UServer the sent packet waits at least 500 ms.
                    if (!Singleton.NormalSingleton<SelectedEquipmentManager>.Instance.IsUServer)
                    {
                        if (temppack.SleepTime < 500)
                        {
                            buitem.SleepTime = 500;
                        }
                        var listPack = new List<PackageRequestV4>();
                        listPack.Add(buitem);
                        // Each send carries a one-package list to equipments[0] alone, even when
                        // equipments holds more. The trailing 0 and false arguments are passed
                        // only outside UServer.
                        state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinDataV4(listPack, true, equipments[0], isBroadCast, true, 0, false);
                    }
                    else
                    {
                        var listPack = new List<PackageRequestV4>();
                        listPack.Add(buitem);
                        state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinDataV4(listPack, true, equipments[0], isBroadCast, true);
                    }

                    // Once sent, these two addresses trigger an extra flash write command and a
                    // reload wait for the first target.
                    if (state == PackageResult.RESULT_OK && (temppack.ScanboardAddr == 0x01000040   //ICN2012
                        || temppack.ScanboardAddr == 0x03000018))  // 类ICN2053  2022/9/19
                    {
                        //发送写入FLASH指令  //电源EEPROM固件烧写使能 2019/3/7
                        EquipmentV4 equipmentV4 = equipments[0] as EquipmentV4;
                        // The flash command is a PackageBaseV4 with ProtocolVer 2, CmdType 1,
                        // address 0x10000 and IsWriteBack set, sent with the first target's
                        // ModelID. If that target is not an EquipmentV4, the as-cast gives null
                        // and the ModelID read throws, and the general catch reports it. A failed
                        // send is written to the debug output and trace, with no message box.
                        PackageBaseV4 pack = new PackageBaseV4();
                        pack.ModelID = equipmentV4.ModelID;
                        pack.ProtocolVer = 0x02;
                        pack.ScanboardAddr = 0x10000;
                        pack.CmdType = 0x0001;
                        pack.Timeout = 20000;
                        pack.IsWriteBack = true;
                        var resultV4 = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinDataV4(pack, true, equipmentV4, isBroadCast);
                        if (resultV4 != PackageResult.RESULT_OK)
                        {
                            Pencent?.Invoke(101, false);
                            var message = $"格式刷电源参数失败(DataType:0x{temppack.ScanboardAddr.ToString("X4")},PackType:{resultV4})";
                            Debug.WriteLine(message);
                            ApplicationTraceManager.AddOutputString(message);
                            return false;
                        }
                        // The result of this poll is ignored. Only the checked poll further down
                        // decides whether the brush continues.
                        Nova.SampleFrameWork.Common.NormalSingleton<ProtocalLibComomon.Logic.PollingScannerLogic>.Instance.CheckOneScannerState(40, 1000, 300, equipments[0]);

                        // 通知芯片卸载固件

                        Singleton.NormalSingleton<SI.ControllerNetworkLayer.XxControllerCabinetController>.Instance.MxPostCabinetStateOp(Singleton.NormalSingleton<SI.ControllerMode.Equipment.SelectedEquipmentManager>.Instance.SelectedEquipmentList[0].IpAddress, 1);
                    }

                    if (state == PackageResult.RESULT_OK && (temppack.ScanboardAddr == 0x01000040  //ICN2012
                        || temppack.ScanboardAddr == 0x03000018)    // 类ICN2053  2022/9/19
                            && !Singleton.NormalSingleton<SelectedEquipmentManager>.Instance.IsUServer)
                    {
                        // The wait matches the first target by OutputId and Index through its
                        // EquipmentV4 cast. It refetches the cabinet list after each miss, with
                        // ThreadUtils.Delay(500) before every check. At most 41 checks are made,
                        // because the counter is tested before it is raised.
                        bool haveOutCabinet = false;
                        var equ = equipments[0] as EquipmentV4;
                        var outcabinetList = Singleton.NormalSingleton<SI.ControllerNetworkLayer.XxControllerCabinetController>.Instance.GetCabinet(equipments[0].IpAddress);
                        int timeCount = 0;
                        while (!haveOutCabinet)
                        {
                            ThreadUtils.Delay(500);
                            haveOutCabinet = outcabinetList.Exists(r => r.OutputId == equ.OutputId && r.Index == equ.Index);
                            if (timeCount == 40)
                            {
                                break;
                            }
                            else if (haveOutCabinet)
                            {
                                break;
                            }
                            outcabinetList = Singleton.NormalSingleton<SI.ControllerNetworkLayer.XxControllerCabinetController>.Instance.GetCabinet(equipments[0].IpAddress);
                            timeCount++;
                        }
                        if (!haveOutCabinet)
                        {
                            var message = $"格式刷参数失败,{state}";
                            NovaMessageBox.Show(message, Controls.MessageBox.NovaMessageBoxImage.Error);
                            ApplicationTraceManager.AddOutputString(message);
                            Pencent?.Invoke(101, false);
                            return false;
                        }


                        // 等待芯片卸载固件
                        bool isReady = Nova.SampleFrameWork.Common.NormalSingleton<PollingScannerLogic>.Instance.CheckOneScannerState(20, 1000, 0, equipments[0]);

                        if (!isReady)
                        {
                            var message = $"格式刷参数失败,{state}";
                            NovaMessageBox.Show(message, Controls.MessageBox.NovaMessageBoxImage.Error);
                            ApplicationTraceManager.AddOutputString(message);
                            Pencent?.Invoke(101, false);
                            return false;
                        }
                    }
                    // As in the V3 path, a failed send skips the flash command and reload wait and
                    // is reported here.
                    if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                    {
                        var message = $"格式刷参数失败(DataType:0x{temppack.ScanboardAddr.ToString("X4")},PackType:{state})";
                        Controls.MessageBox.NovaMessageBox.Show(message, Controls.MessageBox.NovaMessageBoxImage.Error);
                        ApplicationTraceManager.AddOutputString(message);

                        Pencent?.Invoke(101, false);
                        return false;
                    }
                }

                // The same zero byte goes to 0x01000202 again after all packages, and a failure
                // here ends with false without a message box.
                TouchEnableState = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[1], 0x01000202), true, equipments, isBroadCast);// 只传组点前的所有配置
                if (TouchEnableState != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }

                // Writes 1 to 0x01000016 five times with ThreadUtils.Delay(20) between writes. A
                // failure on any pass ends the brush with false.
                for (int i = 0; i < 5; i++)
                {
                    TouchEnableState = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 1 }, 0x01000016), true, equipments, isBroadCast);// 只传组点前的所有配置
                    if (TouchEnableState != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                    {
                        Pencent?.Invoke(101, false);
                        return false;
                    }
                    ThreadUtils.Delay(20);
                }
            }
            catch (ReadWriteException ex)
            {
                // Failures caught here are also written to the application trace.
                // ReadWriteException uses an error icon and other exceptions an information icon.
                var message = $"格式刷参数失败,{ex.State}";
                Controls.MessageBox.NovaMessageBox.Show(message, Controls.MessageBox.NovaMessageBoxImage.Error);
                ApplicationTraceManager.AddOutputString(message);
                Pencent?.Invoke(101, false);
                return false;
            }
            catch (Exception ex)
            {
                var message = "格式刷参数失败," + ex.Message;
                Controls.MessageBox.NovaMessageBox.Show(message, Controls.MessageBox.NovaMessageBoxImage.Information);
                ApplicationTraceManager.AddOutputString(message);
                Pencent?.Invoke(101, false);
                return false;
            }
            // On success, 100 is reported, then after a short delay the final 101 with true.
            Pencent?.Invoke(100, true);
            ThreadNewUtils.Delay(100, 10);
            Pencent?.Invoke(101, true);
            return true;
        }

        /// <summary>
        /// Writes zero to 0x01000202, then runs Adapter to read and write the ScanBrush.txt
        /// configs. After that it sends 1 to 0x01000016 once for each entry in equipments, and
        /// every send goes to the whole list, so with three targets each card gets the write three
        /// times. No progress is reported.
        /// </summary>
        public bool BrushData(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            try
            {
                //第一步禁用真彩屏
                var TouchEnableState = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0 }, 0x01000202), true, equipments, isBroadCast);// 只传组点前的所有配置
                if (TouchEnableState != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    return false;
                }
                PackageResult state = Adapter(SourceEquipment, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)
                {
                    return false;
                }
                foreach (var item in equipments)
                {
                    // The type check looks at the first selected equipment, not at item. When that
                    // equipment is not an EquipmentV4, the loop sends nothing.
                    if (Singleton.NormalSingleton<SelectedEquipmentManager>.Instance.SelectedEquipmentList.FirstOrDefault() is EquipmentV4)
                    {
                        var equipment = item as EquipmentV4;
                        if (equipment.ProtocolVeir != 2)
                        {
                            state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[] { 1 }, 0x01000016), true, equipments, isBroadCast);
                            if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                            {
                                return false;
                            }
                        }
                        else
                        {
                            // For protocol version 2 the write is a CmdType 0x19 PackageBaseV4.
                            // Its DataMap maps offset 0 to the single byte 1, and it uses the
                            // current item's ModelID.
                            PackageBaseV4 pack = new PackageBaseV4();
                            pack.CmdType = 0x0019;
                            pack.ModelID = equipment.ModelID;
                            pack.ProtocolVer = 0x02;
                            pack.ScanboardAddr = 0x00000;
                            pack.DataMap.Add(0x0000, new byte[] { 1 }.ToList());
                            state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendDataV4(pack, true, equipments, isBroadCast);
                            if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch (ReadWriteException ex)
            {
                Controls.MessageBox.NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", ex.State), Controls.MessageBox.NovaMessageBoxImage.Error);
                return false;
            }
            catch (Exception ex)
            {
                Controls.MessageBox.NovaMessageBox.Show("格式刷参数失败," + ex.Message, Controls.MessageBox.NovaMessageBoxImage.Information);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Loads ScanBrush.txt through the Config adapter and returns the load state when that
        /// fails. Otherwise it builds an EquipmentV4 for each config key, taking the first target's
        /// name, connection mode and IP and setting ModelID to the key. It creates that model's
        /// packages and sends them to the first target, returning the first failing state. The
        /// SourceEquipment argument is replaced on every pass, and an empty equipments list returns
        /// the load state with nothing sent.
        /// </summary>
        private PackageResult Adapter(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            var path = Path.Combine(ReaderData.ApplicationFolderPath, "ScanBrush.txt");
            var stateConfig = ScanBrushPackageFactory.CreateAdapter(ScanBrushPackageType.Config).SetFilePath(path).DoInit();
            if (stateConfig == PackageResult.RESULT_OK)
            {
                var equi = equipments.FirstOrDefault();
                if (equi != null)
                {
                    EquipmentV4 equipmentV4 = (equi as EquipmentV4);
                    foreach (var item in ScanBrushPackageFactory.Instance.Configs)
                    {
                        SourceEquipment = new EquipmentV4()
                        {
                            Name = equipmentV4.Name,
                            ConnectionMode = equipmentV4.ConnectionMode,
                            IpAddress = equipmentV4.IpAddress,
                            ModelID = item.Key,
                        };
                        List<IScanBrushCreator> pack = ScanBrushPackageFactory.Instance.CreatePackages(SourceEquipment);

                        //第三步连读
                        var state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinDataV4(equipmentV4.ProtocolVeir == 0x02 ? ScanBoardAccessor.BinOpreationV4.ReadPackages(pack) : ScanBoardAccessor.BinOpreationV4.ReadPackages(pack, SourceEquipment.ModelId), true, equipments[0], isBroadCast, false, 30000, false);
                        if (state != PackageResult.RESULT_OK)
                        {
                            return state;
                        }
                    }
                }
                return stateConfig;
            }
            else
            {
                return stateConfig;
            }
        }

        /// <summary>
        /// Builds the package list for a brush from the source card. It returns null after
        /// reporting 100 and then 101 with false when V4.txt cannot be parsed or any read fails.
        /// Every extra request takes ModelID from equipment, so equipment must be an EquipmentV4.
        /// </summary>
        public List<IPackage> ReadData(AbstractEquipment equipment, Action<double, bool> Pencent)
        {
            var packages = ReadConfigFile();
            if (packages.Item1 == null)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 10);
                Pencent?.Invoke(101, false);
                return null;
            }

            double per = 0;
            // Progress uses Count + 4 steps, but only two extra steps are reported after the loop
            // before the final 100. For example, 6 blocks give 10 per step, so the bar jumps from
            // 80 to 100.
            double perValue = 100d / (packages.Item1.Count + 4);
            PackageReadResult result = new PackageReadResult() { State = PackageResult.RESULT_FAIL };
            foreach (var pack in packages.Item1)
            {
                result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(pack, false, equipment);
                // An empty reply is rejected only in this loop, while the later reads check State
                // alone.
                if (result.State == PackageResult.RESULT_OK && result.Data.Length != 0)
                {
                    var packtemp = (pack as PackageRequestV4);
                    packtemp.DataThree = result.Data;
                }
                else
                {
                    Pencent?.Invoke(100, false);
                    ThreadNewUtils.Delay(100, 10);
                    Pencent?.Invoke(101, false);
                    return null;
                }
                per += perValue;
                if (per > 100)
                {
                    per = 100;
                }
                Pencent?.Invoke(per, true);
            }
            var ScanBoardInfoConfig = new PackageRequestV4()
            {
                Length = 256,
                ScanboardAddr = 0x04000028,
                ModelID = (equipment as EquipmentV4).ModelID
            };
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(ScanBoardInfoConfig, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 10);
                Pencent?.Invoke(101, false);
                return null;
            }
            // Little-endian size plus 256. For example, header bytes 00 02 00 00 give 512, so the
            // second read asks for 768 bytes.
            ScanBoardInfoConfig.Length = (result.Data[3] << 24 | result.Data[2] << 16 | result.Data[1] << 8 | result.Data[0]) + 256;
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(ScanBoardInfoConfig, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 10);
                Pencent?.Invoke(101, false);
                return null;
            }
            ScanBoardInfoConfig.DataThree = result.Data;

            Pencent?.Invoke(per + perValue, true);
            var scanBoardStatusBlock = new PackageRequestV4()
            {
                Length = 256,
                ScanboardAddr = 0x09000028,
                ModelID = (equipment as EquipmentV4).ModelID
            };
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(scanBoardStatusBlock, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 10);
                Pencent?.Invoke(101, false);
                return null;
            }
            scanBoardStatusBlock.Length = (result.Data[3] << 24 | result.Data[2] << 16 | result.Data[1] << 8 | result.Data[0]) + 256;
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(scanBoardStatusBlock, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 10);
                Pencent?.Invoke(101, false);
                return null;
            }
            // Same checksum as the V3 path: a 16-bit wrapping sum from 0x5555, stored low byte
            // then high byte. For example, 256 bytes of 0xFF add 0xFF00, which wraps to 0x5455 and
            // is appended as 55 54.
            ushort crc = 0x5555;
            foreach (var chr in result.Data)
            {
                crc += chr;
            }
            int len;//数据长度:
            len = scanBoardStatusBlock.Length + 2; //数组长度
            Byte[] readbytes = new byte[len]; //创建长度为len的数组
            result.Data.CopyTo(readbytes, 0);  //复制数据
            readbytes[len - 2] = (Byte)crc;//放置低位
            readbytes[len - 1] = (Byte)(crc >> 8);//放置高位

            // Length grows by two so the sent block covers the checksum, and the reply must fit in
            // the requested size for CopyTo to succeed.
            scanBoardStatusBlock.Length = len;
            scanBoardStatusBlock.DataThree = readbytes;
            Pencent?.Invoke(per + perValue * 2, true);

            // The two fixed blocks are read once at their preset lengths, with no size header and
            // no checksum.
            var DeviceClassification = new PackageRequestV4()
            {
                Length = 1024 * 2,
                ScanboardAddr = 0x09000000,
                ModelID = (equipment as EquipmentV4).ModelID
            };

            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(DeviceClassification, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 10);
                Pencent?.Invoke(101, false);
                return null;
            }
            DeviceClassification.DataThree = result.Data;

            var TableA = new PackageRequestV4()
            {
                Length = 1024 * 5,
                ScanboardAddr = 0x09000400,
                ModelID = (equipment as EquipmentV4).ModelID
            };
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(TableA, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 10);
                Pencent?.Invoke(101, false);
                return null;
            }
            TableA.DataThree = result.Data;

            Pencent?.Invoke(100, true);
            ThreadNewUtils.Delay(100, 10);
            Pencent?.Invoke(101, true);
            // Final order: the checksummed block, command 0x01000038, the size-prefixed block,
            // command 0x01000018, both fixed blocks, and command 0x01000020. Next come 0x01010000
            // and 0x01000002, then the configured blocks and the file's single-write lines. None
            // of the commands built here use 0x01000040 or 0x03000018, which BrushData treats
            // specially.
            List<IPackage> finalpackages = new List<IPackage>();
            finalpackages.Add(scanBoardStatusBlock);
            finalpackages.Add(new PackageRequestV4() { ModelID = (equipment as EquipmentV4).ModelID, DataThree = new byte[] { 1 }, ScanboardAddr = 0x01000038, Timeout = 40000, AfterTimeout = 2000 });
            finalpackages.Add(ScanBoardInfoConfig);
            finalpackages.Add(new PackageRequestV4() { ModelID = (equipment as EquipmentV4).ModelID, DataThree = new byte[] { 4 }, ScanboardAddr = 0x01000018, Timeout = 30000, AfterTimeout = 2000 });
            finalpackages.Add(DeviceClassification);
            finalpackages.Add(TableA);
            finalpackages.Add(new PackageRequestV4() { ModelID = (equipment as EquipmentV4).ModelID, DataThree = new byte[] { 2 }, ScanboardAddr = 0x01000020, Timeout = 20000, AfterTimeout = 2000 });
            finalpackages.Add(new PackageRequestV4() { ModelID = (equipment as EquipmentV4).ModelID, DataThree = new byte[1], ScanboardAddr = 0x01010000, Timeout = 40000, AfterTimeout = 2000 });
            finalpackages.Add(new PackageRequestV4() { ModelID = (equipment as EquipmentV4).ModelID, DataThree = new byte[1], ScanboardAddr = 0x01000002, Timeout = 20000, AfterTimeout = 2000 });
            finalpackages.AddRange(packages.Item1);
            finalpackages.AddRange(packages.Item2);
            return finalpackages;
        }
        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <returns></returns>
        private (List<IPackage> /*读写过程*/, List<IPackage> /*单读过程*/) ReadConfigFile()
        {
            // Each line is tab-separated: a decimal length, a hex CmdType and a hex address. Lines
            // with more than three fields also hold decimal sleep, timeout and after-timeout
            // values and an optional space-separated hex byte list, and they go to the second
            // list. Unlike V3.txt, the length is decimal, and an empty byte field leaves DataThree
            // unset.
            string filename = Path.Combine(ApplicationConstants.FormatBrushFolderPath, "V4.txt");
            List<IPackage> packet = new List<IPackage>();
            List<IPackage> singlelyPackets = new List<IPackage>();
            try
            {
                var data = File.ReadAllLines(filename);
                for (int i = 0; i < data.Length; i++)
                {
                    var strtemp = data[i].Split('\t');
                    var pkg = new PackageRequestV4();
                    pkg.Length = int.Parse(strtemp[0]);
                    pkg.CmdType = ushort.Parse(strtemp[1], System.Globalization.NumberStyles.HexNumber);
                    pkg.ScanboardAddr = uint.Parse(strtemp[2], System.Globalization.NumberStyles.HexNumber);
                    if (strtemp.Length > 3)
                    {
                        pkg.SleepTime = int.Parse(strtemp[3]);
                        pkg.Timeout = int.Parse(strtemp[4]);
                        pkg.AfterTimeout = int.Parse(strtemp[5]);
                        if (!string.IsNullOrEmpty(strtemp[6]))
                        {
                            var strdata = strtemp[6].Split(' ');
                            var byteData = new byte[strdata.Length];
                            for (int j = 0; j < strdata.Length; j++)
                            {
                                byteData[j] = byte.Parse(strdata[j], System.Globalization.NumberStyles.HexNumber);
                            }
                            pkg.DataThree = byteData;
                        }

                        singlelyPackets.Add(pkg);
                    }
                    else
                    {
                        packet.Add(pkg);
                    }
                }
            }
            catch (Exception ex)
            {

                // On error no lists are returned, so the read fails.
                NovaMessageBox.Show("读取过程异常" + ex.Message, Controls.MessageBox.NovaMessageBoxImage.Information);
                return (null, null);
            }

            return (packet, singlelyPackets);
        }
        /// <summary>
        /// Sets no ModelID, ProtocolVer or CmdType, unlike GetBinPackage outside UServer.
        /// </summary>
        private PackageRequestV4 GetPackage(byte[] data, uint tag, int sleepTime = 0, int timeout = 0, int afterTimeOut = 0, int scanboardindex = 0)
        {
            return new PackageRequestV4()
            {
                DataThree = data,
                ScanboardAddr = tag,
                Timeout = timeout,
                SleepTime = sleepTime,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeOut
            };
        }
        private PackageRequestV4 GetBinPackage(byte[] data, uint tag, int sleepTime = 0, int timeout = 0, int afterTimeOut = 0, int scanboardindex = 0)
        {
            PackageRequestV4 pkgV4 = new PackageRequestV4
            {
                DataThree = data,
                ScanboardAddr = tag,
                Timeout = timeout,
                SleepTime = sleepTime,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeOut
            };
            // Outside UServer, no bin page is built. The request gets the first selected
            // equipment's ModelId, ProtocolVer 2, CmdType 17, a 10000 timeout that replaces the
            // argument, and an address lowered by 0x01000000, so 0x01000016 becomes 0x16. In
            // UServer, DataThree is replaced by a bin page and the other fields stay as given.
            if (!Singleton.NormalSingleton<SelectedEquipmentManager>.Instance.IsUServer)
            {
                pkgV4.ModelID = Singleton.NormalSingleton<SelectedEquipmentManager>.Instance.SelectedEquipmentList.FirstOrDefault().ModelId;
                pkgV4.ProtocolVer = 2;
                pkgV4.CmdType = 17;
                pkgV4.ScanboardAddr -= 0x01000000;
                pkgV4.Timeout = 10000;
            }
            else
            {
                pkgV4.DataThree = new BinOperate().GetBinPage(new List<PackageRequestV4>() { pkgV4 });
            }
            return pkgV4;
        }
        /// <summary>
        /// Overwrites DataThree on the given package itself rather than on a copy.
        /// </summary>
        private PackageRequestV4 GetBinPackage(PackageRequestV4 pkg)
        {
            pkg.DataThree = new BinOperate().GetBinPage(new List<PackageRequestV4>() { pkg });
            return pkg;
        }
    }
}
