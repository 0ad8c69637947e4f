/*
 * Provides the shared base for HIK camera acquisition FIFOs that are exposed through the Cognex
 * ICogAcqFifoEx interface. The SDK camera handle sits in Camera. Subclasses supply the start,
 * complete, grabbing, dispose and connection-check steps, and the parameter objects can be
 * assigned only through protected setters. Acquire joins the two acquisition steps: StartAcquire
 * issues the trigger, and CompleteAcquire then waits for the frame and returns it. The
 * feature-name constants and the CopyMemory import are shared, so subclasses configure the camera
 * and copy frame rows in the same way.
 */
using System;
using Cognex.VisionPro;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using MvCamCtrl.NET;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using CameraAPI.HIK.CameraProperties;

namespace CameraAPI.HIK
{
    public abstract class HIKAcqFifoBase : ICogAcqFifoEx
    {
        /// <summary>
        /// Feature and command names are passed as strings to the SDK getters and setters, so each
        /// one must match the device's feature name exactly, including its case.
        /// </summary>
        public static readonly string
            PROP_ACQUISITION_MODE = "AcquisitionMode",
            PROP_TRIGGER_MODE = "TriggerMode",
            PROP_TRIGGER_SOURCE = "TriggerSource",
            PROP_PIXEL_FORMAT = "PixelFormat",
            PROP_PAYLOAD_SIZE = "PayloadSize",
            PROP_GEV_SCPS_PACKET_SIZE = "GevSCPSPacketSize",
            PROP_GEV_HEART_BEAT_TIMEOUT = "GevHeartbeatTimeout",
            CMD_TRIGGER_SOFTWARE = "TriggerSoftware";

        /// <summary>
        /// Copies count bytes from src to dest in native memory. The GigE FIFO calls it once per
        /// image row to move pixels from the driver buffer into Cognex pixel memory.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        /// <summary>
        /// SDK handle used for every camera call. The setter is protected, so only a subclass
        /// assigns it, in its constructor.
        /// </summary>
        protected MyCamera Camera { get; set; }
        /// <summary>
        /// First half of an acquisition: makes the camera capture a frame. CompleteAcquire collects
        /// that frame afterwards.
        /// </summary>
        public abstract int StartAcquire();
        /// <summary>
        /// Second half of an acquisition: waits for the frame that StartAcquire requested and
        /// converts it into a Cognex image.
        /// </summary>
        public abstract ICogImage CompleteAcquire(int requestedTicket, out int ticket, out int triggerNumber);
        public abstract int StartGrabbing();
        public abstract int StopGrabbing();
        public abstract void Dispose();
        public abstract bool IsConnected();
        /// <summary>
        /// Enumeration data for the opened device. Its Data member holds the SDK device-info
        /// struct, which is needed to recreate the handle.
        /// </summary>
        public CameraInfo CameraInfo { get; protected set; }
        public ICogAcqProfileCamera OwnedProfileCameraParams => throw new NotImplementedException();

        public ICogAcqGigEVisionTransport OwnedGigEVisionTransportParams => throw new NotImplementedException();

        public ICogAcqFieldCalibration OwnedFieldCalibrationParams => throw new NotImplementedException();

        public ICogAcqRangeImage OwnedRangeImageParams => throw new NotImplementedException();

        public ICogAcqCustomProperties OwnedCustomPropertiesParams => throw new NotImplementedException();

        public ICogAcqTriggerFilter OwnedTriggerFilterParams => throw new NotImplementedException();

        public ICogAcqSync OwnedSyncParams => throw new NotImplementedException();

        public ICogAcqStrobePulseDuration OwnedStrobePulseDurationParams => throw new NotImplementedException();

        public ICogAcqStrobeDelay OwnedStrobeDelayParams => throw new NotImplementedException();

        public ICogAcqStrobe OwnedStrobeParams => throw new NotImplementedException();

        public ICogAcqSimultaneous OwnedSimultaneousParams => throw new NotImplementedException();

        public ICogAcqSettlingTime OwnedSettlingTimeParams => throw new NotImplementedException();

        public ICogAcqSample OwnedSampleParams => throw new NotImplementedException();

        public ICogAcqReadoutDirection OwnedReadoutDirectionParams => throw new NotImplementedException();

        public ICogAcqOffsetClamp OwnedOffsetClampParams => throw new NotImplementedException();

        public ICogAcqMasterClockFrequency OwnedMasterClockFrequencyParams => throw new NotImplementedException();

        public ICogAcqLookupTable OwnedLookupTableParams => throw new NotImplementedException();

        public ICogAcqLineScan OwnedLineScanParams => throw new NotImplementedException();

        public ICogAcqLight OwnedLightParams => throw new NotImplementedException();

        public ICogAcqHorizontalAdjustment OwnedHorizontalAdjustmentParams => throw new NotImplementedException();

        public ICogAcqHardwareImagePool OwnedHardwareImagePoolParams => throw new NotImplementedException();

