// Stand-in for the host's plug-in contract, Cognex.Designer.AlignPlus.CameraAPI.Common: the
// factory each plug-in gives the host, the camera descriptions it lists, and the ROI base class.
using System.Collections.Generic;
using Cognex.VisionPro;

namespace Cognex.Designer.AlignPlus.CameraAPI.Common
{
    public enum CameraDeviceType { Any, GigE, USB3, CameraLink }

    /// <summary>
    /// Lists the cameras of one maker and opens one as an acquisition FIFO.
    /// </summary>
    public abstract class AcqFifoFactory
    {
        public abstract string Manufacturer { get; }
        public abstract ICogAcqFifoEx CreateCogAcqFifo(CameraInfo deviceInfo);
        public abstract List<CameraInfo> EnumerateCameraDevices(CameraDeviceType type = CameraDeviceType.Any);
    }

    public abstract class CameraInfo
    {
        protected CameraInfo(CameraDeviceType type, string serialNumber)
        {
            Type = type;
            SerialNumber = serialNumber;
        }

        public CameraDeviceType Type { get; }
        public string SerialNumber { get; set; }
        public string Manufacturer { get; set; }
        public string Model { get; set; }
        public string Version { get; set; }
        /// <summary>What the plug-in keeps to open the camera again.</summary>
        public object Data { get; set; }
    }

    public class CameraGigEInfo : CameraInfo
    {
        public CameraGigEInfo(string ipAddr, string serialNumber) : base(CameraDeviceType.GigE, serialNumber)
        {
            IpAddr = ipAddr;
        }

        public string IpAddr { get; set; }
        public string Subnet { get; set; }
        public string Gateway { get; set; }
    }

    public class CameraUSB3Info : CameraInfo
    {
        public CameraUSB3Info(string serialNumber) : base(CameraDeviceType.USB3, serialNumber)
        {
        }
    }

    public class CameraCamLinkInfo : CameraInfo
    {
        public CameraCamLinkInfo(string serialNumber) : base(CameraDeviceType.CameraLink, serialNumber)
        {
        }

        public string PortId { get; set; }
    }
}

namespace Cognex.Designer.AlignPlus.CameraAPI.Common.CameraProperties
{
    /// <summary>
    /// An ROI with its limits and steps, which the plug-ins' ROI classes fill in.
    /// </summary>
    public abstract class CogAcqROIBase : ICogAcqROI
    {
        public uint XStep { get; protected set; }
        public uint YStep { get; protected set; }
        public uint WidthStep { get; protected set; }
        public uint HeightStep { get; protected set; }
        public abstract uint MaxX { get; }
        public abstract uint MaxY { get; }
        public abstract uint MaxWidth { get; }
        public abstract uint MaxHeight { get; }
        public abstract uint MinWidth { get; }
        public abstract uint MinHeight { get; }
        public abstract void GetROIXYWidthHeight(out int x, out int y, out int width, out int height);
        public abstract void SetROIXYWidthHeight(int x, int y, int width, int height);
        public abstract bool IsROIModeSupported(CogAcqROIModeConstants mode);
    }
}
