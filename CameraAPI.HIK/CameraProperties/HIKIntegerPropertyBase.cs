/*
 * Wraps one integer camera feature and keeps its name, its last-read Min, Max and Step, and
 * whether the last read worked. Value reads the live value from the camera on each get and clamps
 * each set to the stored range. ReReadParams refreshes the stored range. Callers need it when
 * other features change the allowed range, as the ROI code does before each query.
 */
namespace CameraAPI.HIK.CameraProperties
{
    using MvCamCtrl.NET;
    using System;

    public class HIKIntegerPropertyBase
    {
        protected MyCamera Camera { get; private set; }
        public string PropertyName { get; private set; }

        public long Max { get; private set; } = 0;
        public long Min { get; private set; } = 0;
        public long Step { get; private set; } = 0;
        /// <summary>
        /// False until a read succeeds; while it is false, Value reads as 0 and ignores writes.
        /// </summary>
        public bool IsValid { get; private set; } = false;
        public long Value
        {
            get
            {
                long ret = 0;
                if (!IsValid)
                    return 0;
                try
                {
                    MyCamera.MVCC_INTVALUE_EX value = new MyCamera.MVCC_INTVALUE_EX();
                    int result = Camera.MV_CC_GetIntValueEx_NET(PropertyName, ref value);
                    if (result == MyCamera.MV_OK)
                    {
                        ret = value.nCurValue;
                    }
                }
                catch (Exception)
                {

                }
                return ret;
            }
            // Clamps to the stored range without rounding to Step: with Min 64 and Max 2448, 5000
            // is written as 2448 and 10 as 64. The driver's return code is ignored.
            set
            {
                if (!IsValid)
                    return;
                try
                {
                    long newValue = value;
                    if (newValue < Min)
                        newValue = Min;

                    if (newValue > Max)
                        newValue = Max;

                    Camera.MV_CC_SetIntValueEx_NET(PropertyName, newValue);
                }
                catch
                {
                }
            }
        }

        protected internal HIKIntegerPropertyBase(MyCamera camera, string propertyName)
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
                    Step = value.nInc;
                }
            }
            catch (Exception)
            {
                IsValid = false;
            }
        }

        /// <summary>
        /// A non-OK result leaves the previous range and IsValid as they were; only an exception
        /// clears IsValid, and any success sets it again.
        /// </summary>
        public void ReReadParams()
        {
            try
            {
                MyCamera.MVCC_INTVALUE_EX value = new MyCamera.MVCC_INTVALUE_EX();
                int result = Camera.MV_CC_GetIntValueEx_NET(PropertyName, ref value);
                if (result == MyCamera.MV_OK)
                {
                    IsValid = true;
                    Max = value.nMax;
                    Min = value.nMin;
                    Step = value.nInc;
                }
            }
            catch (Exception)
            {
                IsValid = false;
            }
        }
    }
}
