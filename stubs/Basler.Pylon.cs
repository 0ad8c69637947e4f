// Stand-in for Basler's camera SDK, Basler.Pylon: the members that CameraAPI.Basler calls,
// working over the emulated Basler cameras of Stubs.EmulatedCameras.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Stubs;

namespace Basler.Pylon
{
    public enum TimeoutHandling { Return, ThrowException }
    public enum IntegerValueCorrection { Nearest }

    public static class CameraInfoKey
    {
        public const string DeviceType = "DeviceType", SerialNumber = "SerialNumber", VendorName = "VendorName",
            ModelName = "ModelName", DeviceIpAddress = "DeviceIpAddress", SubnetMask = "SubnetMask",
            DefaultGateway = "DefaultGateway";
    }

    /// <summary>
    /// What enumeration tells of one camera; a key the camera lacks throws.
    /// </summary>
    public interface ICameraInfo
    {
        string this[string key] { get; }
    }

    public static class CameraFinder
    {
        public static List<ICameraInfo> Enumerate()
        {
            return EmulatedCameras.All.Where(device => device.Vendor == "Basler" && device.Plugged)
                .Select(device => (ICameraInfo)new CameraInfo(device)).ToList();
        }

        sealed class CameraInfo : ICameraInfo
        {
            readonly Dictionary<string, string> values = new Dictionary<string, string>();

            public CameraInfo(EmulatedCamera device)
            {
                values[CameraInfoKey.DeviceType] = "Basler" + (device.Transport == "USB" ? "Usb" : device.Transport);
                values[CameraInfoKey.SerialNumber] = device.Serial;
                values[CameraInfoKey.VendorName] = device.Vendor;
                values[CameraInfoKey.ModelName] = device.Model;
                if (device.Transport == "GigE")
                {
                    values[CameraInfoKey.DeviceIpAddress] = device.Address;
                    values[CameraInfoKey.SubnetMask] = device.Subnet;
                    values[CameraInfoKey.DefaultGateway] = device.Gateway;
                }
            }

            public string this[string key] => values[key];
        }
    }

    public class IntegerName
    {
        public IntegerName(string name) { Name = name; }
        public string Name { get; }
    }

    public class FloatName
    {
        public FloatName(string name) { Name = name; }
        public string Name { get; }
    }

    public class EnumName
    {
        public EnumName(string name) { Name = name; }
        public string Name { get; }
    }

    public sealed class PixelFormatName : EnumName
    {
        public PixelFormatName() : base("PixelFormat") { }
        public string Mono8 => "Mono8";
    }

    public static class PLCamera
    {
        public static readonly IntegerName Width = new IntegerName("Width"), Height = new IntegerName("Height"),
            OffsetX = new IntegerName("OffsetX"), OffsetY = new IntegerName("OffsetY");
    }

    public static class PLGigECamera
    {
        public static readonly PixelFormatName PixelFormat = new PixelFormatName();
        public static readonly IntegerName BlackLevelRaw = new IntegerName("BlackLevelRaw"), GainRaw = new IntegerName("GainRaw");
        public static readonly FloatName ExposureTimeAbs = new FloatName("ExposureTimeAbs");
    }

    public static class PLUsbCamera
    {
        public static readonly PixelFormatName PixelFormat = new PixelFormatName();
        public static readonly FloatName BlackLevel = new FloatName("BlackLevel"), Gain = new FloatName("Gain"),
            ExposureTime = new FloatName("ExposureTime");
    }

    public static class PLTransportLayer
    {
        public static readonly IntegerName HeartbeatTimeout = new IntegerName("HeartbeatTimeout");
    }

    /// <summary>
    /// Turns a camera that has just opened to software trigger.
    /// </summary>
    public static class Configuration
    {
        public static void SoftwareTrigger(object sender, EventArgs e)
        {
            var device = ((Camera)sender).Device;
            device.SetEnum("TriggerMode", "On");
            device.SetEnum("TriggerSource", "Software");
        }
    }

    public interface IIntegerParameter
    {
        long GetValue();
        void SetValue(long value);
        bool TrySetValue(long value, IntegerValueCorrection correction);
        long GetMinimum();
        long GetMaximum();
        long GetIncrement();
    }

    public interface IFloatParameter
    {
        double GetValue();
        void SetValue(double value);
        double GetMinimum();
        double GetMaximum();
    }

    public interface IEnumParameter
    {
        void SetValue(string value);
    }

    /// <summary>
    /// The camera's features by name; null where the camera lacks the feature.
    /// </summary>
    public sealed class ParameterCollection
    {
        readonly Camera camera;

        internal ParameterCollection(Camera camera) { this.camera = camera; }

        public IIntegerParameter this[IntegerName name] => camera.Device.Has(name.Name, false) ? new Parameter(camera, name.Name) : null;

        public IFloatParameter this[FloatName name] => camera.Device.Has(name.Name, true) ? new Parameter(camera, name.Name) : null;

        public IEnumParameter this[EnumName name] => camera.Device.HasEnum(name.Name) ? new Parameter(camera, name.Name) : null;

        /// <summary>
        /// Reads and writes go to the camera, and fail while it is not connected.
        /// </summary>
        sealed class Parameter : IIntegerParameter, IFloatParameter, IEnumParameter
        {
            readonly Camera camera;
            readonly string name;

            public Parameter(Camera camera, string name)
            {
                this.camera = camera;
                this.name = name;
            }

            EmulatedCamera Device => camera.Connected;

            long IIntegerParameter.GetValue() => (long)Device.Get(name);
            void IIntegerParameter.SetValue(long value) => Set(value);
            long IIntegerParameter.GetMinimum() => (long)Device.Range(name).Min;
            long IIntegerParameter.GetMaximum() => (long)Device.Range(name).Max;
            /// <summary>
            /// This stub always reports an increment of 1, whereas Pylon returns the camera
            /// feature's own step, which can be larger.
            /// </summary>
            long IIntegerParameter.GetIncrement() => 1;

