/*
 * Adapts a Basler pylon camera to the VisionPro ICogAcqFifoEx interface, and the GigE and USB3
 * subclasses supply the camera-specific parts. Each subclass constructor assigns Camera,
 * CameraInfo and the brightness, contrast, exposure and ROI parameter objects, then opens the
 * camera and starts grabbing. Images arrive through Acquire, which calls StartAcquire to send a
 * software trigger and then CompleteAcquire to retrieve and copy the frame. Most other interface
 * members throw NotImplementedException. The FIFO-state and flush members report or do nothing, so
 * no queue bookkeeping is kept.
 */
using System;
using System.Runtime.InteropServices;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.VisionPro;
using Pylon =Basler.Pylon;

namespace CameraAPI.Basler
{
    /// <summary>
    /// BaslerAcqFifoBase
    /// </summary>
    public abstract class BaslerAcqFifoBase : ICogAcqFifoEx
    {
        /// <summary>
        /// Copies raw bytes with no bounds check; callers must keep count within both buffers.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern void CopyMemory(IntPtr dest, IntPtr src, uint count);

        /// <summary>
        /// Holds the info the factory matched during enumeration, which the subclass constructors
        /// store. For a GigE camera it is a CameraGigEInfo that carries the IP address.
        /// </summary>
        public CameraInfo CameraInfo { get; protected set; }

        /// <summary>
        /// Only brightness, contrast, exposure and ROI are supported; these other VisionPro
        /// parameter groups throw when read.
        /// </summary>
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
        /// <summary>
        /// The interface properties from here through StateFlags also throw, whether read or set.
        /// Code that expects a full VisionPro FIFO fails at once, for example by reading
        /// FrameGrabber, setting OutputPixelFormat or checking ChangedEventSuspended.
        /// </summary>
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

        /// <summary>
        /// Every acquisition, grabbing and connection call goes through this pylon handle.
        /// Subclasses assign it first in their constructor, before subscribing to events and
        /// opening the camera.
        /// </summary>
        protected Pylon.ICamera Camera { get; set; }

        /// <summary>
        /// These events are declared to satisfy the interface but are never raised here.
        /// </summary>
        public event CogOverrunEventHandler Overrun;
        public event CogCompleteEventHandler Complete;
        public event CogMovePartEventHandler MovePart;
        public event EventHandler Flushed;
        public event CogChangedEventHandler Changed;


        public double Timeout { get; set; }
        public bool TimeoutEnabled { get; set; }

        /// <summary>
        /// The vision-data and Ex acquisition variants throw. Images come only from Acquire or from
        /// the StartAcquire and CompleteAcquire pair.
        /// </summary>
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

        /// <summary>
        /// Connect, CreateEventSink, GetInternal, SetInternal, Prepare and the changed-event
        /// suspend and resume calls all throw. Callers therefore cannot batch property changes
        /// through SuspendChangedEvent.
        /// </summary>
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
        /// Always reports an empty, idle FIFO; frames queued in the pylon grabber are not
        /// reflected.
        /// </summary>
        public void GetFifoState(out int numPending, out int numReady, out bool busy)
        {
            numPending = 0;
            numReady = 0;
            busy = false;
        }

        /// <summary>
        /// Does nothing, so frames already queued in the grabber stay there.
        /// </summary>
        public void Flush()
        {

        }

        /// <summary>
        /// In both subclasses this waits for the camera to be ready for a frame trigger, sends one
        /// software trigger and returns ticket 0. If readiness is not reached within the subclass's
        /// wait, it throws instead of returning.
        /// </summary>
        public abstract int StartAcquire();
        /// <summary>
        /// Both subclasses ignore requestedTicket and set ticket and triggerNumber to 0. They
        /// return a new Grey8 image copied row by row from the grab buffer, or null when the grab
        /// failed. A 10 s retrieval timeout throws.
        /// </summary>
        public abstract ICogImage CompleteAcquire(int requestedTicket, out int ticket, out int triggerNumber);

        /// <summary>
        /// Synchronous acquire: the trigger must be sent before retrieving, or retrieval waits for
        /// its full timeout.
        /// </summary>
        public virtual ICogImage Acquire(out int triggerNumber)
        {
            int ticket;

            // The ticket returned by StartAcquire is discarded. The fixed 0 passed next is also
            // ignored by the subclasses, so frames are matched only by arrival order in the
            // grabber.
            StartAcquire();
            // With the shown subclasses, triggerNumber always comes back as 0.
            return CompleteAcquire(0, out ticket, out triggerNumber);
        }

        public CogImagePixelFormatConstants AcquiredPixelFormat()
        {
            // Matches the Mono8 pixel format forced in the subclasses' constructors.
            return CogImagePixelFormatConstants.Grey8;
        }

        /// <summary>
        /// Set by the subclass constructors, which throw if opening the camera fails.
        /// </summary>
        public virtual ICogAcqBrightness OwnedBrightnessParams { get; protected set; } 

        public virtual ICogAcqContrast OwnedContrastParams { get; protected set; }

        public virtual ICogAcqExposure OwnedExposureParams { get; protected set; }

        public virtual ICogAcqROI OwnedROIParams { get; protected set; }

        /// <summary>
        /// Null because triggering is handled internally by software trigger.
        /// </summary>
        public ICogAcqTrigger OwnedTriggerParams => null;

        /// <summary>
        /// The constructors and the reconnect loop already start the stream grabber. A caller that
        /// calls StopGrabbing must call this again before the next Acquire, because retrieval reads
        /// from this grabber.
        /// </summary>
        public abstract int StartGrabbing();

        /// <summary>
        /// Stops the pylon stream grabber without closing the camera. The software-trigger
        /// configuration and the open connection remain in place.
        /// </summary>
        public abstract int StopGrabbing();

        /// <summary>
        /// Subclasses first set their disposed flag so a running reconnect loop ends. They then
        /// stop grabbing (ignoring any error), close the camera, unsubscribe from ConnectionLost
        /// and dispose the handle. The FIFO cannot be used afterwards.
        /// </summary>
        public abstract void Dispose();

        /// <summary>
        /// Only the GigE subclass sets this, to 3000 ms, and uses it as the heartbeat timeout.
        /// </summary>
        public int ConnectionTimeOutMs { get; set; }

        /// <summary>
        /// Reads the live pylon connection state. After a link loss this stays false until the
        /// background reconnect loop manages to reopen the camera.
        /// </summary>
        public abstract bool IsConnected();
    }
}
