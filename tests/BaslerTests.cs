/*
 * Exercises the Basler FIFO factory against the shared emulated cameras: enumeration, opening,
 * acquisition, exposure, brightness and contrast, ROI, grabbing, reconnection and disposal. Each
 * camera is opened through Cameras.Open, which power-cycles it first, so the camera a test opens
 * starts from its power-on values. Tests that unplug a camera plug it back in a finally block,
 * because a camera left unplugged would fail the tests that follow. The expected numbers follow
 * from the Basler GigE sensor of 659 × 494 pixels.
 */
using System;
using System.Linq;
using CameraAPI.Basler;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.Designer.AlignPlus.CameraAPI.Common.CameraProperties;
using Cognex.VisionPro;
using Stubs;
using Xunit;

namespace Tests
{
    public class BaslerTests
    {
        const string GigEIp = "127.0.0.11", GigESerial = "21000001", UsbSerial = "22000002";
        readonly BaslerAcqFifoFactory factory = new BaslerAcqFifoFactory();

        /// <summary>
        /// The GigE camera is given by IP with an empty serial, because this factory finds GigE
        /// cameras by address.
        /// </summary>
        ICogAcqFifoEx OpenGigE() => Cameras.Open(factory, GigESerial, new CameraGigEInfo(GigEIp, ""));

        ICogAcqFifoEx OpenUsb() => Cameras.Open(factory, UsbSerial, new CameraUSB3Info(UsbSerial));

        [Fact]
        public void EnumerateListsTheBaslerGigEAndUsbCamerasOnly()
        {
            var cameras = factory.EnumerateCameraDevices();

            // Only these two serials may appear, GigE first, so the emulated HIK cameras must be
            // left out.
            Assert.Equal(new[] { GigESerial, UsbSerial }, cameras.Select(c => c.SerialNumber));
            var gigE = Assert.IsType<CameraGigEInfo>(cameras[0]);
            Assert.Equal((GigEIp, "255.0.0.0", "127.0.0.1", "EmuGigE-640", "Basler"), (gigE.IpAddr, gigE.Subnet, gigE.Gateway, gigE.Model, gigE.Manufacturer));
            var usb = Assert.IsType<CameraUSB3Info>(cameras[1]);
            Assert.Equal(("EmuUsb-1300", "Basler"), (usb.Model, usb.Manufacturer));
        }

        [Fact]
        public void EnumerateLeavesOutAnUnpluggedCamera()
        {
            // The USB camera goes away for this test only; the finally block puts it back so that
            // later tests still find it.
            EmulatedCameras.Unplug(UsbSerial);
            try
            {
                Assert.Equal(new[] { GigESerial }, factory.EnumerateCameraDevices().Select(c => c.SerialNumber));
            }
            finally
            {
                EmulatedCameras.Plug(UsbSerial);
            }
        }

        [Fact]
        public void CreateOpensGigEByIpAndUsbBySerialAndGivesNullOtherwise()
        {
            using (var gigE = OpenGigE())
            {
                Assert.True(gigE.IsConnected());
                // A camera that another FIFO holds open is not opened again.
                Assert.Null(factory.CreateCogAcqFifo(new CameraGigEInfo(GigEIp, "")));
            }
            using (var usb = OpenUsb())
            {
                Assert.True(usb.IsConnected());
                Assert.Null(factory.CreateCogAcqFifo(new CameraUSB3Info(UsbSerial)));
            }

            // Null info, an unknown USB serial and a Camera Link camera each give null.
            Assert.Null(factory.CreateCogAcqFifo(null));
            // A GigE camera is looked up by IP alone, so the right serial does not help with a
            // wrong address.
            Assert.Null(factory.CreateCogAcqFifo(new CameraGigEInfo("127.0.0.99", GigESerial)));
            Assert.Null(factory.CreateCogAcqFifo(new CameraUSB3Info("99999999")));
            Assert.Null(factory.CreateCogAcqFifo(new CameraCamLinkInfo("23000003")));
        }

        [Fact]
        public void AcquireGivesTheSensorAtTheRoi()
        {
            using var fifo = OpenGigE();
            // With offset 10, 20 each pixel must read (10 + c + 2 × (20 + r)) mod 256, so the
            // first one is 50.
            fifo.OwnedROIParams.SetROIXYWidthHeight(10, 20, 320, 240);

            Cameras.AssertSensorArea(fifo.Acquire(out _), 10, 20, 320, 240);
        }

        [Fact]
        public void ExposureIsInMillisecondsAndClampedToTheCameraRange()
        {
            // GigE names the exposure feature ExposureTimeAbs and USB names it ExposureTime. Both
            // hold microseconds, so 5 ms must show up as 5000.
            foreach (var (fifo, serial, feature) in new[] { (OpenGigE(), GigESerial, "ExposureTimeAbs"), (OpenUsb(), UsbSerial, "ExposureTime") })
            {
                using (fifo)
                {
                    var exposure = fifo.OwnedExposureParams;
                    var device = EmulatedCameras.Find(serial);
                    exposure.Exposure = 5;
                    Assert.Equal((5.0, 5000.0), (exposure.Exposure, device.Get(feature)));

                    // 0 is raised to the camera's 20 µs minimum, which is 0.02 ms, and 1e9 ms is
                    // cut down to the 1000 ms top.
                    exposure.Exposure = 0;
                    Assert.Equal(0.02, exposure.MinExposure, 9);
                    Assert.Equal(0.02, exposure.Exposure, 9);
                    exposure.Exposure = 1e9;
                    Assert.Equal(1000.0, exposure.Exposure, 9);
                }
            }
        }