            /// <summary>
            /// Sets the allowed value nearest to the one given.
            /// </summary>
            bool IIntegerParameter.TrySetValue(long value, IntegerValueCorrection correction)
            {
                // The correction argument is ignored here. The value is only clamped to the
                // current range, with none of the rounding to a valid increment that Pylon's
                // Nearest correction performs.
                var (min, max) = Device.Range(name);
                return Device.Set(name, Math.Clamp(value, min, max));
            }

            double IFloatParameter.GetValue() => Device.Get(name);
            void IFloatParameter.SetValue(double value) => Set(value);
            double IFloatParameter.GetMinimum() => Device.Range(name).Min;
            double IFloatParameter.GetMaximum() => Device.Range(name).Max;

            void IEnumParameter.SetValue(string value)
            {
                if (!Device.SetEnum(name, value)) throw new ArgumentException($"{name} has no entry {value}.");
            }

            void Set(double value)
            {
                if (!Device.Set(name, value)) throw new ArgumentOutOfRangeException(name, value, $"{name} cannot take this value now.");
            }
        }
    }

    public interface IGrabResult : IDisposable
    {
        bool GrabSucceeded { get; }
        int Width { get; }
        int Height { get; }
        IntPtr PixelDataPointer { get; }
    }

    public interface IStreamGrabber
    {
        bool IsGrabbing { get; }
        void Start();
        void Stop();
        IGrabResult RetrieveResult(int timeoutMs, TimeoutHandling timeoutHandling);
    }

    public interface ICamera : IDisposable
    {
        event EventHandler<EventArgs> CameraOpened;
        event EventHandler<EventArgs> ConnectionLost;
        bool IsConnected { get; }
        ParameterCollection Parameters { get; }
        IStreamGrabber StreamGrabber { get; }
        ICamera Open();
        void Close();
        bool WaitForFrameTriggerReady(int timeoutMs, TimeoutHandling timeoutHandling);
        void ExecuteSoftwareTrigger();
    }

    /// <summary>
    /// One camera, found by serial number. Opening fails while it is unplugged or open elsewhere;
    /// unplugging it drops the connection and raises ConnectionLost on another thread.
    /// </summary>
    public class Camera : ICamera
    {
        bool open;

        public Camera(string serialNumber)
        {
            Device = EmulatedCameras.All.FirstOrDefault(device => device.Vendor == "Basler" && device.Serial == serialNumber)
                ?? throw new ArgumentException($"No camera has the serial number {serialNumber}.");
            Parameters = new ParameterCollection(this);
            StreamGrabber = new Grabber(this);
        }

        internal EmulatedCamera Device { get; }

        internal EmulatedCamera Connected => IsConnected ? Device : throw new InvalidOperationException("The camera is not connected.");

        public event EventHandler<EventArgs> CameraOpened;
        public event EventHandler<EventArgs> ConnectionLost;

        public bool IsConnected => open && Device.Plugged;
        public ParameterCollection Parameters { get; }
        public IStreamGrabber StreamGrabber { get; }

        public ICamera Open()
        {
            if (!open)
            {
                Device.Connect(Lost);
                open = true;
                CameraOpened?.Invoke(this, EventArgs.Empty);
            }
            return this;
        }

        public void Close()
        {
            open = false;
            Device.Disconnect(Lost);
        }

        public void Dispose() => Close();

        void Lost()
        {
            open = false;
            new Thread(() => ConnectionLost?.Invoke(this, EventArgs.Empty)) { IsBackground = true }.Start();
        }

        public bool WaitForFrameTriggerReady(int timeoutMs, TimeoutHandling timeoutHandling)
        {
            // This stub only waits for grabbing to have started, whereas Pylon waits for the
            // camera to report that it is ready for a frame trigger.
            if (Connected.WaitUntilGrabbing(timeoutMs)) return true;
            if (timeoutHandling == TimeoutHandling.ThrowException) throw new TimeoutException("The camera is not ready for a trigger.");
            return false;
        }

        public void ExecuteSoftwareTrigger() => Connected.Trigger();

        sealed class Grabber : IStreamGrabber
        {
            readonly Camera camera;

            public Grabber(Camera camera) { this.camera = camera; }

            public bool IsGrabbing => camera.IsConnected && camera.Device.Grabbing;
            public void Start() => camera.Connected.StartGrabbing();
            public void Stop() => camera.Connected.StopGrabbing();

            public IGrabResult RetrieveResult(int timeoutMs, TimeoutHandling timeoutHandling)
            {
                var frame = camera.Connected.Retrieve(timeoutMs);
                if (frame != null) return new GrabResult(frame);
                if (timeoutHandling == TimeoutHandling.ThrowException) throw new TimeoutException("No frame came in time.");
                return null;
            }
        }

        sealed class GrabResult : IGrabResult
        {
            readonly Frame frame;

            public GrabResult(Frame frame) { this.frame = frame; }

            /// <summary>
            /// Always true in this stub, because a result exists only when a frame arrived; Pylon
            /// reports false for a grab that failed.
            /// </summary>
            public bool GrabSucceeded => true;
            public int Width => frame.Width;
            public int Height => frame.Height;
            public IntPtr PixelDataPointer => System.Runtime.InteropServices.Marshal.UnsafeAddrOfPinnedArrayElement(frame.Pixels, 0);
            /// <summary>
            /// Does nothing here; in Pylon, disposing a grab result hands its buffer back to the
            /// stream grabber for reuse.
            /// </summary>
            public void Dispose() { }
        }
    }
}
