/*
 * Exposes the camera's BlackLevel as brightness by inverting the base class's fraction of the
 * maximum, so brightness 0.25 writes a fraction of 0.75.
 */
namespace CameraAPI.HIK.CameraProperties
{
    using Cognex.VisionPro;
    using MvCamCtrl.NET;

    public class HIKAcqBrightness : HIKPercentagePropertyBase, ICogAcqBrightness
    {
        public HIKAcqBrightness(MyCamera camera) : base(camera, "BlackLevel")
        {

        }

        public double Brightness
        {
            get
            {
                return 1 - Value;
            }

            set
            {
                Value = 1 - (float)value;
            }
        }
    }
}
