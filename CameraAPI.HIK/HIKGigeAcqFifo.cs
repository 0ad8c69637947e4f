/*
 * Drives one GigE camera as a software-triggered Mono8 source and turns each trigger into a
 * CogImage8Grey. The constructor opens the device and calls InitializeCamera. That call registers
 * the disconnect callback, sets the packet size, trigger mode and heartbeat, builds the parameter
 * objects and starts grabbing, and starting grabbing sizes the unmanaged frame buffer.
 * StartAcquire sends the trigger command. CompleteAcquire waits up to ten seconds for the frame in
 * that buffer and copies it out row by row. UpdatePayloadSize, CompleteAcquire and Dispose all
 * take mBufForDriverLock, so a frame is never read from a buffer that is being replaced or freed.
 */
using System;
using Cognex.VisionPro;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using System.Threading;
using MvCamCtrl.NET;
using System.Runtime.InteropServices;
using System.Drawing.Imaging;
using CameraAPI.HIK.CameraProperties;

namespace CameraAPI.HIK
{
    /// <summary>
    /// FIFO for one opened GigE camera; USB3 cameras have HIKUSB3AcqFifo. If the camera reports a
    /// disconnect, it blocks in the SDK exception callback until the camera is reopened and
    /// reconfigured, or the FIFO is disposed.
    /// </summary>
    public class HIKGigeAcqFifo : HIKAcqFifoBase
    {
        /// <summary>
        /// Byte length of one frame as the camera reports it, and always the allocated length of
        /// pBufForDriver. Both values change together under the lock.
        /// </summary>
        private UInt32               nPayloadSize;
        /// <summary>
        /// Unmanaged buffer owned by this object. UpdatePayloadSize replaces it and Dispose frees
        /// it.
        /// </summary>
        private IntPtr               pBufForDriver = IntPtr.Zero;
        /// <summary>
        /// Kept in a field so the delegate stays reachable while native code holds a pointer to it.
        /// Otherwise the garbage collector could collect it and the SDK would call into freed code.
        /// </summary>
        private MyCamera.cbExceptiondelegate mExceptionCallback;
        private object                  mBufForDriverLock = new object();
        private bool                    mIsConnected = false;
        /// <summary>
        /// Dispose writes this flag on one thread while the reconnect loop reads it on the SDK
        /// callback thread. Volatile makes the loop see the change and stop.
        /// </summary>
        private volatile bool           mDisposed = false;
        
        internal HIKGigeAcqFifo(MyCamera camera, CameraInfo cameraInfo)
        {
            // Must be set before InitializeCamera runs, because that method writes this value to
            // the camera as the heartbeat timeout.
            ConnectionTimeOutMs = 3000;
            CameraInfo      = cameraInfo;
            Camera          = camera;

            // Created before the device is opened, because InitializeCamera registers this
            // delegate with the SDK.
            mExceptionCallback = new MyCamera.cbExceptiondelegate(Exceptiondelegate);
            // Open camera
            int nRet = Camera.MV_CC_OpenDevice_NET();
            // On an open failure the handle is destroyed and mIsConnected stays false. The object
            // is still constructed, so the caller finds out only through IsConnected.
            if (nRet != MyCamera.MV_OK)
            {
                Console.WriteLine("Open device failed:{0:x8}", nRet);
                Camera.MV_CC_DestroyDevice_NET();
            }
            else
            {
                nRet = InitializeCamera();
                mIsConnected = nRet == MyCamera.MV_OK;
            }
        }

        /// <summary>
        /// Runs on an SDK thread. On disconnect it tears down the handle, then retries until the
        /// camera is recreated, opened and initialised again, or the FIFO is disposed. mIsConnected
        /// is false for the whole time it is retrying.
        /// </summary>
        private void Exceptiondelegate(uint nMsgType, IntPtr pUser)
        {
            // Other exception message types are ignored.
            if (nMsgType == MyCamera.MV_EXCEPTION_DEV_DISCONNECT)
            {
                mIsConnected = false;
                // Stops, closes and destroys the old handle, so that MV_CC_CreateDevice_NET can
                // create a fresh one.
                DeInitializeCamera();

                //Get target cameras
                MyCamera.MV_CC_DEVICE_INFO stDeviceInfo = (MyCamera.MV_CC_DEVICE_INFO)CameraInfo.Data;
                // Each failed step waits and retries: 3 s after a create failure, 5 ms plus a
                // destroy after an open failure, and 3 s plus a destroy after an initialisation
                // failure. The SDK thread stays inside this callback until the camera is back or
                // Dispose sets mDisposed.
                while (!mDisposed)
                {
                    // Open cameras
                    int nRet = Camera.MV_CC_CreateDevice_NET(ref stDeviceInfo);
                    if (nRet != MyCamera.MV_OK)
                    {
                        Thread.Sleep(3000);
                        continue;
                    }
                    nRet = Camera.MV_CC_OpenDevice_NET();
                    if (nRet != MyCamera.MV_OK)
                    {
                        Thread.Sleep(5);
                        // The handle is destroyed before the next attempt, so every retry starts
                        // again from a fresh create.
                        Camera.MV_CC_DestroyDevice_NET();
                        continue;
                    }
                    nRet = InitializeCamera();
                    // Start grab image
                    if (nRet != MyCamera.MV_OK)
                    {
                        Thread.Sleep(3000);
                        Camera.MV_CC_DestroyDevice_NET();
                        continue;
                    }
                    // Set only after grabbing has restarted, so IsConnected reports true only once
                    // frames can be acquired again.
                    mIsConnected = true;
                    break;
                }
            }
        }

