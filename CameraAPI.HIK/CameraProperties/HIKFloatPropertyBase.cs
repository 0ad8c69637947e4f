/*
 * Wraps one float camera feature in scaled units: camera values are divided by Multiplier on read
 * and multiplied by it on write. The range is read once in the constructor and converted to the
 * same scaled units. IsValid records whether that first read worked. On an invalid feature, reads
 * report 0 and writes do nothing. Driver exceptions are swallowed.
 */
namespace CameraAPI.HIK.CameraProperties
{
    using MvCamCtrl.NET;
    using System;

    public class HIKFloatPropertyBase
    {
        protected MyCamera Camera { get; private set; }
        protected string PropertyName { get; private set; }
        protected float Multiplier { get; private set; }
        protected float Max { get; private set; }
        protected float Min { get; private set; }
        protected bool IsValid { get; private set; } = false;
        /// <summary>
        /// Reads the live value on each get; a failed read or an exception also gives 0, the same
        /// as a real 0.
        /// </summary>
        protected float Value 
        { 
            get
            {
                float ret = 0;
                if (!IsValid)
                    return 0;
                try
                {
                    MyCamera.MVCC_FLOATVALUE value = new MyCamera.MVCC_FLOATVALUE();
                    int result = Camera.MV_CC_GetFloatValue_NET(PropertyName, ref value);
                    if (result == MyCamera.MV_OK)
                    {
                        ret = value.fCurValue / Multiplier;
                    }
                }
                catch
                {

                }
                return ret;
            }
            // Clamps in scaled units before scaling back: with Min 0.015, Max 1000 and Multiplier
            // 1000, setting 2000 writes 1,000,000 to the camera. The driver's return code is
            // ignored.
            set
            {
                if (!IsValid)
                    return;
                try
                {
                    float newValue = value;
                    if (newValue < Min)
                        newValue = Min;

                    if (newValue > Max)
                        newValue = Max;

                    Camera.MV_CC_SetFloatValue_NET(PropertyName, newValue * Multiplier);
                }
                catch
                {

                }

            }
        }
        /// <summary>
        /// Max and Min are fixed here and never refreshed, so a range the camera changes later is
        /// not seen.
        /// </summary>
        public HIKFloatPropertyBase(MyCamera camera, float multiplier, string propertyName)
        {
            Camera = camera;
            PropertyName = propertyName;
            Multiplier = multiplier;
            try
            {
                MyCamera.MVCC_FLOATVALUE value = new MyCamera.MVCC_FLOATVALUE();
                int result = Camera.MV_CC_GetFloatValue_NET(PropertyName, ref value);
                if (result == MyCamera.MV_OK)
                {
                    IsValid = true;
                    Max = value.fMax / Multiplier;
                    Min = value.fMin / Multiplier;
                }
            }
            catch (Exception)
            {
                IsValid = false;
            }
        }
    }
}
