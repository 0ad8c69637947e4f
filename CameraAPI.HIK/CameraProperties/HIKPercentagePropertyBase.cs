/*
 * Presents an integer camera feature as a fraction of its range maximum, reading current/Max and
 * writing fraction*Max. Min and Max are read once in the constructor, and IsValid records whether
 * that read worked. While it is false, reads give 0 and writes are dropped.
 */
namespace CameraAPI.HIK.CameraProperties
{
    using Cognex.VisionPro;
    using MvCamCtrl.NET;
    using System;

    public class HIKPercentagePropertyBase
    {
        protected MyCamera Camera { get; private set; }
        protected string PropertyName { get; private set; }
        protected double Multiplier { get; private set; }
        protected long Max { get; private set; }
        protected long Min { get; private set; }
        protected bool IsValid { get; private set; } = false;

        /// <summary>
        /// A Max of 0 would divide by zero, so the read returns 0 in that case, as it does on any
        /// driver error; with Max 4095 and a current value of 1024 it returns about 0.25.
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
                    MyCamera.MVCC_INTVALUE_EX value = new MyCamera.MVCC_INTVALUE_EX();
                    int result = Camera.MV_CC_GetIntValueEx_NET(PropertyName, ref value);
                    if(result == MyCamera.MV_OK && Max != 0)
                    {
                        ret = (float)value.nCurValue / Max;
                    }
                }
                catch (Exception)
                {

                }
                return ret;
            }

            // The product is truncated, so 0.5 with Max 4095 writes 2047. Results below Min are
            // raised to Min, while fractions above 1 are not lowered to Max.
            set
            {
                if (!IsValid)
                    return;

                try
                {
                    long newValue = (long)(value * Max);
                    if (newValue < Min)
                        newValue = Min;

                    Camera.MV_CC_SetIntValueEx_NET(PropertyName, newValue);

                }
                catch
                {

                }

            }
        }

        protected HIKPercentagePropertyBase(MyCamera camera, string propertyName)
        {
            Camera = camera;
            PropertyName = propertyName;
     
          
            try
            {
                MyCamera.MVCC_INTVALUE_EX value = new MyCamera.MVCC_INTVALUE_EX();
                int result = Camera.MV_CC_GetIntValueEx_NET(PropertyName, ref value);
                if (result == MyCamera.MV_OK)
                {
                    IsValid = true;
                    Max = value.nMax;
                    Min = value.nMin;
                }
            }
            catch (Exception)
            {
                IsValid = false;
            }
        }
    }
}
