// LibUsbDotNet 的替身：NuGet 上没有 LibUsbDotNet，也没有做 libusb 工作的包。
// 这里只有 src/ 用到的类型和成员，没有 USB 后端：设备列表始终为空，OpenUsbDevice 找不到设备。
// Stand-in for the LibUsbDotNet package (not served by NuGet here): only the types and members
// that src/ names, with no USB backend, so its device lists are empty and OpenUsbDevice finds nothing.
namespace LibUsbDotNet
{
    using LibUsbDotNet.Main;

    public abstract class UsbDevice
    {
        public static UsbRegDeviceList AllDevices
        {
            get { return new UsbRegDeviceList(); }
        }

        public static UsbRegDeviceList AllLibUsbDevices
        {
            get { return new UsbRegDeviceList(); }
        }

        public static string LastErrorString
        {
            get { return "no USB backend"; }
        }

        /// <summary>
        /// Always null here, even for an attached device, since there is no backend and the
        /// finder's IDs are ignored; LibUsbDotNet opens the matching device.
        /// </summary>
        public static UsbDevice OpenUsbDevice(UsbDeviceFinder finder)
        {
            return null;
        }

        public abstract UsbEndpointWriter OpenEndpointWriter(WriteEndpointID endpointId, EndpointType endpointType = EndpointType.Bulk);

        public abstract UsbEndpointReader OpenEndpointReader(ReadEndpointID endpointId, int readBufferSize, EndpointType endpointType);
    }

    public interface IUsbDevice
    {
        bool SetConfiguration(byte config);

        bool ClaimInterface(int interfaceId);
    }

    public abstract class UsbEndpointWriter
    {
        public abstract ErrorCode Write(byte[] buffer, int timeout, out int transferLength);

        public abstract void Dispose();
    }

    public abstract class UsbEndpointReader
    {
        public abstract void Dispose();
    }
}

namespace LibUsbDotNet.Main
{
    public enum WriteEndpointID
    {
        Ep01 = 0x01
    }

    public enum ReadEndpointID
    {
        Ep01 = 0x81
    }

    public enum EndpointType
    {
        Control,
        Bulk,
        Interrupt
    }

    public enum ErrorCode
    {
        Ok
    }

    public class UsbDeviceFinder
    {
        public UsbDeviceFinder(int vid, int pid)
        {
        }
    }

    public class UsbRegistry
    {
    }

    //没有USB后端，列表始终为空
    public class UsbRegDeviceList
    {
        public int Count
        {
            get { return 0; }
        }

        public UsbRegistry Find(UsbDeviceFinder finder)
        {
            return null;
        }

        public UsbRegDeviceList FindAll(UsbDeviceFinder finder)
        {
            return new UsbRegDeviceList();
        }
    }
}

namespace LibUsbDotNet.DeviceNotify
{
    public interface IDeviceNotifier
    {
    }

    public class DeviceNotifyEventArgs
    {
    }

    public static class DeviceNotifier
    {
        //没有USB后端，不会有插拔通知
        public static IDeviceNotifier OpenDeviceNotifier()
        {
            // Gives null, where LibUsbDotNet returns a notifier object that raises an event on
            // plug and unplug.
            return null;
        }
    }
}
