/*
 * Exposes the GigE ExposureTimeAbs parameter as ICogAcqExposure, with a multiplier of 1000. A
 * camera value of 5000 reads as Exposure 5, and writing 5 sends 5000.
 */
using Basler.Pylon;
using Cognex.VisionPro;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerGigEAcqExposure : BaslerFloatPropertyBase, ICogAcqExposure
    {
        public BaslerGigEAcqExposure(ICamera camera)
            : base(camera, 1000, PLGigECamera.ExposureTimeAbs)
        {
        }
        #region ICogAcqExposure Members

        /// <summary>
        /// The camera minimum divided by 1000, in the same units as Exposure.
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
