/*
 * Maps contrast onto the camera's Gain as a fraction of its range maximum; with a Max of 20,
 * contrast 0.5 writes gain 10 and reads back 0.5.
 */
namespace CameraAPI.HIK.CameraProperties
{
    using Cognex.VisionPro;
    using MvCamCtrl.NET;

    public class HIKAcqContrast : HIKFloatPropertyBase, ICogAcqContrast
    {
        public HIKAcqContrast(MyCamera camera) : base(camera, 1, "Gain")
        {

        }

        public double Contrast 
        {
            get
            {
                return Value / Max;
            }

            set
            {
                Value = (float)(value * Max);
            }
        }
    }
}
