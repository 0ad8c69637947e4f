/*
 * Exposes the camera's Width, Height, OffsetX and OffsetY integer parameters as a VisionPro region
 * of interest. Step sizes are captured once at construction. The limit getters re-read their
 * parameter before answering, so each reflects the camera's current range. Setting a region zeroes
 * the offsets, then writes size and offsets in order, each clamped by BaslerIntegerPropertyBase.
 */
using Basler.Pylon;
using Cognex.VisionPro;
using Cognex.Designer.AlignPlus.CameraAPI.Common.CameraProperties;

namespace CameraAPI.Basler.CameraProperties
{
    public class BaslerCogAcqROI : CogAcqROIBase
    {
        protected BaslerIntegerPropertyBase WidthProp;
        protected BaslerIntegerPropertyBase HeightProp;
        protected BaslerIntegerPropertyBase OffsetXProp;
        protected BaslerIntegerPropertyBase OffsetYProp;

        public BaslerCogAcqROI(ICamera camera)
        {
            WidthProp = new BaslerIntegerPropertyBase(camera, PLCamera.Width);
            HeightProp = new BaslerIntegerPropertyBase(camera, PLCamera.Height);
            OffsetXProp = new BaslerIntegerPropertyBase(camera, PLCamera.OffsetX);
            OffsetYProp = new BaslerIntegerPropertyBase(camera, PLCamera.OffsetY);

            // Steps are read once here and not refreshed later.
            XStep = (uint)OffsetXProp.Step;
            YStep = (uint)OffsetYProp.Step;
            WidthStep = (uint)WidthProp.Step;
            HeightStep = (uint)HeightProp.Step;
        }

        public override uint MaxX
        {
            get
            {
                OffsetXProp.ReReadParams();
                // Casts to uint; a parameter the camera lacks gives 0.
                return (uint)OffsetXProp.Max;
            }
        }

        public override uint MaxY
        {
            get
            {
                OffsetYProp.ReReadParams();
                return (uint)OffsetYProp.Max;
            }
        }

        public override uint MaxWidth
        {
            get
            {
                WidthProp.ReReadParams();
                return (uint)WidthProp.Max;
            }
        }

        public override uint MaxHeight
        {
            get
            {
                HeightProp.ReReadParams();
                return (uint)HeightProp.Max;
            }
        }

        public override uint MinWidth
        {
            get
            {
                WidthProp.ReReadParams();
                return (uint)WidthProp.Min;
            }
        }

        public override uint MinHeight
        {
            get
            {
                HeightProp.ReReadParams();
                return (uint)HeightProp.Min;
            }
        }

        public override void GetROIXYWidthHeight(out int x, out int y, out int width, out int height)
        {
            // Values come straight from the camera, or 0 for a missing parameter.
            x = (int)OffsetXProp.Value;
            y = (int)OffsetYProp.Value;
            width = (int)WidthProp.Value;
            height = (int)HeightProp.Value;
        }

        public override bool IsROIModeSupported(CogAcqROIModeConstants mode)
        {
            // Reports every mode as supported.
            return true;
        }

        /// <summary>
        /// The offsets go to 0 first, so that any size inside the sensor fits; then size and
        /// offsets are set, each clamped to its limits read again just before, not rounded to the
        /// step.
        /// </summary>
        public override void SetROIXYWidthHeight(int x, int y, int width, int height)
        {
            OffsetXProp.Value = 0;
            OffsetYProp.Value = 0;
            // Re-read after zeroing the offsets so the larger width limit applies. Example: a
            // 1920-wide sensor with offset 100 allows width up to 1820; after re-reading, a
            // request of 1900 is kept rather than clamped to 1820.
            WidthProp.ReReadParams();
            WidthProp.Value = width;
            HeightProp.ReReadParams();
            HeightProp.Value = height;
            // The offset limit follows the new width: with width 1900 on a 1920 sensor, x = 100 is
            // clamped to 20.
            OffsetXProp.ReReadParams();
            OffsetXProp.Value = x;
            OffsetYProp.ReReadParams();
            OffsetYProp.Value = y;
        }
    }
}
