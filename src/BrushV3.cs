/*
 * Copies scan card parameters from one card to others using PackageRequestV3 packets. ReadData
 * reads the blocks listed in V3.txt from the source card and resizes dependent blocks through
 * CalcPkgLength. It then reads two size-prefixed blocks and two fixed blocks and returns them
 * interleaved with command packets, followed by the configured entries. The first BrushData
 * overload sends that list as bin pages between setup writes and matching restore writes, and
 * waits for the first target to come back after the two reload commands. The second overload reads
 * the source itself and sends plain packets. Progress goes through Pencent, where 101 is always
 * the final report and its bool tells success.
 */
using Nova.SampleFrameWork.Common;
using Nova.SampleFrameWork.Utilities;
using ProtocalLibComomon;
using ProtocalLibComomon.Logic;
using Question;
using ScanBoardAccessor.Opration;
using Singleton;
using SI.ControllerMode.Equipment;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Nova.DMLayer.Common;
using ThirdGenProtocolLib;

namespace FormatBrush
{
    public class BrushV3 : AbstractService<BrushV3>, ProtocalLibComomon.IFormatBrush
    {
        public BrushV3()
        {

        }
        /// <summary>
        /// Sends a list shaped like ReadData's result to the targets. It first writes a zero byte
        /// to 0x10000C6 and 0xFF to 0x2000100 and 0x2000102. Then it sends each package, and
        /// finally reverses those writes. Any failed write ends at once with Pencent(101, false)
        /// and false, so the setup writes stay on the card.
        /// </summary>
        public bool BrushData(List<IPackage> packages, List<AbstractEquipment> equipments, bool isBroadCast, Action<double, bool> Pencent)
        {
            try
            {
                //第一步禁用真彩屏
                double per = 0;
                // Progress splits 100 into packages.Count + 4 steps, and the loop uses Count of
                // them. For example, 16 packages give 5 per step, and the first step is reported
                // before any write. An empty list gives 25 and goes straight to the restore
                // writes.
                double perValue = 100d / (packages.Count + 4);
                Pencent?.Invoke(perValue, true);
                // GetBinPackage wraps each raw payload into a bin page before sending. Only this
                // write passes 50 as the sleep time.
                var state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[1], 0x10000C6, 50), false, equipments, isBroadCast);// 只传组点前的所有配置
                if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }

                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0xFF }, 0x2000100), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }

                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 0xFF }, 0x2000102), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }

                // Both lookups cast every element to PackageRequestV3, so the list must hold only
                // that type. The flags read fixed offsets of two blocks. A missing block leaves
                // its flag false, which skips its dependent packages. A block shorter than the
                // offset makes the index throw, and the general catch reports it.
                var firstpackage = (packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x2000000) as PackageRequestV3);
                var lastpackage = (packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x6000200) as PackageRequestV3);
                bool hasPowerOnCarrier = false;
                bool hasNumber167Carier = false;
                if (firstpackage != null)
                {
                    hasPowerOnCarrier = firstpackage.DataThree[82] == 3;
                }
                if (lastpackage != null)
                {
                    hasNumber167Carier = lastpackage.DataThree[334] == 5;
                }
                // Every package advances progress before it is either skipped or sent. A skipped
                // package therefore still uses up its step, and the bar reaches the same value
                // either way.
                foreach (IPackage item in packages)
                {
                    per += perValue;
                    if(per > 100)
                    {
                        per = 100;
                    }
                    Pencent?.Invoke(per, true);
                    var temppack = item as PackageRequestV3;
                    // The power-on carrier command is found by its address; the second rule compares
                    // ScanBoardIndex, so it only skips packages whose index field holds 46.
                    if (temppack.ScanboardAddr == 0x10000A8 && !hasPowerOnCarrier)// 有上电传承载，新框架不支持只有开机传承载的
                    {
                        continue;
                    }
                    else if (temppack.ScanBoardIndex == 46 && !hasNumber167Carier)
                    {
                        continue;
                    }
                    else
                    {
                        // These writes go into the DataThree array of the caller's package. The
                        // list passed in is changed, and a second brush with the same list sends
                        // the forced bytes again.
                        if(temppack.ScanboardAddr == 0x2000000)
                        {
                            temppack.DataThree[0x100] = 0x0F;
                            temppack.DataThree[0x102] = 0x0F;
                        }
                        // The package is copied because GetBinPackage replaces DataThree on the
                        // object it receives. The copy takes that change, and temppack keeps
                        // pointing at its raw bytes.
                        var buitem = new PackageRequestV3()
                        {
                            AfterTimeout = temppack.AfterTimeout,
                            DataThree = temppack.DataThree,
                            Length = temppack.Length,
                            PortIndex = temppack.PortIndex,
                            ScanboardAddr = temppack.ScanboardAddr,
                            ScanBoardIndex = temppack.ScanBoardIndex,
                            SleepTime = temppack.SleepTime,
                            Timeout = temppack.Timeout
                        };
                        state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(buitem), false, equipments, isBroadCast);
                        // These two addresses are the firmware-reload commands added by ReadData;
                        // once they are sent the card is polled and the cabinet state is posted.
                        if(state == PackageResult.RESULT_OK && (temppack.ScanboardAddr == 0x01000080 || temppack.ScanboardAddr == 0x0100000B))
                        {
                            // The result of this first poll is ignored. Only the checked poll
                            // further down decides whether the brush continues.
                            Nova.SampleFrameWork.Common.NormalSingleton<ProtocalLibComomon.Logic.PollingScannerLogic>.Instance.CheckOneScannerState(40, 1000, 300, equipments[0]);

                            // 通知芯片卸载固件

                            Singleton.NormalSingleton<SI.ControllerNetworkLayer.XxControllerCabinetController>.Instance.MxPostCabinetStateOp(Singleton.NormalSingleton<SI.ControllerMode.Equipment.SelectedEquipmentManager>.Instance.SelectedEquipmentList[0].IpAddress, 1);
                        }
                        // Outside UServer both reload commands wait for the first target to return.
                        if (state == PackageResult.RESULT_OK && (temppack.ScanboardAddr == 0x01000080 || temppack.ScanboardAddr == 0x0100000B) && !Singleton.NormalSingleton<SelectedEquipmentManager>.Instance.IsUServer)
                        {
                            // The cabinet list of the first target is fetched again after each
                            // miss, with a ThreadUtils.Delay before every check. A match needs
                            // both OutputId and Index equal. timeCount reaches 40 only after 40
                            // refetches, so at most 41 checks are made before giving up.
                            bool haveOutCabinet = false;
                            var outcabinetList = Singleton.NormalSingleton<SI.ControllerNetworkLayer.XxControllerCabinetController>.Instance.GetCabinet(equipments[0].IpAddress);
                            int timeCount = 0;
                            while (!haveOutCabinet)
                            {
                                ThreadUtils.Delay(500, 10);
                                haveOutCabinet = outcabinetList.Exists(r => r.OutputId == equipments[0].OutputId && r.Index == equipments[0].Index);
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
                                Controls.MessageBox.NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", state), Controls.MessageBox.NovaMessageBoxImage.Error);
                                Pencent?.Invoke(101, false);
                                return false;
                            }

                            // 等待芯片卸载固件
                            bool isReady = Nova.SampleFrameWork.Common.NormalSingleton<PollingScannerLogic>.Instance.CheckOneScannerState(20, 1000, 0, equipments[0]);

                            if (!isReady)
                            {
                                Controls.MessageBox.NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", state), Controls.MessageBox.NovaMessageBoxImage.Error);
                                Pencent?.Invoke(101, false);
                                return false;
                            }
                        }
                        // A failed send skips the reload wait above and is reported here.
                        if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                        {
                            Controls.MessageBox.NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", state), Controls.MessageBox.NovaMessageBoxImage.Error);
                            Pencent?.Invoke(101, false);
                            return false;
                        }
                    }
                }
                // After the loop the cabinet state is posted again for the first selected
                // equipment. Then the setup writes are undone in reverse order: zero to 0x2000100
                // and 0x2000102, then 1 to 0x10000C6.
                Singleton.NormalSingleton<SI.ControllerNetworkLayer.XxControllerCabinetController>.Instance.MxPostCabinetStateOp(Singleton.NormalSingleton<SI.ControllerMode.Equipment.SelectedEquipmentManager>.Instance.SelectedEquipmentList[0].IpAddress, 1);

                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[1], 0x2000100), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }

                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[1], 0x2000102), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }

                // Restores 0x10000C6.
                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendBinData(GetBinPackage(new byte[] { 1 }, 0x10000C6, 50), false, equipments, isBroadCast);// 只传组点前的所有配置
                if (state != PackageResult.RESULT_OK)
                {
                    Pencent?.Invoke(101, false);
                    return false;
                }
            }
            catch (ReadWriteException ex)
            {
                // A ReadWriteException shows its State with an error icon. Any other exception
                // shows its message with an information icon. Both paths give the final report of
                // 101 with false.
                Controls.MessageBox.NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", ex.State), Controls.MessageBox.NovaMessageBoxImage.Error);
                Pencent?.Invoke(101, false);
                return false;
            }
            catch (Exception ex)
            {
                Controls.MessageBox.NovaMessageBox.Show("格式刷参数失败," + ex.Message, Controls.MessageBox.NovaMessageBoxImage.Information);
                Pencent?.Invoke(101, false);
                return false;
            }
            // On success, 100 is reported, then after a short ThreadNewUtils delay the final 101
            // with true.
            Pencent?.Invoke(100, true);
            ThreadNewUtils.Delay(100, 20);
            Pencent?.Invoke(101, true);
            return true;
        }

        /// <summary>
        /// Reads the source card itself through ReadData with no progress callback. It then sends
        /// every package as a plain packet through SendData instead of bin pages, using the same
        /// carrier skip rules and byte forcing. This path has no 0x10000C6 writes, no reload wait
        /// and no progress reports. If ReadData returns null, the Find call throws, and the general
        /// catch reports it.
        /// </summary>
        public bool BrushData(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            try
            {
                //第一步禁用真彩屏
                var packages = ReadData(SourceEquipment, null);
                // GetPackage does not build a bin page, so these writes match the plain SendData
                // calls used for the packages below.
                var state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[] { 0xFF }, 0x2000100), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    return false;
                }

                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[] { 0xFF }, 0x2000102), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                {
                    return false;
                }
                var firstpackage = (packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x2000000) as PackageRequestV3);
                var lastpackage = (packages.Find(r => ((PackageRequestV3)r).ScanboardAddr == 0x6000200) as PackageRequestV3);
                bool hasPowerOnCarrier = false;
                bool hasNumber167Carier = false;
                if (firstpackage != null)
                {
                    hasPowerOnCarrier = firstpackage.DataThree[82] == 3;
                }
                if (lastpackage != null)
                {
                    hasNumber167Carier = lastpackage.DataThree[334] == 5;
                }
                foreach (IPackage item in packages)
                {
                    var temppack = item as PackageRequestV3;
                    if (temppack.ScanboardAddr == 0x10000A8 && !hasPowerOnCarrier)// 有上电传承载，新框架不支持只有开机传承载的
                    {
                        continue;
                    }
                    else if (temppack.ScanBoardIndex == 46 && !hasNumber167Carier)
                    {
                        continue;
                    }
                    else
                    {
                        if (temppack.ScanboardAddr == 0x2000000)
                        {
                            temppack.DataThree[0x100] = 0x0F;
                            temppack.DataThree[0x102] = 0x0F;
                        }
                        // The original item is sent directly, with no copy, since SendData
                        // receives it without a bin page conversion.
                        state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendData(item, false, equipments, isBroadCast);
                        if (state != PackageResult.RESULT_OK)//组点前数据写入有问题，设置失败直接返回
                        {
                            Controls.MessageBox.NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", state), Controls.MessageBox.NovaMessageBoxImage.Error);
                            return false;
                        }
                    }
                }
                Singleton.NormalSingleton<SI.ControllerNetworkLayer.XxControllerCabinetController>.Instance.MxPostCabinetStateOp(Singleton.NormalSingleton<SI.ControllerMode.Equipment.SelectedEquipmentManager>.Instance.SelectedEquipmentList[0].IpAddress, 1);
                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[1], 0x2000100), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)
                {
                    return false;
                }

                state = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.SendData(GetPackage(new byte[1], 0x2000102), false, equipments, isBroadCast);
                if (state != PackageResult.RESULT_OK)
                {
                    return false;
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
        /// Builds the package list for a brush from the source card. It returns null after
        /// reporting 100 and then 101 with false when V3.txt cannot be parsed or any read fails. An
        /// empty reply is rejected only for the configured blocks in the first loop.
        /// </summary>
        public List<IPackage> ReadData(AbstractEquipment equipment, Action<double, bool> Pencent)
        {
            var packages = ReadConfigFile();
            if (packages.Item1 == null)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }

            double per = 0;
            // Progress uses Count + 2 steps: one per configured block plus one for each
            // size-prefixed block. For example, 8 blocks give 10 per step.
            double perValue = 100d / (packages.Item1.Count + 2);
            PackageReadResult result = new PackageReadResult() { State = PackageResult.RESULT_FAIL };
            foreach (var pack in packages.Item1)
            {
                result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(pack, false, equipment);
                // Each configured package gets the read bytes as its DataThree. Reading the
                // 0x2000000 block triggers CalcPkgLength, which rewrites Length on entries of the
                // same list. Only entries after it in V3.txt are read with the new lengths.
                if (result.State == PackageResult.RESULT_OK && result.Data.Length != 0)
                {
                    var packtemp = (pack as PackageRequestV3);
                    packtemp.DataThree = result.Data;
                    if (packtemp.ScanboardAddr == 0x2000000)
                    {
                        CalcPkgLength(packtemp.DataThree, packages.Item1);
                    }
                }
                else
                {
                    Pencent?.Invoke(100, false);
                    ThreadNewUtils.Delay(100, 20);
                    Pencent?.Invoke(101, false);
                    return null;
                }
                per += perValue;
                if(per > 100)
                {
                    per = 100;
                }
                Pencent?.Invoke(per, true);
            }

            // The first 256-byte read fetches a header, and its first four bytes give the payload
            // size. The block is then read again at that size plus 256.
            var crcpack = new PackageRequestV3()
            {
                Length = 256,
                ScanboardAddr = 0x08000000
            };
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(crcpack, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }

            // Little-endian size plus 256. For example, header bytes 00 10 00 00 give 4096, so the
            // second read asks for 4352 bytes.
            crcpack.Length = (result.Data[3] << 24 | result.Data[2] << 16 | result.Data[1] << 8 | result.Data[0]) + 256;
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(crcpack, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }
            // This reports one step past the loop's last value, so the two size-prefixed blocks
            // account for the two extra steps.
            crcpack.DataThree = result.Data;
            Pencent?.Invoke(per + perValue, true);
            var testcrcpack = new PackageRequestV3()
            {
                Length = 256,
                ScanboardAddr = 0x09000000
            };
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(testcrcpack, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }

            testcrcpack.Length = (result.Data[3] << 24 | result.Data[2] << 16 | result.Data[1] << 8 | result.Data[0]) + 256;
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(testcrcpack, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }
            // The checksum is a 16-bit sum of every reply byte starting from 0x5555, wrapping on
            // overflow. For example, reply bytes 01 02 give 0x5558, which is appended as 58 55.
            ushort crc = 0x5555;
            foreach (var chr in result.Data)
            {
                crc += chr;
            }

            int len;//数据长度:
            // The buffer is sized from the requested Length plus two, so the reply must fit in the
            // first Length bytes for CopyTo to succeed. Length then grows by two to cover the
            // checksum bytes.
            len = testcrcpack.Length + 2; //数组长度
            Byte[] readbytes = new byte[len]; //创建长度为len的数组

            result.Data.CopyTo(readbytes, 0);  //复制数据
            readbytes[len - 2] = (Byte)crc;//放置低位
            readbytes[len - 1] = (Byte)(crc >> 8);//放置高位

            testcrcpack.Length = len;
            testcrcpack.DataThree = readbytes;

            // The two fixed blocks are read once at their preset lengths, with no size header and
            // no checksum.
            var testcrcpack1 = new PackageRequestV3()
            {
                Length = 8192,
                ScanboardAddr = 0x19000000
            };
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(testcrcpack1, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }
            testcrcpack1.DataThree = result.Data;

            var testcrcpack2 = new PackageRequestV3()
            {
                Length = 1024 * 25,
                ScanboardAddr = 0x20000000
            };
            result = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(testcrcpack2, false, equipment);
            if (result.State != PackageResult.RESULT_OK)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }
            testcrcpack2.DataThree = result.Data;
            Pencent?.Invoke(100, true);
            ThreadNewUtils.Delay(100, 20);
            Pencent?.Invoke(101, true);
            // Final order: the checksummed block, a command carrying ModelId as two little-endian
            // bytes, the size-prefixed block, and a second ModelId command. Next come each fixed
            // block followed by a one-byte 05 command, then the reload commands 0x1000080 and
            // 0x100000B that BrushData waits on. Last are the configured blocks and the
            // single-write lines from the file. BrushData sends them in this order.
            List<IPackage> finalpackages = new List<IPackage>();
            finalpackages.Add(testcrcpack);
            finalpackages.Add(new PackageRequestV3() { DataThree = new byte[] { (byte)equipment.ModelId, (byte)(equipment.ModelId >> 8) }, ScanboardAddr = 0x1000082, Timeout = 20000, AfterTimeout = 2000 });
            finalpackages.Add(crcpack);
            finalpackages.Add(new PackageRequestV3() { DataThree = new byte[] { (byte)equipment.ModelId, (byte)(equipment.ModelId >> 8) }, ScanboardAddr = 0x100000C, Timeout = 40000, AfterTimeout = 2000 });
            finalpackages.Add(testcrcpack2);
            finalpackages.Add(new PackageRequestV3() { DataThree = new byte[] { 0x05 }, ScanboardAddr = 0x10000A2, Timeout = 10000, AfterTimeout = 2000 });
            finalpackages.Add(testcrcpack1);
            finalpackages.Add(new PackageRequestV3() { DataThree = new byte[] { 0x05 }, ScanboardAddr = 0x1000089, Timeout = 10000, AfterTimeout = 2000 });
            finalpackages.Add(new PackageRequestV3() { DataThree = new byte[1], ScanboardAddr = 0x1000080, Timeout = 40000, AfterTimeout = 2000 });
            finalpackages.Add(new PackageRequestV3() { DataThree = new byte[1], ScanboardAddr = 0x100000B, Timeout = 20000, AfterTimeout = 2000 });
            finalpackages.AddRange(packages.Item1);
            finalpackages.AddRange(packages.Item2);
            return finalpackages;
        }

        //计算数据长度简化方案
        public void CalcPkgLength(byte[] data, List<IPackage> packages)
        {
            if (data == null)
            {
                return;
            }
            foreach (var item in packages)
            {
                var pkg = item as PackageRequestV3;
                if (pkg == null)
                {
                    return;
                }
                if (pkg.ScanboardAddr == 0x03000000)
                {
                    // Twice a little-endian word: bytes 29 and 30 holding 40 01 give 0x140 = 320,
                    // so Length becomes 640.
                    pkg.Length = ((data[29] | (data[30] << 8)) * 2);
                }
                // Only a zero high nibble of byte 33 sets 4096; otherwise the length from V3.txt
                // stays.
                if (pkg.ScanboardAddr == 0x03004000)
                {
                    //亮度低16级
                    if (((data[33]) >> 4) == 0)
                    {
                        //16384/4
                        pkg.Length = 4096;
                    }
                }
                // The product is multiplied by 4 when bit 0x10 of byte 251 is set and by 2
                // otherwise. For example, data[34] = 2, word 31-32 = 3 and data[13] = 4 give 96 or
                // 48.
                if (pkg.ScanboardAddr == 0x04000000)
                {
                    //读取平滑等级
                    if ((data[251] & 0x10) == 0x10)
                    {
                        //平滑等级*ic数*ic芯片数量*8/2 为读取的长度。
                        pkg.Length = (data[34] * ((data[31] | (data[32] << 8))) * data[13] * 8 / 2);
                    }
                    else
                    {
                        pkg.Length = (data[34] * ((data[31] | (data[32] << 8))) * data[13] * 4 / 2);
                    }
                }
                if (pkg.ScanboardAddr == 0x2C000000)
                {
                    int wordWidth = data[23] | data[24] << 8;
                    int wordHeight = data[25] | data[26] << 8;
                    pkg.Length = (wordWidth * wordHeight * 8 / 2);
                    // Integer division is used throughout. For a 64 by 32 area (2048), 32768 /
                    // 0xFFFF is 0, and 32768 / 0xFF is 128, times 0.3 gives 38. So SleepTime is 38
                    // / 4 = 9, and Length is 8192.
                    pkg.SleepTime = (wordWidth * wordHeight * 16 / 0xFFFF * 380 + (int)(wordWidth * wordHeight * 16 / 0xFF * 0.3)) / 4;
                }
            }
        }
        /// <summary>
        /// 读取配置文件
        /// </summary>
        /// <returns></returns>
        private (List<IPackage> /*读写过程*/, List<IPackage> /*单读过程*/) ReadConfigFile()
        {
            // Each line is tab-separated: a hex address and a hex length. Lines with more fields
            // also hold decimal sleep, timeout and after-timeout values plus space-separated hex
            // bytes, and they go to the second list as data ready to send. Any parse or IO error
            // returns (null, null) with no message. This includes a blank line or a line with
            // three to five fields.
            string filename = Path.Combine(ApplicationConstants.FormatBrushFolderPath, "V3.txt");
            List<IPackage> packet = new List<IPackage>();
            List<IPackage> singlelyPackets = new List<IPackage>();
            try
            {
                var data = File.ReadAllLines(filename);
                for (int i = 0; i < data.Length; i++)
                {
                    var strtemp = data[i].Split('\t');
                    var pkg = new PackageRequestV3();
                    pkg.ScanboardAddr = uint.Parse(strtemp[0], System.Globalization.NumberStyles.HexNumber);
                    pkg.Length = int.Parse(strtemp[1], System.Globalization.NumberStyles.HexNumber);
                    if (strtemp.Length > 2)
                    {
                        pkg.SleepTime = int.Parse(strtemp[2]);
                        pkg.Timeout = int.Parse(strtemp[3]);
                        pkg.AfterTimeout = int.Parse(strtemp[4]);
                        var strdata = strtemp[5].Split(' ');
                        var byteData = new byte[strdata.Length];
                        for (int j = 0; j < strdata.Length; j++)
                        {
                            byteData[j] = byte.Parse(strdata[j], System.Globalization.NumberStyles.HexNumber);
                        }
                        pkg.DataThree = byteData;
                        singlelyPackets.Add(pkg);
                    }
                    else
                    {
                        packet.Add(pkg);
                    }
                }
            }
            catch
            {
                return (null, null);
            }

            return (packet, singlelyPackets);
        }
        /// <summary>
        /// Builds a plain request. Length is not set, and ScanBoardIndex stays 0 unless passed.
        /// </summary>
        private PackageRequestV3 GetPackage(byte[] data, uint tag, int sleepTime = 0, int timeout = 0, int afterTimeOut = 0, int scanboardindex = 0)
        {
            return new PackageRequestV3()
            {
                DataThree = data,
                ScanboardAddr = tag,
                Timeout = timeout,
                SleepTime = sleepTime,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeOut
            };
        }
        /// <summary>
        /// Sets the same fields as GetPackage, then replaces DataThree with the page that
        /// BinOperate builds from a list holding only this package.
        /// </summary>
        private PackageRequestV3 GetBinPackage(byte[] data, uint tag, int sleepTime = 0, int timeout = 0, int afterTimeOut = 0, int scanboardindex = 0)
        {
            PackageRequestV3 InputPackage = new PackageRequestV3()
            {
                DataThree = data,
                ScanboardAddr = tag,
                Timeout = timeout,
                SleepTime = sleepTime,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeOut
            };
            InputPackage.DataThree = new BinOperate().GetBinPage(new List<PackageRequestV3>() { InputPackage });
            return InputPackage;
        }
        /// <summary>
        /// Overwrites DataThree on the given package itself, which is why BrushData passes a copy.
        /// </summary>
        private PackageRequestV3 GetBinPackage(PackageRequestV3 pkg)
        {
            pkg.DataThree = new BinOperate().GetBinPage(new List<PackageRequestV3>() { pkg });
            return pkg;
        }
    }
}
