using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.VisionPro;
using Stubs;
using Xunit;

// The emulated cameras are shared, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    static class Cameras
    {
        /// <summary>
        /// Powers the camera off and on, so that it starts at its power-on values, then opens it
        /// through the factory as the host does.
        /// </summary>
        public static ICogAcqFifoEx Open(AcqFifoFactory factory, string serial, CameraInfo info)
        {
            EmulatedCameras.Unplug(serial);
            EmulatedCameras.Plug(serial);
            return factory.CreateCogAcqFifo(info);
        }

        public static bool WaitUntil(Func<bool> condition, int timeoutMs = 10000)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (!condition() && DateTime.UtcNow < deadline) Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Unplugs each FIFO's camera, disposes the FIFO while the camera is away and plugs the
        /// camera back, then checks that no FIFO opens its camera again.
        /// </summary>
        public static void AssertDisposedWhileUnpluggedStaysClosed(params (ICogAcqFifoEx Fifo, string Serial)[] fifos)
        {
            foreach (var (fifo, serial) in fifos)
            {
                EmulatedCameras.Unplug(serial);
                Assert.True(WaitUntil(() => !fifo.IsConnected()));
                fifo.Dispose();
                EmulatedCameras.Plug(serial);
            }
            Assert.False(WaitUntil(() => fifos.Any(entry => EmulatedCameras.Find(entry.Serial).Grabbing), 5000));
        }

        public static (int X, int Y, int Width, int Height) Roi(ICogAcqROI roi)
        {
            roi.GetROIXYWidthHeight(out int x, out int y, out int width, out int height);
            return (x, y, width, height);
        }

        /// <summary>
        /// Checks that the image is the sensor's (x + 2y) mod 256 at the given ROI.
        /// </summary>
        public static void AssertSensorArea(ICogImage image, int x, int y, int width, int height)
        {
            var grey = Assert.IsType<CogImage8Grey>(image);
            Assert.Equal((width, height), (grey.Width, grey.Height));
            using var memory = grey.Get8GreyPixelMemory(CogImageDataModeConstants.Read, 0, 0, width, height);
            var row = new byte[width];
            for (int r = 0; r < height; r++)
            {
                Marshal.Copy(memory.Scan0 + r * memory.Stride, row, 0, width);
                for (int c = 0; c < width; c++)
                    Assert.Equal((byte)((x + c + 2 * (y + r)) % 256), row[c]);
            }
        }
    }
}
