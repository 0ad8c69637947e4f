/*
 * Wraps one Basler USB3 camera as a software-triggered VisionPro acquisition FIFO. It follows the
 * same open, trigger, grab and reconnect flow as the GigE class, but sets no heartbeat and waits
 * only 1 s for trigger readiness. The constructor attaches the trigger configuration and the
 * connection-lost handler, opens the camera, builds the property objects, forces Mono8 and starts
 * grabbing. StartAcquire fires one trigger, and CompleteAcquire turns the next grab result into an
 * 8-bit grey image. Dispose and the reconnect thread share the disposed flag.
 */
using System;
using System.Threading;
using Basler.Pylon;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.VisionPro;

namespace CameraAPI.Basler
{
    public class BaslerUSB3AcqFifo : BaslerAcqFifoBase
    {
        /// <summary>
        /// Volatile because it is written by Dispose and read by the reconnect thread.
        /// </summary>
        private volatile bool disposed;

        internal BaslerUSB3AcqFifo(ICamera camera, CameraInfo camInfo)
        {
            Camera = camera;
            CameraInfo = camInfo;

            try
            {
                if (Camera != null)
                {
                    // Hooked before Open so this open and every reopen by ReConnectLoop apply the
                    // software-trigger setup.
                    Camera.CameraOpened += Configuration.SoftwareTrigger;
                    camera.ConnectionLost += Camera_ConnectionLost;
                    Camera.Open();

                    OwnedBrightnessParams = new CameraProperties.BaslerUSB3AcqBrightness(camera);
                    OwnedExposureParams = new CameraProperties.BaslerUSB3AcqExposure(camera);
                    OwnedContrastParams = new CameraProperties.BaslerUSB3AcqContrast(camera);
                    OwnedROIParams = new CameraProperties.BaslerCogAcqROI(Camera);

                    // Mono8 is required because CompleteAcquire copies exactly Width bytes per row
                    // into an 8-bit image.
                    Camera.Parameters[PLUsbCamera.PixelFormat].SetValue(PLUsbCamera.PixelFormat.Mono8);
                    Camera.StreamGrabber.Start();
                }
            }
            catch (Exception)
            {
                // Any failure while opening or configuring leaves the camera closed and is passed
                // on, so that the factory gives null rather than a FIFO with unset property
                // objects.
                Camera.Close();
                throw;
            }
        }
        private void Camera_ConnectionLost(object sender, EventArgs e)
        {
            Camera.Close();
            // A background thread does the retries so the event handler returns at once.
            var thrReConnect = new Thread(ReConnectLoop) { IsBackground = true };
            thrReConnect.Start();
        }

        public override ICogImage CompleteAcquire(int requestedTicket, out int ticket, out int triggerNumber)
        {
            // Waits up to 10 s for a frame and throws on timeout. Ticket and trigger number are
            // always reported as 0.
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
                        // Copies Width bytes per row, stepping the destination by Stride and the
                        // source by Width. Example: 1280 wide with stride 1280 copies each row to
                        // the same offset in both buffers.
                        CopyMemory(convMem.Scan0 + h * convMem.Stride, grabResult.PixelDataPointer + h * convMem.Width, (uint)convMem.Width);
                    }
                    return convImg;
                }
                // A grab that did not succeed returns null.
                return null;
            }
        }

        /// <summary>
        /// Retries every 3 s until the camera reports connected or the FIFO is disposed; there is
        /// no upper bound on attempts.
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
                    // Sleeps only after a failure, so a successful reopen exits on the next
                    // IsConnected check.
                    Thread.Sleep(3000);
                }
            }
        }

        public override void Dispose()
        {
            // Flagged before teardown so the reconnect loop stops retrying against a disposed
            // camera.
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
                // In finally so close, unhook and dispose run even if stopping the grabber throws.
                Camera.Close();
                Camera.ConnectionLost -= Camera_ConnectionLost;
                Camera.Dispose();
            }
        }

        public override bool IsConnected()
        {
            return Camera.IsConnected;
        }

        public override int StartAcquire()
        {
            // One second here, against ten for GigE; a camera not ready in time throws. The result
            // is always 0.
            const int softwareTriggerTimeout = 1000;
            if (Camera.WaitForFrameTriggerReady(softwareTriggerTimeout, TimeoutHandling.ThrowException))
            {
                Camera.ExecuteSoftwareTrigger();
            }
            return 0;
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
    }
}
