/*
 * Exposes the USB3 camera's BlackLevel as the Brightness of ICogAcqBrightness. The
 * percentage-double base class expresses it as a fraction of the black-level maximum, so reads
 * give NaN when the camera lacks that parameter.
 */
using Basler.Pylon;
using Cognex.VisionPro;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerUSB3AcqBrightness : BaslerPercentageDoublePropertyBase, ICogAcqBrightness
    {
        public BaslerUSB3AcqBrightness(ICamera camera)
            : base(camera, PLUsbCamera.BlackLevel)
        {

        }
        #region ICogAcqBrightness Members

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

        #endregion
    }
}
