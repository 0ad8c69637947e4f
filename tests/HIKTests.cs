/*
 * Exercises the HIK FIFO factory against the shared emulated cameras, which include other vendors'
 * cameras that must be left out. It covers enumeration by transport, opening, acquisition at an
 * ROI, exposure, brightness and contrast, grabbing, reconnection and disposal. Cameras are opened
 * through Cameras.Open, which power-cycles each one so it starts at its power-on values. Where
 * GigE and USB should behave alike, both are run in the same loop; the Camera Link camera is only
 * enumerated. The ROI numbers follow from the USB sensor of 1280 × 1024 pixels.
 */
using System.Linq;
using CameraAPI.HIK;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.Designer.AlignPlus.CameraAPI.Common.CameraProperties;
using Cognex.VisionPro;
using Stubs;
using Xunit;

namespace Tests
{
    public class HIKTests
    {
        const string GigEIp = "127.0.0.21", GigESerial = "DA1000001", UsbSerial = "DA1000002", CamLinkSerial = "DA1000003";
        readonly HIKAcqFifoFactory factory = new HIKAcqFifoFactory();

        ICogAcqFifoEx OpenGigE() => Cameras.Open(factory, GigESerial, new CameraGigEInfo(GigEIp, ""));

        ICogAcqFifoEx OpenUsb() => Cameras.Open(factory, UsbSerial, new CameraUSB3Info(UsbSerial));

        [Fact]
        public void EnumerateListsTheHikCamerasOfTheRequestedType()
        {
            var cameras = factory.EnumerateCameraDevices();

            Assert.Equal(new[] { GigESerial, UsbSerial, CamLinkSerial }, cameras.Select(c => c.SerialNumber));
            // Cameras of other vendors are filtered out, so every entry must name HikVision.
            Assert.All(cameras, c => Assert.Equal("HikVision", c.Manufacturer));
            var gigE = Assert.IsType<CameraGigEInfo>(cameras[0]);
            Assert.Equal((GigEIp, "255.0.0.0", "127.0.0.1", "EmuGigE-1280", "2.1.0"), (gigE.IpAddr, gigE.Subnet, gigE.Gateway, gigE.Model, gigE.Version));
            var usb = Assert.IsType<CameraUSB3Info>(cameras[1]);
            Assert.Equal(("EmuUsb-1280", "2.1.0"), (usb.Model, usb.Version));
            var camLink = Assert.IsType<CameraCamLinkInfo>(cameras[2]);
            // The Camera Link camera reports its port, COM1, in place of a network address.
            Assert.Equal(("EmuCL-4096", "1.3.0", "COM1"), (camLink.Model, camLink.Version, camLink.PortId));

            // Asking for one transport leaves the other two out.
            Assert.Equal(new[] { UsbSerial }, factory.EnumerateCameraDevices(CameraDeviceType.USB3).Select(c => c.SerialNumber));
            Assert.Equal(new[] { GigESerial }, factory.EnumerateCameraDevices(CameraDeviceType.GigE).Select(c => c.SerialNumber));
        }

        [Fact]
        public void CreateOpensGigEAndUsbCamerasInTheirOwnFifosAndGivesNullOtherwise()
        {
            using (var gigE = OpenGigE()) Assert.True(Assert.IsType<HIKGigeAcqFifo>(gigE).IsConnected());
            // With no IP, the GigE camera is found by its serial instead.
            using (var bySerial = factory.CreateCogAcqFifo(new CameraGigEInfo("", GigESerial))) Assert.True(bySerial.IsConnected());
            using (var usb = OpenUsb()) Assert.True(Assert.IsType<HIKUSB3AcqFifo>(usb).IsConnected());

            // The Camera Link camera is enumerated but gets no FIFO, and an empty IP or serial
            // matches nothing.
            Assert.Null(factory.CreateCogAcqFifo(new CameraCamLinkInfo(CamLinkSerial)));
            Assert.Null(factory.CreateCogAcqFifo(new CameraGigEInfo("", "")));
            Assert.Null(factory.CreateCogAcqFifo(new CameraUSB3Info("")));
            // A GigE camera of another vendor and the Basler USB camera 22000002 are refused,
            // although both are among the emulated cameras.
            Assert.Null(factory.CreateCogAcqFifo(new CameraGigEInfo("127.0.0.31", "OT0000001")));
            Assert.Null(factory.CreateCogAcqFifo(new CameraUSB3Info("22000002")));
        }

        [Fact]
        public void AcquireGivesTheSensorAtTheRoiOnGigEAndUsb()
        {
            foreach (var fifo in new[] { OpenGigE(), OpenUsb() })
            {
                using (fifo)
                {
                    fifo.OwnedROIParams.SetROIXYWidthHeight(10, 20, 320, 240);
                    // Both transports must crop the same way, so the first pixel reads (10 + 2 ×
                    // 20) mod 256 = 50.
                    Cameras.AssertSensorArea(fifo.Acquire(out _), 10, 20, 320, 240);
                }
            }
        }

