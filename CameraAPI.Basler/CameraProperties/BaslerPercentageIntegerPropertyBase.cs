/*
 * Maps an integer camera parameter onto a fractional value relative to its maximum. The
 * constructor looks up the parameter and caches its integer minimum and maximum. Value divides the
 * current camera value by that maximum on reads and multiplies by it on writes. When the parameter
 * is not found, IsValid is false, reads give NaN and writes are ignored.
 */
using Basler.Pylon;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerPercentageIntegerPropertyBase
    {
        #region Properties

        /// <summary>
        /// 相机对象
        /// </summary>
        protected ICamera Camera { get; private set; }

        /// <summary>
        /// 相机属性名称
        /// </summary>
        protected IntegerName PropertyName { get; private set; }

        /// <summary>
        /// Basler.Pylon.dll相机属性值参数
        /// </summary>
        protected IIntegerParameter Parameter { get; }

        /// <summary>
        /// 拓展属性值上限
        /// </summary>
        protected internal long Max { get; private set; }

        /// <summary>
        /// 拓展属性值下限
        /// </summary>
        protected internal long Min { get; private set; }

        /// <summary>
        /// 属性是否可用
        /// </summary>
        protected internal bool IsValid { get; private set; }

        /// <summary>
        /// 相机属性值
        /// </summary>
        protected internal double Value
        {
            get
            {
                if (IsValid)
                {
                    // Casting to double first avoids integer division. A camera value of 500 with
                    // Max 1000 reads as 0.5, not 0.
                    return (double)Parameter.GetValue() / Max;
                }
                else
                {
                    return double.NaN;
                }
            }
            set
            {
                if (IsValid)
                {
                    // The cast truncates toward zero. With Max 1000, a fraction of 0.2505 gives
                    // 250.5 and writes 250, and any result under Min is raised to Min.
                    long t = (long)(value * Max);

                    if (t < Min)
                        t = Min;

                    Parameter.SetValue(t);
                }
            }
        }
        #endregion

        #region Constructors
        public BaslerPercentageIntegerPropertyBase(ICamera camera, IntegerName propertyName)
        {
            Camera = camera;
            PropertyName = propertyName;
            Parameter = camera.Parameters[PropertyName];

            if (Parameter != null)
            {
                IsValid = true;
                Max = Camera.Parameters[PropertyName].GetMaximum();
                Min = Camera.Parameters[PropertyName].GetMinimum();
            }
            else
            {
                IsValid = false;

                // These are fallback limits used only while IsValid is false, when Value ignores
                // them.
                Max = long.MaxValue;
                Min = long.MinValue;
            }
        }
        #endregion
    }
}
