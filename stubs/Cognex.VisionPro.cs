// Stand-in for the host's imaging SDK, Cognex.VisionPro: the types that the plug-ins and the
// example name, with only the members that they call (none where nothing calls one).
using System;
using System.Runtime.InteropServices;

namespace Cognex.VisionPro
{
    /// <summary>
    /// An acquisition FIFO as the host drives it.
    /// </summary>
    public interface ICogAcqFifoEx : IDisposable
    {
        ICogAcqBrightness OwnedBrightnessParams { get; }
        ICogAcqContrast OwnedContrastParams { get; }
        ICogAcqExposure OwnedExposureParams { get; }
        ICogAcqROI OwnedROIParams { get; }
        ICogImage Acquire(out int triggerNumber);
        int StartGrabbing();
        int StopGrabbing();
        bool IsConnected();
    }

    public interface ICogAcqBrightness
    {
        double Brightness { get; set; }
    }

    public interface ICogAcqContrast
    {
        double Contrast { get; set; }
    }

    public interface ICogAcqExposure
    {
        double Exposure { get; set; }
        double MinExposure { get; }
    }

    public interface ICogAcqROI
    {
        void GetROIXYWidthHeight(out int x, out int y, out int width, out int height);
        void SetROIXYWidthHeight(int x, int y, int width, int height);
    }

    public interface ICogImage { }

    /// <summary>
    /// Pixel memory of an 8-bit image: Height rows of Width bytes, each row Stride bytes after the
    /// one before, from Scan0.
    /// </summary>
    public interface ICogImage8PixelMemory : IDisposable
    {
        IntPtr Scan0 { get; }
        int Stride { get; }
        int Width { get; }
        int Height { get; }
    }

    /// <summary>
    /// An 8-bit grey image owning its pixels, with rows padded to a multiple of 32 bytes.
    /// </summary>
    public class CogImage8Grey : ICogImage
    {
        readonly byte[] pixels;
        readonly int stride;

        public CogImage8Grey(int width, int height)
        {
            Width = width;
            Height = height;
            stride = (width + 31) / 32 * 32;
            pixels = GC.AllocateArray<byte>(Math.Max(stride * height, 1), pinned: true);
        }

        public int Width { get; }
        public int Height { get; }

        public ICogImage8PixelMemory Get8GreyPixelMemory(CogImageDataModeConstants mode, int x, int y, int width, int height)
        {
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > Width || y + height > Height)
                throw new ArgumentOutOfRangeException(nameof(width), "The area is not inside the image.");
            return new PixelMemory(this, Marshal.UnsafeAddrOfPinnedArrayElement(pixels, y * stride + x), width, height);
        }

        sealed class PixelMemory : ICogImage8PixelMemory
        {
            // Keeps the image, and so its pinned pixels, alive while the memory is in use.
            readonly CogImage8Grey image;

            public PixelMemory(CogImage8Grey image, IntPtr scan0, int width, int height)
            {
                this.image = image;
                Scan0 = scan0;
                Width = width;
                Height = height;
            }

            public IntPtr Scan0 { get; }
            public int Stride => image.stride;
            public int Width { get; }
            public int Height { get; }

            /// <summary>
            /// The pixels are not locked while in use here, so there is nothing to release.
            /// </summary>
            public void Dispose() { }
        }
    }

    public enum CogImagePixelFormatConstants { Grey8 }
    public enum CogImageDataModeConstants { Read, Write }
    public enum CogAcqROIModeConstants { }

    public delegate void CogOverrunEventHandler(object sender, EventArgs e);
    public delegate void CogCompleteEventHandler(object sender, EventArgs e);
    public delegate void CogMovePartEventHandler(object sender, EventArgs e);
    public delegate void CogChangedEventHandler(object sender, EventArgs e);

    public class CogDictionary { }
    public class CogCoordinateSpaceTree { }
    public class StateFlagsCollection { }
    public interface ICogVisionData { }
    public interface ICogAcqInfo { }
    public interface ICogFrameGrabber { }
    public interface ICogAcqTrigger { }
    public interface ICogAcqProfileCamera { }
    public interface ICogAcqGigEVisionTransport { }
    public interface ICogAcqFieldCalibration { }
    public interface ICogAcqRangeImage { }
    public interface ICogAcqCustomProperties { }
    public interface ICogAcqTriggerFilter { }
    public interface ICogAcqSync { }
    public interface ICogAcqStrobePulseDuration { }
    public interface ICogAcqStrobeDelay { }
    public interface ICogAcqStrobe { }
    public interface ICogAcqSimultaneous { }
    public interface ICogAcqSettlingTime { }
    public interface ICogAcqSample { }
    public interface ICogAcqReadoutDirection { }
    public interface ICogAcqOffsetClamp { }
    public interface ICogAcqMasterClockFrequency { }
    public interface ICogAcqLookupTable { }
    public interface ICogAcqLineScan { }
    public interface ICogAcqLight { }
    public interface ICogAcqHorizontalAdjustment { }
    public interface ICogAcqHardwareImagePool { }
    public interface ICogAcqWhiteBalance { }
    public interface ICogAcqGenTLBuffers { }
    public interface ICogAcqDigitalCameraGain { }
    public interface ICogAcqContrastMultiChannel { }
    public interface ICogAcqChargeTransferInterval { }
    public interface ICogAcqCameraCalibration { }
    public interface ICogAcqBrightnessMultiChannel { }
    public interface ICogAcq1394DCAM { }
}
