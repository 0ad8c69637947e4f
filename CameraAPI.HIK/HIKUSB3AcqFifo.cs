/*
 * Runs a USB3 camera as a software-triggered acquisition FIFO that hands back 8-bit grey VisionPro
 * images. The constructor opens the device, and InitializeCamera then sets the trigger mode, pixel
 * format, property objects and a driver buffer sized to the payload, and starts grabbing. Each
 * image needs StartAcquire to fire the software trigger and CompleteAcquire to wait for the frame
 * and copy it out. Frame reads, payload updates and Dispose share the driver buffer under one
 * lock. On a disconnect, the driver's exception callback tears the device down and reconnects,
 * rebuilding the same state.
 */
using CameraAPI.HIK.CameraProperties;
using Cognex.Designer.AlignPlus.CameraAPI.Common;
using Cognex.VisionPro;
using MvCamCtrl.NET;
using System;
using System.Runtime.InteropServices;

namespace CameraAPI.HIK
{
    public class HIKUSB3AcqFifo : HIKAcqFifoBase
    {
        /// <summary>
        /// Byte size of the driver buffer, passed to the driver on every frame read as the buffer's
        /// capacity.
        /// </summary>
        uint nPayloadSize = 0;
        /// <summary>
        /// Unmanaged frame buffer from AllocHGlobal; it is replaced on each payload update and
        /// freed in Dispose.
        /// </summary>
        private IntPtr pBufForDriver = IntPtr.Zero;
        object mBufForDriverLock = new object();
        /// <summary>
        /// Set from the open and initialize results and from the disconnect callback; IsConnected
        /// only returns it.
        /// </summary>
        bool mIsConnected = false;
        /// <summary>
        /// Volatile because Dispose sets it on the caller's thread while the reconnect loop reads
        /// it on the driver's callback thread.
        /// </summary>
        volatile bool mDisposed = false;

        // Call back function to receive camera exception
        // 注册的回调函数，用以接收相机相关异常
        private MyCamera.cbExceptiondelegate mExceptionCallback;
        /// <summary>
        /// A failed open destroys the handle and leaves the FIFO disconnected, with no property
        /// objects and no buffer; nothing is thrown.
        /// </summary>
        internal HIKUSB3AcqFifo(MyCamera camera,CameraInfo cameraInfo)
        {
            CameraInfo = cameraInfo;
            Camera = camera;

            // 为相机注册异常回调函数
            // 此处为了保持和回调函数的强引用，以防止垃圾回收事件被回收
            mExceptionCallback = new MyCamera.cbExceptiondelegate(Exceptiondelegate);

            int nRet = Camera.MV_CC_OpenDevice_NET();
            if (MyCamera.MV_OK != nRet)
            {
                Console.WriteLine("Open device failed:{0:x8}", nRet);
                Camera.MV_CC_DestroyDevice_NET();
            }
            else
            {
                nRet = InitializeCamera();
                mIsConnected = MyCamera.MV_OK == nRet;
            }

            
        }

        /// <summary>
        /// Returns the StartGrabbing result; the results of the callback registration and the enum
        /// writes are ignored. With trigger mode on and a software source, frames arrive only after
        /// StartAcquire fires a trigger.
        /// </summary>
        int InitializeCamera()
        {
            int nRet = MyCamera.MV_OK;
            // ch:注册相机连接状态改变回调函数 | en:Register exception callback function
            Camera.MV_CC_RegisterExceptionCallBack_NET(mExceptionCallback, IntPtr.Zero);
            GC.KeepAlive(mExceptionCallback);



            Camera.MV_CC_SetEnumValue_NET(PROP_ACQUISITION_MODE, (uint)MyCamera.MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_CONTINUOUS);    // Set continuous mode.

            Camera.MV_CC_SetEnumValue_NET(PROP_TRIGGER_MODE, (uint)MyCamera.MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON);           // Set trigger mode.

            Camera.MV_CC_SetEnumValue_NET(PROP_TRIGGER_SOURCE, (uint)MyCamera.MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE);         // Set trigger source as software.


            UpdatePayloadSize();

            OwnedBrightnessParams = new HIKAcqBrightness(Camera);
            OwnedExposureParams = new HIKAcqExposure(Camera);
            OwnedContrastParams = new HIKAcqContrast(Camera);

            OwnedROIParams = new HIKAcqROI(Camera);
            // The pixel format is set after the first payload read, but StartGrabbing below reads
            // the payload size again, so the buffer fits Mono8 frames at one byte per pixel, which
            // the row copy in CompleteAcquire relies on.
            Camera.MV_CC_SetEnumValue_NET(PROP_PIXEL_FORMAT, (uint)MyCamera.MvGvspPixelType.PixelType_Gvsp_Mono8);

            // start grab image
            nRet = StartGrabbing();
            if (MyCamera.MV_OK != nRet)
            {
                Console.WriteLine("Start grabbing failed:{0:x8}", nRet);
                return nRet;
            }
            return nRet;
        }

