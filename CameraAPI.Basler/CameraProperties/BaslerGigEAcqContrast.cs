/*
 * Exposes the GigE camera's raw integer gain as the Contrast of ICogAcqContrast. The
 * percentage-integer base class expresses it as a fraction of the gain maximum.
 */
using Basler.Pylon;
using Cognex.VisionPro;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerGigEAcqContrast : BaslerPercentageIntegerPropertyBase, ICogAcqContrast
    {
        public BaslerGigEAcqContrast(ICamera camera)
            : base(camera, PLGigECamera.GainRaw)
        {

        }
        #region ICogAcqContrast Members

        public double Contrast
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
