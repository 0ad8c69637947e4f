/*
 * Presents the GigE BlackLevelRaw parameter as VisionPro brightness; both accessors pass straight
 * through to the inherited Value.
 */
using Basler.Pylon;
using Cognex.VisionPro;

namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerGigEAcqBrightness : BaslerPercentageIntegerPropertyBase, ICogAcqBrightness
    {
        public BaslerGigEAcqBrightness(ICamera camera) : base(camera, PLGigECamera.BlackLevelRaw)
        {
        }

        public double Brightness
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
    }
}
