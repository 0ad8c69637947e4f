/*
 * Finds HIK cameras through the SDK device enumeration and turns a requested camera description
 * into an opened acquisition FIFO. EnumerateCameraDevices asks the SDK for devices on the chosen
 * transport layers and keeps only those whose manufacturer name contains "hik". It converts each
 * into a CameraInfo whose Data holds the raw SDK device-info struct. CreateCogAcqFifo
 * re-enumerates, matches the request by IP address or serial number, and creates an SDK handle
 * from the stored struct. It then hands that handle to the FIFO class for the transport type.
 * Every failure along the way returns null rather than throwing.
 */
using System;
using System.Collections.Generic;
using Cognex.VisionPro;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using MvCamCtrl.NET;
using System.Runtime.InteropServices;
using System.Linq;

namespace CameraAPI.HIK
{
    /// <summary>
    /// The factory itself holds no state, so each call enumerates the devices again.
    /// </summary>
    public class HIKAcqFifoFactory : AcqFifoFactory
    {
        /// <summary>
        /// Also overwrites the manufacturer on every CameraInfo that enumeration keeps, so all
        /// returned entries carry this exact string.
        /// </summary>
        public override string Manufacturer => "HikVision";
        
        /// <summary>
        /// Returns null when no device matches, when the request gives neither an IP address nor a
        /// serial number, for CameraLink or unknown types, or when the SDK cannot create the
        /// handle.
        /// </summary>
        public override ICogAcqFifoEx CreateCogAcqFifo(CameraInfo deviceInfo)
        {
            // The enumeration is filtered to the requested type. Matching therefore compares only
            // devices on that transport, using their current SDK data.
            List<CameraInfo> calist = EnumerateCameraDevices(deviceInfo.Type);
            CameraInfo foundCamInfo = null;
            MyCamera camera = new MyCamera();

            switch(deviceInfo.Type)
            {
                case CameraDeviceType.GigE:
                    {
                        CameraGigEInfo gigeCamInfo = deviceInfo as CameraGigEInfo;
                        // The IP address takes precedence. If a request carries both an IP address
                        // and a serial number, only the IP address is compared, and a wrong IP
                        // yields null even when the serial number would match.
                        if (gigeCamInfo.IpAddr != "")
                        {
                            try
                            {
                                // The list was enumerated for GigE only, so every entry is a
                                // CameraGigEInfo and the cast yields an object.
                                foundCamInfo = calist.FirstOrDefault(c => (c as CameraGigEInfo).IpAddr == gigeCamInfo.IpAddr);
                            }
                            catch (ArgumentNullException)
                            {
                                return null;
                            }
                            
                        }
                        else if (gigeCamInfo.SerialNumber != "")
                        {
                            try
                            {
                                foundCamInfo = calist.FirstOrDefault(c => c.SerialNumber == gigeCamInfo.SerialNumber);
                            }
                            catch (ArgumentNullException)
                            {
                                return null;
                            }
                        }
                        else
                        {
                            // A GigE request with an empty IP address and an empty serial number
                            // cannot be matched, so no device is opened.
                            return null;
                        }
                    }
                    break;
                case CameraDeviceType.USB3:
                    {
                        CameraUSB3Info usb3CamInfo = deviceInfo as CameraUSB3Info;
                        // USB3 devices have no IP address, so the serial number is the only key,
                        // and an empty one gives null.
                        if (usb3CamInfo.SerialNumber != "")
                        {
                            try
                            {
                                foundCamInfo = calist.FirstOrDefault(c => c.SerialNumber == usb3CamInfo.SerialNumber);
                            }
                            catch (ArgumentNullException)
                            {
                                return null;
                            }
                        }
                        else
                        {
                            return null;
                        }
                    }
                    break;
                // CameraLink devices can be enumerated but are never opened by this factory.
                case CameraDeviceType.CameraLink:
                    return null;
                    
                default:
                    return null;
            }

            if (foundCamInfo == null)
            {
                return null;
            }
            
            // Data was filled with the SDK device-info struct during enumeration, so the cast
            // recovers exactly what MV_CC_CreateDevice_NET expects.
            MyCamera.MV_CC_DEVICE_INFO stDeviceInfo = (MyCamera.MV_CC_DEVICE_INFO)foundCamInfo.Data;
            // The result of this accessibility query does not decide anything. Only the result of
            // MV_CC_CreateDevice_NET below decides whether a FIFO is built.
            MyCamera.MV_CC_IsDeviceAccessible_NET(ref stDeviceInfo, MyCamera.MV_ACCESS_Control);
            int result = camera.MV_CC_CreateDevice_NET(ref stDeviceInfo);
            if (result != MyCamera.MV_OK)
            {
                return null;
            }
            else
            {
                // The GigE FIFO opens the device in its constructor and reports an open failure
                // through IsConnected instead of throwing, so a FIFO returned here may still be
                // disconnected.
                return CreateAcqFifo(camera, foundCamInfo);
            }
        }

