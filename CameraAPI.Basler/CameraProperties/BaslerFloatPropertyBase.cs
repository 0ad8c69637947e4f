/*
 * Adapts one floating-point camera parameter to a scaled value. The constructor looks up the
 * parameter once and records whether it exists. It also converts the camera's limits into extended
 * units by dividing them by the multiplier. Value then reads and writes through that parameter:
 * reads divide the camera value by the multiplier, and writes clamp to Min..Max in extended units
 * before multiplying back. When the parameter is missing, reads give NaN and writes do nothing.
 */
using Basler.Pylon;


namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerFloatPropertyBase
    {
        #region Properties

        /// <summary>
        /// 乘数，相机属性值与拓展属性值之间的换算系数（相机属性值 = 拓展属性值 × 乘数）。
        /// </summary>
        protected double Multiplier { get; private set; }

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
        /// 拓展属性值上限（除乘数之后的最大属性值）
        /// </summary>
        protected double Max { get; private set; }

        /// <summary>
        /// 拓展属性值下限（除乘数之后的最小属性值）
        /// </summary>
        protected double Min { get; private set; }

        /// <summary>
        /// 属性是否可用
        /// </summary>
        protected bool IsValid { get; private set; }

        /// <summary>
        /// 相机属性值
        /// </summary>
        protected double Value
        {
            get
            {
                if (IsValid)
                {
                    // With a multiplier of 1000, a camera value of 5000 reads as 5.
                    return Parameter.GetValue() / Multiplier;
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
                    double t = value;

                    // Clamping happens in extended units, before scaling. With multiplier 1000 and
                    // Max 20, setting 35 writes 20 × 1000 = 20000.
                    if (t < Min)
                        t = Min;
                    if (t > Max)
                        t = Max;

                    Parameter.SetValue(t * Multiplier);
                }
            }
        }

        #endregion

        #region Constructors

        protected BaslerFloatPropertyBase(ICamera camera, double multiplier, FloatName propertyName)
        {
            Multiplier = multiplier;
            Camera = camera;
            PropertyName = propertyName;
            Parameter = camera.Parameters[PropertyName];

            // The limits are captured only here, because their setters are private. Later changes
            // to the camera's range do not reach Min and Max.
            if (Parameter != null)
            {
                IsValid = true;
                Max = Camera.Parameters[PropertyName].GetMaximum() / Multiplier;
                Min = Camera.Parameters[PropertyName].GetMinimum() / Multiplier;
            }
            else
            {
                IsValid = false;
                // These are fallback limits for a missing parameter. Value never uses them,
                // because IsValid is false.
                Max = double.MaxValue;
                Min = double.MinValue;
            }
        }
        #endregion
    }
}
