// Stand-in for the HIK camera SDK, MvCamCtrl.NET: the members that CameraAPI.HIK calls, working
// over the emulated cameras of Stubs.EmulatedCameras (of every vendor, as the SDK lists them).
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Stubs;

namespace MvCamCtrl.NET
{
    /// <summary>
    /// A device handle: created from enumerated device info, then opened. Calls return MV_OK or a
    /// negative error code.
    /// </summary>
    public class MyCamera
    {
        public const int MV_OK = 0;
        /// <summary>
        /// The SDK reports failures as large codes such as 0x80000000 read as a negative int; this
        /// stub uses -1 to -5 instead.
        /// </summary>
        const int ErrorHandle = -1, ErrorParameter = -2, ErrorNoData = -3, ErrorBufferTooSmall = -4, ErrorNotSupported = -5;

        /// <summary>
        /// The SDK sets USB to 4 and Camera Link to 8; this stub uses 2 and 4, so masks built from
        /// the SDK's own numbers would select other transports here.
        /// </summary>
        public const uint MV_GIGE_DEVICE = 1, MV_USB_DEVICE = 2, MV_CAMERALINK_DEVICE = 4;
        public const uint MV_ACCESS_Control = 3;
        public const uint MV_EXCEPTION_DEV_DISCONNECT = 0x8001;
        const int SpecialInfoSize = 540;

        public delegate void cbExceptiondelegate(uint nMsgType, IntPtr pUser);

        public enum MV_CAM_ACQUISITION_MODE : uint { MV_ACQ_MODE_CONTINUOUS = 2 }
        public enum MV_CAM_TRIGGER_MODE : uint { MV_TRIGGER_MODE_ON = 1 }
        public enum MV_CAM_TRIGGER_SOURCE : uint { MV_TRIGGER_SOURCE_SOFTWARE = 7 }
        public enum MvGvspPixelType : uint { PixelType_Gvsp_Mono8 = 0x01080001 }

        public struct MV_CC_DEVICE_INFO_LIST
        {
            public uint nDeviceNum;
            public IntPtr[] pDeviceInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO
        {
            public uint nTLayerType;
            public SPECIAL_INFO SpecialInfo;
        }

        /// <summary>
        /// The transport's own device info, as bytes, whatever the transport.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SPECIAL_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = SpecialInfoSize)]
            public byte[] stGigEInfo;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_GIGE_DEVICE_INFO
        {
            public uint nCurrentIp;
            public uint nCurrentSubNetMask;
            public uint nDefultGateWay;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string chManufacturerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string chModelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string chDeviceVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 16)] public string chSerialNumber;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_USB3_DEVICE_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chManufacturerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chModelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chDeviceVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chSerialNumber;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct MV_CamL_DEV_INFO
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chPortID;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chManufacturerName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chModelName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chDeviceVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string chSerialNumber;
        }

        public struct MVCC_INTVALUE
        {
            /// <summary>
            /// Only the current value is kept here, while the SDK's struct also carries the
            /// maximum, minimum and increment.
            /// </summary>
            public uint nCurValue;
        }

        public struct MVCC_INTVALUE_EX
        {
            public long nCurValue, nMax, nMin, nInc;
        }

        public struct MVCC_FLOATVALUE
        {
            public float fCurValue, fMax, fMin;
        }

        public struct MV_FRAME_OUT_INFO_EX
        {
            public uint nWidth, nHeight;
        }

        EmulatedCamera device;
        bool open;
        cbExceptiondelegate exceptionCallback;
        IntPtr exceptionUser;