        [Fact]
        public void BrightnessAndContrastAreFractionsOfTheMaximum()
        {
            using (var gigE = OpenGigE())
            {
                var device = EmulatedCameras.Find(GigESerial);
                gigE.OwnedBrightnessParams.Brightness = 0.5;
                gigE.OwnedContrastParams.Contrast = 0.25;
                // Each value is the fraction times the feature's maximum. 0.5 × 255 = 127.5 goes
                // into the integer BlackLevelRaw as 127, so reading it back gives 127/255 and not
                // 0.5.
                Assert.Equal((127.0, 255.0), (device.Get("BlackLevelRaw"), device.Get("GainRaw")));
                Assert.Equal(127.0 / 255, gigE.OwnedBrightnessParams.Brightness, 9);

                // A fraction under the camera's minimum is raised to it.
                gigE.OwnedContrastParams.Contrast = 0;
                Assert.Equal(36.0, device.Get("GainRaw"));
            }
            using (var usb = OpenUsb())
            {
                var device = EmulatedCameras.Find(UsbSerial);
                usb.OwnedBrightnessParams.Brightness = 0.5;
                usb.OwnedContrastParams.Contrast = 0.25;
                // The USB features hold fractions, so the black level keeps 127.5. The gain of 6.0
                // set from 0.25 reads back as exactly 0.25.
                Assert.Equal((127.5, 6.0), (device.Get("BlackLevel"), device.Get("Gain")));
                Assert.Equal(0.25, usb.OwnedContrastParams.Contrast, 9);
            }
        }

        [Fact]
        public void RoiIsSetInOneCallFromAnyRoiAndItsLimitsFollowIt()
        {
            using var fifo = OpenGigE();
            var roi = Assert.IsAssignableFrom<CogAcqROIBase>(fifo.OwnedROIParams);

            roi.SetROIXYWidthHeight(10, 20, 320, 240);
            Assert.Equal((10, 20, 320, 240), Cameras.Roi(roi));
            // The limits follow the sensor and the current ROI: MaxX 339 = 659 − 320, MaxY 254 =
            // 494 − 240, MaxWidth 649 = 659 − 10, MaxHeight 474 = 494 − 20.
            Assert.Equal((339u, 254u, 649u, 474u, 16u, 16u), (roi.MaxX, roi.MaxY, roi.MaxWidth, roi.MaxHeight, roi.MinWidth, roi.MinHeight));

            // From a small area far out to a larger one nearer the origin, then past the sensor.
            roi.SetROIXYWidthHeight(300, 200, 16, 16);
            // A width of 600 with the old X of 300 would end at 900, past the 659 columns, so this
            // passes only if the offsets and the size are applied as one change.
            roi.SetROIXYWidthHeight(5, 6, 600, 400);
            Assert.Equal((5, 6, 600, 400), Cameras.Roi(roi));
            // Width 659 fills the whole sensor, so X 100 cannot stay and is expected back at 0.
            roi.SetROIXYWidthHeight(100, 0, 659, 494);
            Assert.Equal((0, 0, 659, 494), Cameras.Roi(roi));
        }

        [Fact]
        public void AcquireNeedsGrabbing()
        {
            using var fifo = OpenUsb();
            fifo.StopGrabbing();
            // With grabbing stopped no frame arrives, and Acquire reports that as a
            // TimeoutException.
            Assert.Throws<TimeoutException>(() => fifo.Acquire(out _));

            fifo.StartGrabbing();
            Assert.NotNull(fifo.Acquire(out _));
        }

        [Fact]
        public void FifoReconnectsAfterUnplugAndPlug()
        {
            using var fifo = OpenGigE();
            try
            {
                EmulatedCameras.Unplug(GigESerial);
                // The unplug is seen at once, with no wait, unlike the reconnect below.
                Assert.False(fifo.IsConnected());
            }
            finally
            {
                EmulatedCameras.Plug(GigESerial);
            }

            // Reconnection happens in the background, so the test polls for up to WaitUntil's
            // default of ten seconds.
            Assert.True(Cameras.WaitUntil(fifo.IsConnected));
            // No ROI was set, so the frame must be the whole 659 × 494 sensor from the origin.
            Cameras.AssertSensorArea(fifo.Acquire(out _), 0, 0, 659, 494);
        }

        [Fact]
        public void DisposeClosesTheCamera()
        {
            var fifo = OpenUsb();
            fifo.Dispose();

            Assert.False(fifo.IsConnected());
            // Dispose must also stop the camera's grabbing, which is checked on the emulated
            // device itself.
            Assert.False(EmulatedCameras.Find(UsbSerial).Grabbing);

            // A FIFO disposed while its camera is unplugged must not reopen the camera once it
            // returns.
            Cameras.AssertDisposedWhileUnpluggedStaysClosed((OpenGigE(), GigESerial), (OpenUsb(), UsbSerial));
        }
    }
}