        public ICogAcqWhiteBalance OwnedWhiteBalanceParams => throw new NotImplementedException();

        public ICogAcqGenTLBuffers OwnedGenTLBuffersParams => throw new NotImplementedException();

        public ICogAcqDigitalCameraGain OwnedDigitalCameraGainParams => throw new NotImplementedException();

        public ICogAcqContrastMultiChannel OwnedContrastMultiChannelParams => throw new NotImplementedException();

        public ICogAcqChargeTransferInterval OwnedChargeTransferIntervalParams => throw new NotImplementedException();

        public ICogAcqCameraCalibration OwnedCameraCalibrationParams => throw new NotImplementedException();

        public ICogAcqBrightnessMultiChannel OwnedBrightnessMultiChannelParams => throw new NotImplementedException();

        public ICogAcq1394DCAM Owned1394DCAMParams => throw new NotImplementedException();

        public CogDictionary UserData => throw new NotImplementedException();

        public bool AutoPrepareEnabled { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }

        public int NumCameraPorts => throw new NotImplementedException();

        public string VideoFormat => throw new NotImplementedException();

        public ICogFrameGrabber FrameGrabber => throw new NotImplementedException();

        public int CameraPort { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public CogImagePixelFormatConstants OutputPixelFormat { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public CogCoordinateSpaceTree CoordinateSpaceTree { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public string SelectedSpaceName { get => throw new NotImplementedException(); set => throw new NotImplementedException(); }
        public int ChangedEventSuspended => throw new NotImplementedException();

        public StateFlagsCollection StateFlags => throw new NotImplementedException();

        public double Timeout { get; set; }
        public bool TimeoutEnabled { get; set; }

        public event CogOverrunEventHandler Overrun;
        public event CogCompleteEventHandler Complete;
        public event CogMovePartEventHandler MovePart;
        public event EventHandler Flushed;
        public event CogChangedEventHandler Changed;

        public ICogVisionData AcquireVisionData(out int triggerNumber)
        {
            throw new NotImplementedException();
        }

        public ICogImage CompleteAcquireEx(ICogAcqInfo info)
        {
            throw new NotImplementedException();
        }

        public ICogVisionData CompleteAcquireVisionDataEx(ICogAcqInfo info)
        {
            throw new NotImplementedException();
        }

        public void Connect(ICogFrameGrabber fg)
        {
            throw new NotImplementedException();
        }

        public object CreateEventSink(string progIDOrClassID)
        {
            throw new NotImplementedException();
        }

        public bool GetInternal(ref double val, int select)
        {
            throw new NotImplementedException();
        }

        public void Prepare()
        {
            throw new NotImplementedException();
        }

        public void ResumeAndRaiseChangedEvent()
        {
            throw new NotImplementedException();
        }

        public bool SetInternal(double val, int select)
        {
            throw new NotImplementedException();
        }

        public void SuspendChangedEvent()
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Reports zero pending, zero ready and not busy whatever the camera is doing, because
        /// frames are fetched on demand and never queued here.
        /// </summary>
        public void GetFifoState(out int numPending, out int numReady, out bool busy)
        {
            numPending = 0;
            numReady = 0;
            busy = false;
        }

        public void Flush()
        {
            
        }

        /// <summary>
        /// Runs a synchronous acquisition as the two-step pair, back to back. Ticket 0 is passed as
        /// the requested ticket, and the ticket that comes back is discarded.
        /// </summary>
        public virtual ICogImage Acquire(out int triggerNumber)
        {
            int ticket;
            StartAcquire();
            return CompleteAcquire(0, out ticket, out triggerNumber);
        }

        /// <summary>
        /// Returns Grey8 for every camera. This matches the Mono8 pixel format that the GigE FIFO
        /// sets and the CogImage8Grey images it builds.
        /// </summary>
        public CogImagePixelFormatConstants AcquiredPixelFormat()
        {
            return CogImagePixelFormatConstants.Grey8;
        }

        /// <summary>
        /// Virtual, with a protected setter, so a subclass can assign camera-specific parameter
        /// objects once the device is open. The GigE FIFO assigns new ones on each initialisation.
        /// </summary>
        public virtual ICogAcqBrightness OwnedBrightnessParams { get; protected set; }
        public virtual ICogAcqContrast OwnedContrastParams { get; protected set; }
        public virtual ICogAcqExposure OwnedExposureParams { get; protected set; }
        public virtual ICogAcqROI OwnedROIParams { get; protected set; }
        /// <summary>
        /// No trigger parameter object is offered, so callers reading this get null.
        /// </summary>
        public ICogAcqTrigger OwnedTriggerParams => null;

        /// <summary>
        /// The GigE FIFO writes this value to the camera as the heartbeat timeout only inside its
        /// initialisation. A value changed after construction therefore takes effect only on the
        /// next reconnect.
        /// </summary>
        public int ConnectionTimeOutMs { get; set; }
    }
}
