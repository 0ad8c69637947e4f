/*
 * Finds Basler cameras through Pylon's CameraFinder, turns each GigE or USB device into a
 * CameraInfo record, and builds an acquisition FIFO for a requested device by matching it against
 * a fresh enumeration. CreateCogAcqFifo calls EnumerateCameraDevices on every call. It picks a
 * device by IP address or serial number, opens a Pylon camera by that serial, and hands the camera
 * and info to the FIFO class for that transport. Any failure along the way, including no matching
 * device, ends in null rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.VisionPro;
using Pylon = Basler.Pylon;

namespace CameraAPI.Basler
{
    public class BaslerAcqFifoFactory : AcqFifoFactory
    {
        public override string Manufacturer => "Basler";

        public override ICogAcqFifoEx CreateCogAcqFifo(CameraInfo deviceInfo)
        {
            // A null request returns at once, before any enumeration.
            if (deviceInfo == null) return null;

            //List of cameras
            var listCams = EnumerateCameraDevices();
            Pylon.Camera camera = null;

            CameraInfo camInfo = null;
            try
            {
                switch (deviceInfo.Type)
                {
                    case CameraDeviceType.GigE:
                        if (deviceInfo is CameraGigEInfo)
                        {
                            var ipAddr = (deviceInfo as CameraGigEInfo).IpAddr;
                            // A request carrying GigE info is matched by IP address, so a device
                            // found at the same IP is used even if its serial differs; other
                            // requests fall back to the serial number.
                            camInfo = listCams.FirstOrDefault(cam => cam is CameraGigEInfo && (cam as CameraGigEInfo).IpAddr == ipAddr);
                        }
                        else
                        {
                            camInfo = listCams.FirstOrDefault(cam => cam.SerialNumber == deviceInfo.SerialNumber);
                        }

                        // When no device matched, camInfo is null here; the exception this raises
                        // lands in the catch below, so the caller gets null.
                        camera = new Pylon.Camera(camInfo.SerialNumber);
                        // The FIFO constructor opens and configures the camera; if that throws,
                        // the camera is closed and the exception reaches the catch here.
                        return new BaslerGigeAcqFifo(camera, camInfo);
                    case CameraDeviceType.USB3:
                        camInfo = listCams.FirstOrDefault(cam => cam.SerialNumber == deviceInfo.SerialNumber);
                        camera = new Pylon.Camera(camInfo.SerialNumber);
                        return new BaslerUSB3AcqFifo(camera, camInfo);
                }
                // Device types other than GigE and USB3 give null.
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// These strings are compared with each Pylon device's DeviceType key to pick the
        /// CameraInfo subtype.
        /// </summary>
        readonly string BASLER_GIGE_TYPE_NAME = "BaslerGigE";
        readonly string BASLER_USB_TYPE_NAME = "BaslerUsb";
        /// <summary>
        /// The Camera Link camera driver does not support enumerate cameras yet.
        /// </summary>
        readonly string BASLER_CAMLINK_TYPE_NAME = "BaslerCameraLink";

        /// <summary>
        /// Devices whose info keys cannot be read are skipped silently by the per-device catch, so
        /// one bad device does not lose the rest. Camera Link devices are recognised but add
        /// nothing.
        /// </summary>
        public override List<CameraInfo> EnumerateCameraDevices(CameraDeviceType type = default(CameraDeviceType))
        {
            List<Pylon.ICameraInfo> allCameras = Pylon.CameraFinder.Enumerate();
            List<CameraInfo> camInfos = new List<CameraInfo>();
            foreach (var camera in allCameras)
            {
                try
                {
                    string deviceType = camera[Pylon.CameraInfoKey.DeviceType];

                    if (deviceType == BASLER_GIGE_TYPE_NAME)
                    {
                        // GigE entries carry IP address and serial through the constructor, then
                        // gateway, subnet, vendor and model.
                        var gigeInfo = new CameraGigEInfo(camera[Pylon.CameraInfoKey.DeviceIpAddress], camera[Pylon.CameraInfoKey.SerialNumber]);
                        gigeInfo.Gateway = camera[Pylon.CameraInfoKey.DefaultGateway];
                        gigeInfo.Subnet = camera[Pylon.CameraInfoKey.SubnetMask];
                        gigeInfo.Manufacturer = camera[Pylon.CameraInfoKey.VendorName];
                        gigeInfo.Model = camera[Pylon.CameraInfoKey.ModelName];

                        camInfos.Add(gigeInfo);
                    }
                    else if (deviceType == BASLER_USB_TYPE_NAME)
                    {
                        var usbInfo = new CameraUSB3Info(camera[Pylon.CameraInfoKey.SerialNumber]);
                        usbInfo.Manufacturer = camera[Pylon.CameraInfoKey.VendorName];
                        usbInfo.Model = camera[Pylon.CameraInfoKey.ModelName];

                        camInfos.Add(usbInfo);
                    }
                    else if (deviceType == BASLER_CAMLINK_TYPE_NAME)
                    {
                    }
                }
                catch (Exception)
                {

                }
            }
            return camInfos;
        }
    }
}
