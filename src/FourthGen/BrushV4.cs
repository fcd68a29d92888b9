/*
 * Copies a scan-board parameter set from one device to others. ReadConfigFile parses V4.txt into
 * two lists: tags to read from a device, and fixed packages whose bytes come from the file.
 * ReadData fills the first list from a source device and appends the fixed ones. Either BrushData
 * overload then sends each package to the target equipment, stopping at the first failure. On
 * success it posts a broadcast cabinet state to the first selected device. Progress goes through a
 * callback where 101 marks the end and the bool tells success.
 */
using Controls.MessageBox;
using FourthGenProtocolLib;
using ProtocalLibComomon;
using ScanBoardAccessor;
using ScanBoardAccessor.Reponse;
using ScanBoardAccessor.Request;
using SI.ControllerMode.Equipment;
using SI.ControllerMode.Helper;
using SI.ControllerMode.Status;
using SI.ControllerNetworkLayer;
using Singleton;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Nova.DMLayer.Common;
using Nova.SampleFrameWork.Common;
using Nova.SampleFrameWork.Utilities;

namespace FormatBrush.FourthGen
{
    public class BrushV4 : AbstractService<BrushV4>, IFormatBrush
    {
        /// <summary>
        /// Sends an already-read package list with progress reporting. Every failure path shows an
        /// error box, reports 101 with false and returns false.
        /// </summary>
        public bool BrushData(List<IPackage> packages, List<AbstractEquipment> equipments, bool isBroadCast, Action<double, bool> Pencent)
        {
            try
            {

                double temp = 0;
                // Each package is worth an equal share of 100, so four packages give steps of 25.
                // The first share is reported before any send.
                double gap = 100.0 / packages.Count();
                Pencent?.Invoke(gap, true);
                PackageResult state = PackageResult.NoSendData;
                // Tags 0xa0 and 0x37 are looked up first because bytes in them decide whether tags
                // 0xa3 and 0x2e are sent later. The cast assumes every package is a
                // PackageRequestV4.
                PackageRequestV4 ScanboardConfig = (PackageRequestV4)packages.Find(r => ((PackageRequestV4)r).TagAddr == 0xa0);
                PackageRequestV4 LightGammaScanboardConfig = (PackageRequestV4)packages.Find(r => ((PackageRequestV4)r).TagAddr == 0x37);
                bool isSsConfigData = false;
                bool isLightGamma = false;
                if (ScanboardConfig != null)
                {
                    isSsConfigData = ScanboardConfig.DataFour[0x52] == 3;
                }
                if (LightGammaScanboardConfig != null)
                {                    
                    isLightGamma= LightGammaScanboardConfig.DataFour[0x34e] == 5;
                }
                foreach (var package in packages)
                {
                    // Progress advances before the skip checks, so skipped packages still count.
                    // Float rounding past 100 is clamped to 99, while an exact 100 passes through.
                    temp += gap;
                    if (temp > 100)
                        temp = 99;
                    Pencent?.Invoke(temp, true);
                    PackageRequestV4 package_v4 = (PackageRequestV4)package;
                    if (package_v4.TagAddr == 0xa3 && !isSsConfigData )
                        continue;
                    else if (package_v4.TagAddr == 0x2e)
                    {
                        if(!isLightGamma)
                        {
                            continue;
                        }
                        // Two 16-bit little-endian values are read from the 0xa0 package, at
                        // offsets 0x17–0x18 and 0x19–0x1a.
                        int l_x = ScanboardConfig.DataFour[0x17] | (ScanboardConfig.DataFour[0x18]<<8);
                        int l_y = ScanboardConfig.DataFour[0x19] | (ScanboardConfig.DataFour[0x1a]<<8);
                        // The arithmetic is integer except for the 0.3 factor. For 256 by 256 the
                        // product is 65536, and 16 times that is 1048576. Then 1048576/65535 gives
                        // 16, and 16 times 380 gives 6080. Next 1048576/255 gives 4112, and 4112
                        // times 0.3 truncates to 1233. The sum 7313 divided by 4 gives 1828.
                        package_v4.SleepTime = ((l_x * l_y) * 16 / 65535 * 380 + ((int)((l_x * l_y) * 16 / 255 * 0.3))) / 4;
                        //设置等待时间
                    }
                    // Each send uses a 30000 timeout, and any result other than Success aborts the
                    // remaining packages.
                    state = SendScanBoardParameters.Instance.Accessor.SendData(package, false, equipments, isBroadCast, 30000);
                    if (state != PackageResult.Success)
                    {
                        NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", state), NovaMessageBoxImage.Error);
                        Pencent?.Invoke(101, false);
                        return false;
                    }
                }
                // This runs only after all packages were sent. It uses the first selected device's
                // IP, so an empty selection throws into the general handler below.
                XxControllerCabinetController.Instance.MxPostCabinetStateOp(SelectedEquipmentManager.Instance.SelectedEquipmentList[0].IpAddress, (uint)CarbinetMode.Broadcast);

            }
            catch (ReadWriteException)
            {
                NovaMessageBox.Show("格式刷参数失败", NovaMessageBoxImage.Error);
                Pencent?.Invoke(101, false);
                return false;
            }
            catch (Exception)
            {
                NovaMessageBox.Show("格式刷参数失败", NovaMessageBoxImage.Error);
                Pencent?.Invoke(101, false);
                return false;
            }
            // Success is reported as 100, then after the delay as 101 with true.
            Pencent?.Invoke(100, true);
            ThreadNewUtils.Delay(100, 20);
            Pencent?.Invoke(101, true);
            return true;
        }

