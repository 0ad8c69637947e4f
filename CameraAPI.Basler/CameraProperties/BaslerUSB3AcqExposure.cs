/*
 * Exposes the USB3 ExposureTime parameter as ICogAcqExposure with a multiplier of 1000. Exposure
 * and MinExposure are camera values divided by 1000, and writes are clamped to the converted range
 * before scaling back.
 */
using Basler.Pylon;
using Cognex.VisionPro;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerUSB3AcqExposure : BaslerFloatPropertyBase, ICogAcqExposure
    {
        public BaslerUSB3AcqExposure(ICamera camera)
            : base(camera, 1000, PLUsbCamera.ExposureTime)
        {
        }

        #region ICogAcqExposure Members

        /// <summary>
        /// The camera minimum divided by 1000, for example 20 read as 0.02.
        /// </summary>
        public double MinExposure
        {
            get
            {
                return Min;
            }
        }

        public double Exposure
        {
            get
            {
                return Value;
            }
            set
            {
                Value = value;
            }
        }
        #endregion
    }
}
