/*
 * Wraps one Pylon integer parameter, caching its minimum, maximum and increment, and clamps writes
 * to the cached range. When the camera has no such parameter, IsValid is false, reads return 0,
 * writes do nothing and all limits are 0.
 */
using Basler.Pylon;

namespace CameraAPI.Basler.CameraProperties
{
    /// <summary>
    /// Base class for Integer parameters
    /// Take care of reading Min Max Step
    /// </summary>
    public class BaslerIntegerPropertyBase
    {
        protected ICamera Camera { get; private set; }

        protected IntegerName PropertyName { get; private set; }

        protected IIntegerParameter Parameter { get; }
        protected internal long Max { get; private set; }
        protected internal long Min { get; private set; }
        protected internal long Step { get; private set; }
        protected internal bool IsValid { get; private set; }

        /// <summary>
        /// Writes are clamped to the cached Min and Max, not to Step, and the cache stays stale
        /// until ReReadParams. Example: with Min 16 and Max 1920, setting 5000 writes 1920 and
        /// setting 4 writes 16.
        /// </summary>
        protected internal long Value
        {
            get
            {
                if (IsValid) return Parameter.GetValue();
                return 0;
            }
            set
            {
                if (IsValid)
                {
                    var valueToSet = value;
                    if (valueToSet < Min) valueToSet = Min;
                    if (valueToSet > Max) valueToSet = Max;
                    Parameter.SetValue(valueToSet);
                }
            }
        }

        public BaslerIntegerPropertyBase(ICamera camera, IntegerName propertyName)
        {
            Camera = camera;
            PropertyName = propertyName;
            Parameter = camera.Parameters[PropertyName];
            // A null parameter marks the property invalid instead of failing construction.
            if (Parameter != null)
            {
                IsValid = true;
                Max = Parameter.GetMaximum();
                Min = Parameter.GetMinimum();
                Step = Parameter.GetIncrement();
            }
            else
            {
                IsValid = false;
                Max = 0;
                Min = 0;
                Step = 0;
            }
        }

        /// <summary>
        /// Callers run this before using limits that other parameters may have changed, such as an
        /// offset range after a width change.
        /// </summary>
        public void ReReadParams()
        {
            if (IsValid)
            {
                Max = Parameter.GetMaximum();
                Min = Parameter.GetMinimum();
                Step = Parameter.GetIncrement();
            }
            else
            {
                Max = 0;
                Min = 0;
                Step = 0;
            }
        }
    }
}
