/*
 * Maps a floating-point camera parameter onto a fraction of its maximum. The constructor looks up
 * the parameter and caches its minimum and maximum in camera units. Value divides by that cached
 * maximum on reads and multiplies by it on writes. When the parameter is not found, IsValid is
 * false, reads return NaN and writes do nothing.
 */
using Basler.Pylon;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerPercentageDoublePropertyBase
    {
        #region Properties
        /// <summary>
        /// 相机对象
        /// </summary>
        protected ICamera Camera { get; private set; }

        /// <summary>
        /// 相机属性名称
        /// </summary>
        protected FloatName PropertyName { get; private set; }

        /// <summary>
        /// Basler.Pylon.dll相机属性值参数
        /// </summary>
        protected IFloatParameter Parameter { get; }

        /// <summary>
        /// 拓展属性值上限
        /// </summary>
        protected internal double Max { get; private set; }

        /// <summary>
        /// 拓展属性值下限
        /// </summary>
        protected internal double Min { get; private set; }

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
                    return Parameter.GetValue() / Max;
                else
                    return double.NaN;
            }
            set
            {
                if (IsValid)
                {
                    // Value is a fraction of Max. With Max 24 and Min 0, setting 0.5 writes 12,
                    // and a negative fraction is raised to Min.
                    double t = value * Max;

                    if (t < Min)
                        t = Min;

                    Parameter.SetValue(t);
                }
            }
        }
        #endregion

        #region Constructors
        public BaslerPercentageDoublePropertyBase(ICamera camera, FloatName propertyName)
        {
            Camera = camera;
            PropertyName = propertyName;
            Parameter = camera.Parameters[PropertyName];

            if (Parameter != null)
            {
                IsValid = true;

                // Max and Min stay in camera units here; only Value is scaled.
                Max = Camera.Parameters[PropertyName].GetMaximum();
                Min = Camera.Parameters[PropertyName].GetMinimum();
            }
            else
            {
                IsValid = false;

                // These are fallback limits for a missing parameter. Value never uses them because
                // IsValid is false, but Min and Max stay readable inside the assembly.
                Max = long.MaxValue;
                Min = long.MinValue;
            }
        }
        #endregion
    }
}
