/*
 * Exposes the USB3 camera's floating-point Gain as the Contrast of ICogAcqContrast. The
 * percentage-double base class expresses it as a fraction of the gain maximum, with writes raised
 * to the gain minimum.
 */
using Basler.Pylon;
using Cognex.VisionPro;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerUSB3AcqContrast : BaslerPercentageDoublePropertyBase, ICogAcqContrast
    {
        public BaslerUSB3AcqContrast(ICamera camera)
            : base(camera, PLUsbCamera.Gain)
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