        private int InitializeCamera()
        {
            int nRet = MyCamera.MV_OK;
            // Registered again on every initialisation, because after a reconnect the callback
            // must be attached to the newly created handle.
            Camera.MV_CC_RegisterExceptionCallBack_NET(mExceptionCallback, IntPtr.Zero);
            GC.KeepAlive(mExceptionCallback);
            // Calculate packet size
            int nPacketSize = Camera.MV_CC_GetOptimalPacketSize_NET();

            // A result of zero or less is an error code rather than a size. It is logged, and
            // initialisation continues with the camera's current packet size.
            if (nPacketSize > 0)
            {
                nRet = Camera.MV_CC_SetIntValueEx_NET(PROP_GEV_SCPS_PACKET_SIZE, nPacketSize);
                if (nRet != MyCamera.MV_OK)
                {
                    Console.WriteLine("Warning: Set Packet Size failed {0:x8}", nRet);
                }
            }
            else
            {
                Console.WriteLine("Warning: Get Packet Size failed {0:x8}", nPacketSize);
            }

            // Continuous mode with the trigger on and a software source means the camera captures
            // a frame only when StartAcquire sends TriggerSoftware.
            Camera.MV_CC_SetEnumValue_NET(PROP_ACQUISITION_MODE, (uint)MyCamera.MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_CONTINUOUS);
            Camera.MV_CC_SetEnumValue_NET(PROP_TRIGGER_MODE, (uint)MyCamera.MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON);
            Camera.MV_CC_SetEnumValue_NET(PROP_TRIGGER_SOURCE, (uint)MyCamera.MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE);
            // The int goes through uint before widening. 3000 stays 3000, but a negative value
            // would wrap; for example, -1 becomes 4294967295.
            Camera.MV_CC_SetIntValueEx_NET(PROP_GEV_HEART_BEAT_TIMEOUT, (long)((uint)ConnectionTimeOutMs));

            // Read here and again in StartGrabbing. The second read comes after the pixel format
            // is set to Mono8, so the final buffer size matches the format actually streamed.
            UpdatePayloadSize();

            // New parameter objects bound to Camera replace the previous ones on every
            // initialisation, including each reconnect.
            OwnedBrightnessParams = new HIKAcqBrightness(Camera);
            OwnedExposureParams = new HIKAcqExposure(Camera);
            OwnedContrastParams = new HIKAcqContrast(Camera);
            OwnedROIParams = new HIKAcqROI(Camera);

            Camera.MV_CC_SetEnumValue_NET(PROP_PIXEL_FORMAT, (uint)MyCamera.MvGvspPixelType.PixelType_Gvsp_Mono8);

            // Only this call's result decides whether the constructor and the reconnect loop treat
            // initialisation as successful.
            nRet = StartGrabbing();

            if (nRet != MyCamera.MV_OK)
            {
                Console.WriteLine("Start grabbing failed:{0:x8}", nRet);
                return nRet;
            }
            return nRet;
        }

        /// <summary>
        /// Used by the disconnect path. Return codes are ignored and exceptions are swallowed,
        /// because the device may already be gone when teardown runs.
        /// </summary>
        private void DeInitializeCamera()
        {
            if (Camera != null)
            {
                try
                {
                    Camera.MV_CC_StopGrabbing_NET();
                    Camera.MV_CC_CloseDevice_NET();
                    Camera.MV_CC_DestroyDevice_NET();
                }
                catch (Exception)
                {
                    //Nothing
                }
            }
        }