        /// <summary>
        /// Releases the device but keeps the buffer, which the next InitializeCamera replaces
        /// through UpdatePayloadSize; exceptions are swallowed so the reconnect loop can carry on.
        /// </summary>
        void DeInitializeCamera()
        {
            if(Camera!=null)
            {
                try
                {
                    // stop grab image
                    Camera.MV_CC_StopGrabbing_NET();

                    // close device
                    Camera.MV_CC_CloseDevice_NET();

                    // destroy handle
                    Camera.MV_CC_DestroyDevice_NET();
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// If the read fails, the old buffer and size stay in place. Otherwise the old buffer is
        /// freed before the new one is allocated, so no frame read may run in between, which the
        /// lock ensures.
        /// </summary>
        void UpdatePayloadSize()
        {
            int nRet = MyCamera.MV_OK;
            if (Camera != null)
            {
                // Get payload size
                MyCamera.MVCC_INTVALUE stParam = new MyCamera.MVCC_INTVALUE();
                nRet = Camera.MV_CC_GetIntValue_NET(PROP_PAYLOAD_SIZE, ref stParam);
                if (MyCamera.MV_OK != nRet)
                {
                    Console.WriteLine("Get PayloadSize failed:{0:x8}", nRet);
                    return;
                }
                else
                {
                    // Under the lock, so that no acquisition reads the buffer while it is replaced.
                    lock (mBufForDriverLock)
                    {
                        nPayloadSize = stParam.nCurValue;
                        if (pBufForDriver != System.IntPtr.Zero)
                        {
                            Marshal.FreeHGlobal(pBufForDriver);
                        }
                        pBufForDriver = Marshal.AllocHGlobal((Int32)nPayloadSize);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on the driver's callback thread and blocks there until the camera is back. The loop
        /// has no exit except a successful reconnect or disposing the FIFO.
        /// </summary>
        private void Exceptiondelegate(UInt32 nMsgType, IntPtr pUser)
        {
            if (nMsgType == MyCamera.MV_EXCEPTION_DEV_DISCONNECT)
            {
                mIsConnected = false;
                DeInitializeCamera();

                // The saved device info lets each attempt create a fresh handle on the same camera
                // object.
                MyCamera.MV_CC_DEVICE_INFO stDevInfo = (MyCamera.MV_CC_DEVICE_INFO)CameraInfo.Data;
                while (!mDisposed)
                {
                    // Waits 3 s after a failed create or a failed initialize, but only 5 ms after
                    // a failed open, before trying again; after an open or initialize failure the
                    // new handle is destroyed before the next try.
                    int nRet = Camera.MV_CC_CreateDevice_NET(ref stDevInfo);
                    if (nRet != MyCamera.MV_OK)
                    {
                        // may be disconnected
                        System.Threading.Thread.Sleep(3000);
                        continue;
                    }

                    nRet = Camera.MV_CC_OpenDevice_NET();
                    if (MyCamera.MV_OK != nRet)
                    {
                        System.Threading.Thread.Sleep(5);
                        Camera.MV_CC_DestroyDevice_NET();
                        continue;
                    }
                    else
                    {
                        // online
                        // 连接成功
                        nRet = InitializeCamera();
                        if (nRet != MyCamera.MV_OK)
                        {
                            // may be disconnected
                            System.Threading.Thread.Sleep(3000);
                            Camera.MV_CC_DestroyDevice_NET();
                            continue;
                        }

                        mIsConnected = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the payload size before starting, so a changed ROI or pixel format gets a buffer
        /// of the right size; returns -1 when there is no camera.
        /// </summary>
        public override int StartGrabbing()
        {
            // Get payload size (According with Width,Height , PixelFormat ) 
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
        /// Fires one software trigger; returns -1 when the driver reports a non-OK code, and 0
        /// otherwise.
        /// </summary>
        public override int StartAcquire()
        {
            int nRet = MyCamera.MV_OK;

            try
            {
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
        /// Waits up to 10,000 ms for one frame. The ticket and trigger number are always 0, and a
        /// timeout, a driver error or an exception each give null.
        /// </summary>
        public override ICogImage CompleteAcquire(int requestedTicket, out int ticket, out int triggerNumber)
        {
            int nRet = MyCamera.MV_OK;
            ticket = 0;
            triggerNumber = 0;

            try
            {
                MyCamera.MV_FRAME_OUT_INFO_EX stFrameInfo = new MyCamera.MV_FRAME_OUT_INFO_EX();
                // The lock covers the driver's write into the shared buffer and the copy out of it,
                // so that the buffer is not replaced or freed in between.
                lock (mBufForDriverLock)
                {
                    nRet = Camera.MV_CC_GetOneFrameTimeout_NET(pBufForDriver, nPayloadSize, ref stFrameInfo, 10000);
                    if (nRet == MyCamera.MV_OK)
                    {
                        var cogImage = new CogImage8Grey((int)stFrameInfo.nWidth, (int)stFrameInfo.nHeight);
                        using var pixelMemory = cogImage.Get8GreyPixelMemory(CogImageDataModeConstants.Write, 0, 0, (int)stFrameInfo.nWidth, (int)stFrameInfo.nHeight);
                        for (int i = 0; i < pixelMemory.Height; i++)
                        {
                            // Copies row by row because the driver's rows are packed at Width
                            // bytes while the image rows are Stride apart: with width 1000 and
                            // stride 1024, row 3 is read from offset 3000 and written at offset
                            // 3072.
                            CopyMemory(pixelMemory.Scan0 + i * pixelMemory.Stride, pBufForDriver + i * pixelMemory.Width, (uint)pixelMemory.Width);
                        }
                        return cogImage;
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

        public override void Dispose()
        {
            // Set first, so a reconnect loop running in the callback leaves at its next check
            // instead of opening the device again.
            mDisposed = true;
            if (Camera != null)
            {
                try
                {
                    // stop grab image
                    Camera.MV_CC_StopGrabbing_NET();

                    // close device
                    Camera.MV_CC_CloseDevice_NET();

                    // destroy handle 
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
        /// Does not ask the camera: it shows the last open or reconnect result, and turns false as
        /// soon as the disconnect callback runs.
        /// </summary>
        public override bool IsConnected()
        {
            return mIsConnected;
        }
    }
}