        /// <summary>
        /// GigE cameras get the GigE FIFO, which also sets packet size and heartbeat, and USB3
        /// cameras the USB3 FIFO.
        /// </summary>
        private ICogAcqFifoEx CreateAcqFifo(MyCamera camera, CameraInfo cameraInfo)
        {
            switch(cameraInfo.Type)
            {
                case CameraDeviceType.GigE:
                    return new HIKGigeAcqFifo(camera, cameraInfo);
                case CameraDeviceType.USB3:
                    return new HIKUSB3AcqFifo(camera, cameraInfo);
                case CameraDeviceType.CameraLink:
                    return null;
                default:
                    return null;
            }
        }

        private string GetIpStringFromUInt(uint num)
        {
            uint first = (num & 0xFF000000) >> 24;
            uint second = (num & 0x00FF0000) >> 16;
            uint third = (num & 0x0000FF00) >> 8;
            uint fourth = (num & 0x000000FF);
            
            string ipAddress = first + "." + second + "." + third + "." + fourth;
            return ipAddress;
        }

        /// <summary>
        /// Returns an empty list when the SDK enumeration fails. The failure code is only written
        /// to the console.
        /// </summary>
        public override List<CameraInfo> EnumerateCameraDevices(CameraDeviceType type = CameraDeviceType.Any)
        {
            List<CameraInfo> calist = new List<CameraInfo>();
            MyCamera.MV_CC_DEVICE_INFO_LIST stDeviceList = new MyCamera.MV_CC_DEVICE_INFO_LIST();

            // Starts from all three layers, which is what Any keeps. Each specific type narrows
            // the mask to its single layer.
            uint tLayerType = MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE | MyCamera.MV_CAMERALINK_DEVICE;

            switch (type)
            {
                case CameraDeviceType.CameraLink:
                    tLayerType = MyCamera.MV_CAMERALINK_DEVICE;
                    break;
                case CameraDeviceType.GigE:
                    tLayerType = MyCamera.MV_GIGE_DEVICE;
                    break;
                case CameraDeviceType.USB3:
                    tLayerType = MyCamera.MV_USB_DEVICE;
                    break;
                case CameraDeviceType.Any:
                    break;
            }

            int nRet = MyCamera.MV_CC_EnumDevices_NET(tLayerType, ref stDeviceList);

            if (nRet != MyCamera.MV_OK)
            {
                Console.WriteLine("Enum device failed:{0:x8}", nRet);
            }
            else
            {
                for (int i = 0; i < stDeviceList.nDeviceNum; i++)
                {
                    // pDeviceInfo holds nDeviceNum pointers to native structs, and each one is
                    // marshalled into a managed copy before its fields are read.
                    MyCamera.MV_CC_DEVICE_INFO device_info = (MyCamera.MV_CC_DEVICE_INFO)Marshal.PtrToStructure(stDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                    switch (device_info.nTLayerType)
                    {
                        case MyCamera.MV_GIGE_DEVICE:
                            {
                                // SpecialInfo is a raw byte block whose layout depends on
                                // nTLayerType, so it is reinterpreted as the struct for this
                                // layer. The USB3 and CameraLink branches read the same block as
                                // their own structs.
                                MyCamera.MV_GIGE_DEVICE_INFO gige_device_info = (MyCamera.MV_GIGE_DEVICE_INFO)MyCamera.ByteToStruct(device_info.SpecialInfo.stGigEInfo, typeof(MyCamera.MV_GIGE_DEVICE_INFO));
                                CameraGigEInfo cameraItem = new CameraGigEInfo(GetIpStringFromUInt(gige_device_info.nCurrentIp), "");
                                cameraItem.Subnet = GetIpStringFromUInt(gige_device_info.nCurrentSubNetMask);
                                cameraItem.Gateway = GetIpStringFromUInt(gige_device_info.nDefultGateWay);
                                cameraItem.Manufacturer = gige_device_info.chManufacturerName;

                                // The lower-cased comparison keeps names containing "hik" in any
                                // letter case. Devices from other makers are dropped even though
                                // the SDK listed them.
                                if (cameraItem.Manufacturer.ToLower().Contains("hik"))
                                {
                                    cameraItem.Manufacturer = Manufacturer;
                                    cameraItem.Version = gige_device_info.chDeviceVersion;
                                    cameraItem.SerialNumber = gige_device_info.chSerialNumber;
                                    cameraItem.Model = gige_device_info.chModelName;
                                    // Keeps the whole SDK struct, so that CreateCogAcqFifo and the
                                    // GigE reconnect loop can recreate the device handle without
                                    // enumerating again.
                                    cameraItem.Data = device_info;
                                    calist.Add(cameraItem);
                                }
                                break;
                            }
                        case MyCamera.MV_USB_DEVICE:
                            {
                                MyCamera.MV_USB3_DEVICE_INFO usb_device_info = (MyCamera.MV_USB3_DEVICE_INFO)MyCamera.ByteToStruct(device_info.SpecialInfo.stGigEInfo, typeof(MyCamera.MV_USB3_DEVICE_INFO));

                                CameraUSB3Info cameraItem = new CameraUSB3Info(usb_device_info.chSerialNumber);
                                cameraItem.Model = usb_device_info.chModelName;
                                cameraItem.Manufacturer = usb_device_info.chManufacturerName;

                                if (cameraItem.Manufacturer.ToLower().Contains("hik"))
                                {
                                    cameraItem.Manufacturer = Manufacturer;
                                    cameraItem.Version = usb_device_info.chDeviceVersion;
                                    cameraItem.Data = device_info;
                                    calist.Add(cameraItem);
                                }
                                break;
                            }
                        case MyCamera.MV_CAMERALINK_DEVICE:
                            {
                                MyCamera.MV_CamL_DEV_INFO CamLink_device_info = (MyCamera.MV_CamL_DEV_INFO)MyCamera.ByteToStruct(device_info.SpecialInfo.stGigEInfo, typeof(MyCamera.MV_CamL_DEV_INFO));

                                CameraCamLinkInfo cameraItem = new CameraCamLinkInfo(CamLink_device_info.chSerialNumber);
                                cameraItem.Model = CamLink_device_info.chModelName;
                                cameraItem.Manufacturer = CamLink_device_info.chManufacturerName;

                                if (cameraItem.Manufacturer.ToLower().Contains("hik"))
                                {
                                    cameraItem.Manufacturer = Manufacturer;
                                    cameraItem.Version = CamLink_device_info.chDeviceVersion;
                                    // Only CameraLink entries carry a port identifier.
                                    cameraItem.PortId = CamLink_device_info.chPortID;
                                    cameraItem.Data = device_info;
                                    calist.Add(cameraItem);
                                }
                                break;
                            }
                    }
                }
            }

            return calist;
        }
    }
}