        [Fact]
        public void ExposureBrightnessAndContrastReachTheCamera()
        {
            using var fifo = OpenGigE();
            var device = EmulatedCameras.Find(GigESerial);

            fifo.OwnedExposureParams.Exposure = 5;
            // Milliseconds become the camera's microseconds: 5 ms is 5000, and 0 is raised to the
            // 0.02 ms minimum.
            Assert.Equal((5.0, 5000.0), (fifo.OwnedExposureParams.Exposure, device.Get("ExposureTime")));
            fifo.OwnedExposureParams.Exposure = 0;
            Assert.Equal(0.02, fifo.OwnedExposureParams.MinExposure, 6);
            Assert.Equal(0.02, fifo.OwnedExposureParams.Exposure, 6);

            // Brightness is the black level inverted; contrast the gain against its maximum.
            fifo.OwnedBrightnessParams.Brightness = 0.25;
            fifo.OwnedContrastParams.Contrast = 0.5;
            // A brightness of 0.25 sets 0.75 of the black-level range, rounded down to the whole
            // number 3071. Reading it back therefore lands only near 0.25 and is compared to three
            // places. A gain of 10 is half its maximum, so contrast reads back as 0.5.
            Assert.Equal((3071.0, 10.0), (device.Get("BlackLevel"), device.Get("Gain")));
            Assert.Equal(0.25, fifo.OwnedBrightnessParams.Brightness, 3);
            Assert.Equal(0.5, fifo.OwnedContrastParams.Contrast, 6);
        }

        [Fact]
        public void RoiIsSetInOneCallFromAnyRoiAndItsLimitsFollowIt()
        {
            using var fifo = OpenUsb();
            var roi = Assert.IsAssignableFrom<CogAcqROIBase>(fifo.OwnedROIParams);

            roi.SetROIXYWidthHeight(10, 20, 320, 240);
            Assert.Equal((10, 20, 320, 240), Cameras.Roi(roi));
            // The limits follow the sensor and the ROI: MaxX 960 = 1280 − 320, MaxY 784 = 1024 −
            // 240, MaxWidth 1270 = 1280 − 10, MaxHeight 1004 = 1024 − 20.
            Assert.Equal((960u, 784u, 1270u, 1004u, 16u, 16u), (roi.MaxX, roi.MaxY, roi.MaxWidth, roi.MaxHeight, roi.MinWidth, roi.MinHeight));

            roi.SetROIXYWidthHeight(900, 700, 16, 16);
            // Width 1200 from the old X of 900 would end at 2100, past the 1280 columns, so this
            // passes only if the offset and the size change together.
            roi.SetROIXYWidthHeight(5, 6, 1200, 1000);
            Assert.Equal((5, 6, 1200, 1000), Cameras.Roi(roi));
        }

        [Fact]
        public void StopAndStartGrabbing()
        {
            using var fifo = OpenGigE();
            var device = EmulatedCameras.Find(GigESerial);

            // Both calls return a status, and 0 means success.
            Assert.Equal(0, fifo.StopGrabbing());
            Assert.False(device.Grabbing);
            Assert.Equal(0, fifo.StartGrabbing());
            Assert.NotNull(fifo.Acquire(out _));
        }

        [Fact]
        public void FifoReconnectsAfterUnplugAndPlug()
        {
            foreach (var (fifo, serial) in new[] { (OpenGigE(), GigESerial), (OpenUsb(), UsbSerial) })
            {
                using (fifo)
                {
                    try
                    {
                        EmulatedCameras.Unplug(serial);
                        // The disconnect may be noticed later, so the test waits for it rather
                        // than checking at once.
                        Assert.True(Cameras.WaitUntil(() => !fifo.IsConnected()));
                    }
                    finally
                    {
                        EmulatedCameras.Plug(serial);
                    }

                    Assert.True(Cameras.WaitUntil(fifo.IsConnected));
                    // Setting an ROI after the reconnect shows that the new connection takes fresh
                    // settings.
                    fifo.OwnedROIParams.SetROIXYWidthHeight(10, 20, 320, 240);
                    Cameras.AssertSensorArea(fifo.Acquire(out _), 10, 20, 320, 240);
                }
            }
        }

        [Fact]
        public void DisposeStopsGrabbing()
        {
            foreach (var (fifo, serial) in new[] { (OpenGigE(), GigESerial), (OpenUsb(), UsbSerial) })
            {
                fifo.Dispose();
                // The camera must have stopped grabbing as soon as Dispose returns.
                Assert.False(EmulatedCameras.Find(serial).Grabbing);
                // A second Dispose has nothing left to release.
                fifo.Dispose();
            }

            // A FIFO disposed while its camera is unplugged must not reopen the camera once it
            // returns, for GigE and for USB.
            Cameras.AssertDisposedWhileUnpluggedStaysClosed((OpenGigE(), GigESerial), (OpenUsb(), UsbSerial));
        }
    }
}