        /// <summary>
        /// Lists the plugged cameras whose transport is in the layer mask; each entry is placed in
        /// unmanaged memory behind pDeviceInfo.
        /// </summary>
        public static int MV_CC_EnumDevices_NET(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
        {
            var found = EmulatedCameras.All.Where(d => d.Plugged && (LayerOf(d) & nTLayerType) != 0).ToList();
            stDevList.nDeviceNum = (uint)found.Count;
            stDevList.pDeviceInfo = found.Select(d =>
            {
                IntPtr info = Marshal.AllocHGlobal(Marshal.SizeOf<MV_CC_DEVICE_INFO>());
                Marshal.StructureToPtr(DeviceInfo(d), info, false);
                return info;
            }).ToArray();
            return MV_OK;
        }

        static uint LayerOf(EmulatedCamera d) => d.Transport == "GigE" ? MV_GIGE_DEVICE : d.Transport == "USB" ? MV_USB_DEVICE : MV_CAMERALINK_DEVICE;

        static MV_CC_DEVICE_INFO DeviceInfo(EmulatedCamera d)
        {
            object special;
            switch (LayerOf(d))
            {
                case MV_GIGE_DEVICE:
                    special = new MV_GIGE_DEVICE_INFO
                    {
                        nCurrentIp = IpToUInt(d.Address), nCurrentSubNetMask = IpToUInt(d.Subnet), nDefultGateWay = IpToUInt(d.Gateway),
                        chManufacturerName = d.Vendor, chModelName = d.Model, chDeviceVersion = d.Version, chSerialNumber = d.Serial,
                    };
                    break;
                case MV_USB_DEVICE:
                    special = new MV_USB3_DEVICE_INFO { chManufacturerName = d.Vendor, chModelName = d.Model, chDeviceVersion = d.Version, chSerialNumber = d.Serial };
                    break;
                default:
                    special = new MV_CamL_DEV_INFO { chPortID = d.Address, chManufacturerName = d.Vendor, chModelName = d.Model, chDeviceVersion = d.Version, chSerialNumber = d.Serial };
                    break;
            }
            var bytes = new byte[SpecialInfoSize];
            var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(special, pinned.AddrOfPinnedObject(), false);
            pinned.Free();
            return new MV_CC_DEVICE_INFO { nTLayerType = LayerOf(d), SpecialInfo = new SPECIAL_INFO { stGigEInfo = bytes } };
        }

        /// <summary>
        /// An IPv4 address as a number with the first octet in the top byte.
        /// </summary>
        static uint IpToUInt(string ip) => ip == null ? 0 : ip.Split('.').Aggregate(0u, (n, octet) => (n << 8) | uint.Parse(octet));

        public static object ByteToStruct(byte[] bytes, Type type)
        {
            var pinned = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(pinned.AddrOfPinnedObject(), type);
            }
            finally
            {
                pinned.Free();
            }
        }

        /// <summary>
        /// Finds the camera that the device info describes, by its serial number.
        /// </summary>
        static EmulatedCamera Find(ref MV_CC_DEVICE_INFO info)
        {
            var bytes = info.SpecialInfo.stGigEInfo;
            string serial = info.nTLayerType == MV_GIGE_DEVICE ? ((MV_GIGE_DEVICE_INFO)ByteToStruct(bytes, typeof(MV_GIGE_DEVICE_INFO))).chSerialNumber
                : info.nTLayerType == MV_USB_DEVICE ? ((MV_USB3_DEVICE_INFO)ByteToStruct(bytes, typeof(MV_USB3_DEVICE_INFO))).chSerialNumber
                : ((MV_CamL_DEV_INFO)ByteToStruct(bytes, typeof(MV_CamL_DEV_INFO))).chSerialNumber;
            return EmulatedCameras.Find(serial);
        }

        /// <summary>
        /// The access mode is ignored, so any plugged camera counts as accessible. The SDK checks
        /// whether the device can be opened in the requested mode.
        /// </summary>
        public static bool MV_CC_IsDeviceAccessible_NET(ref MV_CC_DEVICE_INFO stDevInfo, uint nAccessMode)
        {
            return Find(ref stDevInfo)?.Plugged == true;
        }