        /// <summary>
        /// If reading PayloadSize fails, the previous buffer and size stay in place unchanged.
        /// </summary>
        private void UpdatePayloadSize()
        {
            int nRet = MyCamera.MV_OK;
            if (Camera != null)
            {
                MyCamera.MVCC_INTVALUE stParam = new MyCamera.MVCC_INTVALUE();

                nRet = Camera.MV_CC_GetIntValue_NET(PROP_PAYLOAD_SIZE, ref stParam);

                if (nRet != MyCamera.MV_OK)
                {
                    Console.WriteLine("Get PayloadSize failed:{0:x8}", nRet);
                }
                else
                {
                    // Under the lock, so that no acquisition reads the buffer while it is replaced.
                    lock (mBufForDriverLock)
                    {
                        nPayloadSize = stParam.nCurValue;

                        if (pBufForDriver != System.IntPtr.Zero)
                        {
                            //Release existing buffer, if any
                            Marshal.FreeHGlobal(pBufForDriver);
                        }
                        //Allocate new buffer
                        pBufForDriver = Marshal.AllocHGlobal((int)nPayloadSize);
                    }
                }
            }
        }

        /// <summary>
        /// Resizes the buffer before streaming starts, so it matches the current payload. Returns
        /// -1 when there is no handle.
        /// </summary>
        public override int StartGrabbing()
        {
            UpdatePayloadSize();
            if (Camera != null)
            {
                return Camera.MV_CC_StartGrabbing_NET();
            }
            return -1;
        }

        public override int StopGrabbing()
        {
            if (Camera != null)
            {
                return Camera.MV_CC_StopGrabbing_NET();
            }
            return -1;
        }

        /// <summary>
        /// Returns -1 when the camera rejects the trigger command and 0 otherwise. An exception
        /// also leads to 0. The frame itself is collected by CompleteAcquire.
        /// </summary>
        public override int StartAcquire()
        {
            int nRet = MyCamera.MV_OK;
            try
            {
                // Trigger command
                nRet = Camera.MV_CC_SetCommandValue_NET(CMD_TRIGGER_SOFTWARE);

                if (nRet != MyCamera.MV_OK)
                {
                    return -1;
                }
            }
            catch (Exception)
            {

            }
            return 0;
        }

        /// <summary>
        /// Ticket and trigger number are always 0. The result is null on a 10000 ms timeout, on any
        /// other SDK error, or on any exception.
        /// </summary>
        public override ICogImage CompleteAcquire(int requestedTicket, out int ticket, out int triggerNumber)
        {
            int nRet = MyCamera.MV_OK;
            ticket = 0;
            triggerNumber = 0;
            try
            {
                MyCamera.MV_FRAME_OUT_INFO_EX stFrameInfo = new MyCamera.MV_FRAME_OUT_INFO_EX();

                // The lock keeps the buffer from being read by two acquisitions at once, and from
                // being replaced or freed until the frame is copied out.
                lock(mBufForDriverLock)
                {
                    // Get one frame
                    nRet = Camera.MV_CC_GetOneFrameTimeout_NET(pBufForDriver, nPayloadSize, ref stFrameInfo, 10000);
                    if (nRet == MyCamera.MV_OK)
                    {
                        // The source rows are packed at Width bytes each, while Cognex rows can be
                        // padded to Stride. For example, with a width of 1000 and a stride of
                        // 1024, row 2 is read from source offset 2000 and written at destination
                        // offset 2048.
                        CogImage8Grey image = new CogImage8Grey((int)stFrameInfo.nWidth, (int)stFrameInfo.nHeight);
                        using ICogImage8PixelMemory pm = image.Get8GreyPixelMemory(CogImageDataModeConstants.Write, 0, 0, (int)stFrameInfo.nWidth, (int)stFrameInfo.nHeight);
                        for(int i=0; i<pm.Height; i++)
                        {
                            CopyMemory(pm.Scan0 + i * pm.Stride, pBufForDriver + i * pm.Width, (uint)pm.Width);
                        }
                        // The using block releases the pixel memory and the lock is released when
                        // the method returns, after the copy out of the shared buffer is complete.
                        return image;
                    }
                    else
                    {
                        Console.WriteLine("No data:{0:x8}", nRet);
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }            
        }

        /// <summary>
        /// mDisposed is set first, so a reconnect loop running on the SDK thread stops at its next
        /// check.
        /// </summary>
        public override void Dispose()
        {
            mDisposed = true;
            if (Camera != null)
            {
                try
                {
                    Camera.MV_CC_StopGrabbing_NET();
                    Camera.MV_CC_CloseDevice_NET();
                    Camera.MV_CC_DestroyDevice_NET();
                    // The buffer is freed once grabbing has stopped, under the lock, and cleared so
                    // that a second Dispose frees nothing.
                    lock (mBufForDriverLock)
                    {
                        Marshal.FreeHGlobal(pBufForDriver);
                        pBufForDriver = IntPtr.Zero;
                    }
                }
                catch (Exception)
                {

                }
            }
        }

        /// <summary>
        /// Reads false while the disconnect callback is still retrying, and also when the open in
        /// the constructor failed.
        /// </summary>
        public override bool IsConnected()
        {
            return mIsConnected;
        }
    }

}
