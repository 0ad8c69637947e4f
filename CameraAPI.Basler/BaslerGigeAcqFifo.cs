/*
 * Wraps one Basler GigE camera as a software-triggered VisionPro acquisition FIFO. The constructor
 * opens the camera, creates brightness, exposure, contrast and ROI objects, forces Mono8, sets the
 * heartbeat timeout and starts the stream grabber. Callers pair StartAcquire, which fires a
 * trigger, with CompleteAcquire, which takes the next grab result and copies it into a
 * CogImage8Grey. On a lost connection the camera is closed and a background thread keeps reopening
 * it until it reconnects or Dispose sets the shared disposed flag.
 */
using System;
using System.Threading;
using Basler.Pylon;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.VisionPro;

namespace CameraAPI.Basler
{
    public class BaslerGigeAcqFifo : BaslerAcqFifoBase
    {
        /// <summary>
        /// Volatile because Dispose writes it on the caller's thread while ReConnectLoop reads it
        /// on its own thread.
        /// </summary>
        private volatile bool disposed;

        internal BaslerGigeAcqFifo(ICamera camera, CameraInfo camInfo)
        {
            Camera = camera;
            CameraInfo = camInfo;

            ConnectionTimeOutMs = 3000;

            try
            {
                if (Camera != null)
                {
                    // Subscribed before Open so the software-trigger configuration runs on this
                    // open too.
                    Camera.CameraOpened += Configuration.SoftwareTrigger;
                    camera.ConnectionLost += Camera_ConnectionLost;
                    Camera.Open();

                    OwnedBrightnessParams = new CameraProperties.BaslerGigEAcqBrightness(camera);
                    OwnedExposureParams = new CameraProperties.BaslerGigEAcqExposure(camera);
                    OwnedContrastParams = new CameraProperties.BaslerGigEAcqContrast(camera);
                    OwnedROIParams = new CameraProperties.BaslerCogAcqROI(Camera);

                    // Mono8 matches CompleteAcquire, which copies one byte per pixel into an 8-bit
                    // grey image.
                    Camera.Parameters[PLGigECamera.PixelFormat].SetValue(PLGigECamera.PixelFormat.Mono8);

                    // TrySetValue with Nearest rounds 3000 ms to an allowed value and does not
                    // throw if the parameter cannot be set.
                    Camera.Parameters[PLTransportLayer.HeartbeatTimeout].TrySetValue(ConnectionTimeOutMs, IntegerValueCorrection.Nearest);
                    Camera.StreamGrabber.Start();
                }
            }
            catch (Exception)
            {
                // The failure is passed on, so that the factory gives null rather than a closed
                // FIFO.
                Camera.Close();
                throw;
            }
        }

        private void Camera_ConnectionLost(object sender, EventArgs e)
        {
            Camera.Close();

            // A background thread so a pending reconnect does not keep the process alive.
            var thrReConnect = new Thread(ReConnectLoop) { IsBackground = true };
            thrReConnect.Start();
        }

        /// <summary>
        /// Retries every 3 s until the camera reports connected or the FIFO is disposed; reopening
        /// reapplies the software trigger through CameraOpened.
        /// </summary>
        private void ReConnectLoop()
        {
            while (!disposed && !Camera.IsConnected)
            {
                try
                {
                    Camera.Open();
                    Camera.StreamGrabber.Start();
                }
                catch 
                {
                    // The wait happens only after a failed attempt; a successful open makes
                    // IsConnected true and ends the loop.
                    Thread.Sleep(3000);
                }
            }
        }

        public override int StartAcquire()
        {
            const int softwareTriggerTimeout = 10000;
            // Waits up to 10 s for the camera to accept a trigger and throws on timeout; the
            // return value is always 0.
            if (Camera.WaitForFrameTriggerReady(softwareTriggerTimeout, TimeoutHandling.ThrowException))
            {
                Camera.ExecuteSoftwareTrigger();
            }
            return 0;
        }

        public override ICogImage CompleteAcquire(int requestedTicket, out int ticket, out int triggerNumber)
        {
            // Blocks up to 10 s for the next frame and throws on timeout; the ticket and trigger
            // outputs are always 0.
            using (IGrabResult grabResult = Camera.StreamGrabber.RetrieveResult(10000, TimeoutHandling.ThrowException))
            {
                ticket = 0;
                triggerNumber = 0;

                if (grabResult.GrabSucceeded)
                {
                    CogImage8Grey convImg = new CogImage8Grey(grabResult.Width, grabResult.Height);

                    using ICogImage8PixelMemory convMem = convImg.Get8GreyPixelMemory(CogImageDataModeConstants.Write, 0, 0, grabResult.Width, grabResult.Height);
                    for (int h = 0; h < convMem.Height; h++)
                    {
                        // Destination rows advance by Stride, source rows by Width. Example: width
                        // 640 and stride 648 put row 2 at destination offset 1296 and source
                        // offset 1280.
                        CopyMemory(convMem.Scan0 + h * convMem.Stride, grabResult.PixelDataPointer + h * convMem.Width, (uint)convMem.Width);
                    }
                    return convImg;
                }
                // A failed grab gives null, not an exception.
                return null;
            }
        }

        public override void Dispose()
        {
            // Set first so a running reconnect loop stops at its next check.
            disposed = true;
            try
            {
                if (Camera.StreamGrabber.IsGrabbing) Camera.StreamGrabber.Stop();
            }
            catch (Exception)
            {
            }
            finally
            {
                // Runs even if stopping the grabber failed, so the camera is always closed,
                // unhooked and disposed.
                Camera.Close();
                Camera.ConnectionLost -= Camera_ConnectionLost;
                Camera.Dispose();
            }
        }

        public override int StartGrabbing()
        {
            Camera.StreamGrabber.Start();
            return 0;
        }

        public override int StopGrabbing()
        {
            Camera.StreamGrabber.Stop();
            return 0;
        }

        public override bool IsConnected()
        {
            return Camera.IsConnected;
        }
    }
}
