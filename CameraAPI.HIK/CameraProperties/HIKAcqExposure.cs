/*
 * Passes exposure through the float property base with a multiplier of 1000, so a camera
 * ExposureTime of 5000 reads as 5 and writing 5 sends 5000.
 */
namespace CameraAPI.HIK.CameraProperties
{
    using Cognex.VisionPro;
    using MvCamCtrl.NET;

    public class HIKAcqExposure : HIKFloatPropertyBase, ICogAcqExposure
    {
        public HIKAcqExposure(MyCamera camera) : base(camera, 1000, "ExposureTime")
        {

        }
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
                Value = (float)value;
            }
        }
    }
}