        /// <summary>
        /// Reads the source device's full set and sends it in one step, with no progress callback.
        /// Errors are shown to the user rather than thrown.
        /// </summary>
        public bool BrushData(AbstractEquipment SourceEquipment, List<AbstractEquipment> equipments, bool isBroadCast)
        {
            try
            {
                List<IPackage> packages = ReadData(SourceEquipment, null);
                PackageResult state = PackageResult.NoSendData;

                foreach (var package in packages)
                {
                    state = SendScanBoardParameters.Instance.Accessor.SendData(package, false, equipments, isBroadCast, 30000);
                    if (state != PackageResult.Success)
                    {
                        NovaMessageBox.Show(string.Format("格式刷参数失败,{0}", state), NovaMessageBoxImage.Error);
                        return false;
                    }
                }
                XxControllerCabinetController.Instance.MxPostCabinetStateOp(SelectedEquipmentManager.Instance.SelectedEquipmentList[0].IpAddress, (uint)CarbinetMode.Broadcast);

            }
            catch (ReadWriteException ex)
            {
                NovaMessageBox.Show($"格式刷参数失败,{ex.State}", NovaMessageBoxImage.Error);
                return false;
            }
            catch (Exception ex)
            {
                NovaMessageBox.Show("格式刷参数失败," + ex.Message, NovaMessageBoxImage.Information);
                return false;
            }


            return true;
        }

        /// <summary>
        /// Returns null if the config file cannot be parsed or any read fails. In both cases it
        /// reports 100, then 101, with false.
        /// </summary>
        public List<IPackage> ReadData(AbstractEquipment equipment, Action<double, bool> Pencent)
        {

            var tuplePackageRequest = this.ReadConfigFile();
            if (tuplePackageRequest.Item1 == null)
            {
                Pencent?.Invoke(100, false);
                ThreadNewUtils.Delay(100, 20);
                Pencent?.Invoke(101, false);
                return null;
            }

            // The progress share is based only on the tags that need reading; the fixed packages
            // are not counted.
            double gap = 100.0 / tuplePackageRequest.Item1.Count;
            int index = 1;
            foreach (var package in tuplePackageRequest.Item1)
            {
                var tuple = ScanBoardAccessor.SendScanBoardParameters.Instance.Accessor.ReadData(package, false, equipment);
                if (tuple.State == PackageResult.Success)
                {
                    // Each read's data replaces the package's DataFour, so the same objects later
                    // carry the source device's values.
                    Pencent?.Invoke(gap * index++, true);
                    ((PackageRequestV4)package).DataFour = tuple.Data;
                }
                else
                {
                    // 失败认为读数据完成
                    Pencent?.Invoke(100, false);
                    ThreadNewUtils.Delay(100, 20);
                    Pencent?.Invoke(101, false);
                    return null;
                }
            }


            // The fixed packages go after the read ones, so senders send them last.
            tuplePackageRequest.Item1.AddRange(tuplePackageRequest.Item2);

            Pencent?.Invoke(100, true);
            ThreadNewUtils.Delay(100, 20);
            Pencent?.Invoke(101, true);
            return tuplePackageRequest.Item1;
        }




        /// <summary>
        /// Returns fresh lists on each call. Any I/O or parse error, including an empty line or a
        /// line with 3 to 6 fields, rejects the whole file as (null, null).
        /// </summary>
        private (List<IPackage>, List<IPackage>) ReadConfigFile()
        {
            var fileName = Path.Combine(ApplicationConstants.FormatBrushFolderPath, "V4.txt");
            List<IPackage> packages = new List<IPackage>();
            List<IPackage> fixedPackages = new List<IPackage>();
            try
            {
                string[] configLines = File.ReadAllLines(fileName);
                for (int i = 0; i < configLines.Length; i++)
                {
                    // Fields are tab-separated. The tag, length and offset are hex, while the
                    // sleep, timeout and after-timeout values are decimal.
                    var configLine = configLines[i].Split('\t');
                    PackageRequestV4 packageRequest = new PackageRequestV4()
                    {
                        TagAddr = uint.Parse(configLine[0], NumberStyles.HexNumber),
                        Length = int.Parse(configLine[1], NumberStyles.HexNumber)
                    };

                    // A line with only a tag and a length names data to read from a device. Longer
                    // lines carry their own data and go to the fixed list.
                    if (configLine.Length > 2)
                    {
                        packageRequest.Offset = int.Parse(configLine[2], NumberStyles.HexNumber);
                        packageRequest.SleepTime = int.Parse(configLine[3]);
                        packageRequest.Timeout = int.Parse(configLine[4]);
                        packageRequest.AfterTimeout = int.Parse(configLine[5]);


                        // The seventh field holds the package bytes as space-separated hex pairs.
                        var dataStrings = configLine[6].Split(' ');
                        byte[] datas = new byte[dataStrings.Length];
                        for (int index = 0; index < dataStrings.Length; index++)
                        {
                            datas[index] = byte.Parse(dataStrings[index], NumberStyles.HexNumber);
                        }
                        packageRequest.DataFour = datas;
                        fixedPackages.Add(packageRequest);
                    }
                    else
                    {
                        packages.Add(packageRequest);
                    }
                }
            }
            catch
            { return (null, null); }
            return (packages, fixedPackages);
        }


        /// <summary>
        /// Builds a PackageRequestV4 from explicit values. Timing, type and board index default to
        /// 0.
        /// </summary>
        PackageRequestV4 GetPackage(byte[] data, uint tag, int offset, int sleepTime = 0, int timeout = 0, int afterTimeout = 0, int type = 0, int scanboardindex = 0)
        {
            return new PackageRequestV4()
            {
                DataFour = data,
                TagAddr = tag,
                Offset = offset,
                Timeout = timeout,
                SleepTime = sleepTime,
                Type = type,
                ScanBoardIndex = scanboardindex,
                AfterTimeout = afterTimeout
            };
        }
    }
}