        public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDevInfo)
        {
            var found = Find(ref stDevInfo);
            if (found == null || !found.Plugged) return ErrorHandle;
            device = found;
            return MV_OK;
        }

        public int MV_CC_DestroyDevice_NET()
        {
            if (device == null) return ErrorHandle;
            MV_CC_CloseDevice_NET();
            device = null;
            exceptionCallback = null;
            return MV_OK;
        }

        public int MV_CC_OpenDevice_NET()
        {
            if (device == null || open || !device.Plugged) return ErrorHandle;
            try
            {
                device.Connect(Lost);
            }
            catch (InvalidOperationException)
            {
                return ErrorHandle;
            }
            open = true;
            return MV_OK;
        }

        public int MV_CC_CloseDevice_NET()
        {
            if (!open) return ErrorHandle;
            open = false;
            device.Disconnect(Lost);
            return MV_OK;
        }

        /// <summary>
        /// Unplugging drops the connection and calls the exception callback on a background thread.
        /// </summary>
        void Lost()
        {
            open = false;
            var callback = exceptionCallback;
            var user = exceptionUser;
            if (callback != null) new Thread(() => callback(MV_EXCEPTION_DEV_DISCONNECT, user)) { IsBackground = true }.Start();
        }

        public int MV_CC_RegisterExceptionCallBack_NET(cbExceptiondelegate cbException, IntPtr pUser)
        {
            if (device == null) return ErrorHandle;
            exceptionCallback = cbException;
            exceptionUser = pUser;
            return MV_OK;
        }

        /// <summary>
        /// The open camera, or null when the handle is not connected.
        /// </summary>
        EmulatedCamera Connected => open && device.Plugged ? device : null;

        public int MV_CC_StartGrabbing_NET()
        {
            if (Connected == null) return ErrorHandle;
            device.StartGrabbing();
            return MV_OK;
        }

        public int MV_CC_StopGrabbing_NET()
        {
            if (Connected == null) return ErrorHandle;
            device.StopGrabbing();
            return MV_OK;
        }

        /// <summary>
        /// The largest packet an Ethernet link takes without jumbo frames; only GigE has packets.
        /// </summary>
        public int MV_CC_GetOptimalPacketSize_NET()
        {
            if (Connected == null) return ErrorHandle;
            // GigE always gets a fixed 1500 here, where the SDK works out the packet size from the
            // link, which can be larger with jumbo frames.
            return device.Transport == "GigE" ? 1500 : ErrorNotSupported;
        }

        int GetNumber(string name, bool isFloat, out double value, out double min, out double max)
        {
            value = min = max = 0;
            if (Connected == null) return ErrorHandle;
            if (!device.Has(name, isFloat)) return ErrorParameter;
            value = device.Get(name);
            (min, max) = device.Range(name);
            return MV_OK;
        }

        int SetNumber(string name, bool isFloat, double value)
        {
            if (Connected == null) return ErrorHandle;
            if (!device.Has(name, isFloat)) return ErrorParameter;
            return device.Set(name, value) ? MV_OK : ErrorParameter;
        }

        public int MV_CC_GetIntValue_NET(string strKey, ref MVCC_INTVALUE pstValue)
        {
            int result = GetNumber(strKey, false, out double value, out _, out _);
            pstValue = new MVCC_INTVALUE { nCurValue = (uint)value };
            return result;
        }

        public int MV_CC_GetIntValueEx_NET(string strKey, ref MVCC_INTVALUE_EX pstValue)
        {
            int result = GetNumber(strKey, false, out double value, out double min, out double max);
            // The increment is always 1 in this stub, where the SDK reads the feature's own
            // increment.
            pstValue = new MVCC_INTVALUE_EX { nCurValue = (long)value, nMin = (long)min, nMax = (long)max, nInc = 1 };
            return result;
        }

        public int MV_CC_SetIntValueEx_NET(string strKey, long nValue) => SetNumber(strKey, false, nValue);

        public int MV_CC_GetFloatValue_NET(string strKey, ref MVCC_FLOATVALUE pstValue)
        {
            int result = GetNumber(strKey, true, out double value, out double min, out double max);
            pstValue = new MVCC_FLOATVALUE { fCurValue = (float)value, fMin = (float)min, fMax = (float)max };
            return result;
        }

        public int MV_CC_SetFloatValue_NET(string strKey, float fValue) => SetNumber(strKey, true, fValue);

        public int MV_CC_SetEnumValue_NET(string strKey, uint nValue)
        {
            if (Connected == null) return ErrorHandle;
            return device.SetEnum(strKey, nValue) ? MV_OK : ErrorParameter;
        }

        public int MV_CC_SetCommandValue_NET(string strKey)
        {
            if (Connected == null) return ErrorHandle;
            // Only the TriggerSoftware command is known here; the SDK runs any command feature the
            // camera has.
            if (strKey != "TriggerSoftware") return ErrorParameter;
            device.Trigger();
            return MV_OK;
        }

        /// <summary>
        /// Copies the next triggered frame, Width × Height Mono8 bytes, into the caller's buffer.
        /// </summary>
        public int MV_CC_GetOneFrameTimeout_NET(IntPtr pData, uint nDataSize, ref MV_FRAME_OUT_INFO_EX pFrameInfo, int nMsec)
        {
            if (Connected == null) return ErrorHandle;
            var frame = device.Retrieve(nMsec);
            if (frame == null) return ErrorNoData;
            if (frame.Pixels.Length > nDataSize) return ErrorBufferTooSmall;
            Marshal.Copy(frame.Pixels, 0, pData, frame.Pixels.Length);
            pFrameInfo = new MV_FRAME_OUT_INFO_EX { nWidth = (uint)frame.Width, nHeight = (uint)frame.Height };
            return MV_OK;
        }
    }
}
