// HidLibrary 的替代实现：NuGet 上没有 HidLibrary，这里只写 src/ 调用到的成员，
// HID 的实际读写交给 HidSharp 完成。
// Replacement for the HidLibrary package (not served by NuGet here): only the members that
// src/ calls, handing the real HID work on to HidSharp.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace HidLibrary
{
    public static class HidDevices
    {
        //列出指定VID，且PID为其中之一的HID设备
        public static IEnumerable<HidDevice> Enumerate(int vendorId, params int[] productIds)
        {
            return HidSharp.DeviceList.Local.GetHidDevices()
                .Where(device => device.VendorID == vendorId && productIds.Contains(device.ProductID))
                .Select(device => new HidDevice(device));
        }
    }

    public class HidDevice : IDisposable
    {
        private readonly HidSharp.HidDevice device;
        private HidSharp.HidStream stream;

        internal HidDevice(HidSharp.HidDevice device)
        {
            this.device = device;
        }

        public string DevicePath
        {
            get { return device.DevicePath; }
        }

        //设备路径仍在系统的HID设备中
        public bool IsConnected
        {
            get { return HidSharp.DeviceList.Local.GetHidDevices().Any(d => d.DevicePath == DevicePath); }
        }

        public bool IsOpen
        {
            get { return stream != null; }
        }

        public void OpenDevice()
        {
            if (!IsOpen)
            {
                stream = device.Open();
            }
        }

        public void CloseDevice()
        {
            if (IsOpen)
            {
                stream.Close();
                stream = null;
            }
        }

        public void Dispose()
        {
            CloseDevice();
        }

        //data[0] 为报告ID，按设备的输出报告长度补零或截断
        public bool Write(byte[] data)
        {
            byte[] report = new byte[device.GetMaxOutputReportLength()];
            Array.Copy(data, report, Math.Min(data.Length, report.Length));
            try
            {
                stream.Write(report);
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is TimeoutException)
            {
                return false;
            }
        }

        //读取一帧输入报告（[0] 为报告ID），超时返回空数组
        public HidDeviceData Read(int timeout)
        {
            byte[] report = new byte[device.GetMaxInputReportLength()];
            stream.ReadTimeout = timeout;
            try
            {
                int count = stream.Read(report, 0, report.Length);
                Array.Resize(ref report, count);
            }
            catch (TimeoutException)
            {
                report = new byte[0];
            }
            return new HidDeviceData(report);
        }
    }

    /// <summary>
    /// Only Data is kept here, while HidLibrary's HidDeviceData also carries a read Status, so in
    /// this stub a read timeout shows up only as an empty Data array.
    /// </summary>
    public class HidDeviceData
    {
        public HidDeviceData(byte[] data)
        {
            Data = data;
        }

        public byte[] Data { get; private set; }
    }
}
