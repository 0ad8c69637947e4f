/*
 * Maps the camera's OffsetX, OffsetY, Width and Height integer features onto a VisionPro region of
 * interest, with one integer property object per feature. The range getters and the ROI getter
 * read the range again before answering, because the camera's allowed ranges move as the other
 * features change. Steps are read only once, at construction. Writing the ROI follows a fixed
 * order: offsets to zero, then sizes, then offsets. Every value is clamped rather than rejected.
 */
namespace CameraAPI.HIK.CameraProperties
{
    using Cognex.Designer.AlignPlus.CameraAPI.Common.CameraProperties;
    using Cognex.VisionPro;
    using MvCamCtrl.NET;

    public class HIKAcqROI : CogAcqROIBase
    {
        HIKIntegerPropertyBase OffsetXProp;
        HIKIntegerPropertyBase OffsetYProp;
        HIKIntegerPropertyBase WidthProp;
        HIKIntegerPropertyBase HeightProp;
        MyCamera mCamera;

        /// <summary>
        /// An invalid feature has a Step of 0, so the matching step here is 0 too; the steps are
        /// not refreshed later.
        /// </summary>
        public HIKAcqROI(MyCamera camera)
        {
            mCamera = camera;
            OffsetXProp = new HIKIntegerPropertyBase(mCamera, "OffsetX");
            OffsetYProp = new HIKIntegerPropertyBase(mCamera, "OffsetY");
            WidthProp = new HIKIntegerPropertyBase(mCamera, "Width");
            HeightProp = new HIKIntegerPropertyBase(mCamera, "Height");

            XStep = (uint)OffsetXProp.Step;
            YStep = (uint)OffsetYProp.Step;
            WidthStep = (uint)WidthProp.Step;
            HeightStep = (uint)HeightProp.Step;
        }

        /// <summary>
        /// Returns 0 instead of throwing when the feature can't be read; the other range getters
        /// follow the same pattern.
        /// </summary>
        public override uint MaxWidth
        {
            get
            {
                WidthProp.ReReadParams();
                return WidthProp.IsValid ? (uint)WidthProp.Max : 0;
            }
        }
        public override uint MaxHeight
        {
            get
            {
                HeightProp.ReReadParams();
                return HeightProp.IsValid ? (uint)HeightProp.Max : 0;
            }
        }
        public override uint MaxX
        {
            get
            {
                OffsetXProp.ReReadParams();
                return OffsetXProp.IsValid ? (uint)OffsetXProp.Max : 0;
            }
        }
        public override uint MaxY
        {
            get
            {
                OffsetYProp.ReReadParams();
                return OffsetYProp.IsValid ? (uint)OffsetYProp.Max : 0;
            }
        }
        public override uint MinWidth
        {
            get
            {
                WidthProp.ReReadParams();
                return WidthProp.IsValid ? (uint)WidthProp.Min : 0;
            }
        }
        public override uint MinHeight
        {
            get
            {
                HeightProp.ReReadParams();
                return HeightProp.IsValid ? (uint)HeightProp.Min : 0;
            }
        }

        /// <summary>
        /// Re-reads all four features first, so a feature that failed at construction can become
        /// valid again; any feature that still can't be read yields 0.
        /// </summary>
        public override void GetROIXYWidthHeight(out int x, out int y, out int width, out int height)
        {
            OffsetXProp.ReReadParams();
            OffsetYProp.ReReadParams();
            WidthProp.ReReadParams();
            HeightProp.ReReadParams();
            x = (int)OffsetXProp.Value; 
            y = (int)OffsetYProp.Value;
            width = (int)WidthProp.Value;
            height = (int)HeightProp.Value;
        }
        /// <summary>
        /// Reports every mode as supported without asking the camera.
        /// </summary>
        public override bool IsROIModeSupported(CogAcqROIModeConstants mode)
        {
            return true;
        }
        /// <summary>
        /// The offsets go to 0 first, so that any size inside the sensor fits; then sizes and
        /// offsets are set, each clamped to its range read again just before, not snapped to the
        /// step.
        /// </summary>
        public override void SetROIXYWidthHeight(int x, int y, int width, int height)
        {
            // If x is 3000 and the OffsetX maximum is 1448, OffsetX is written as 1448, and the
            // caller is not told.
            OffsetXProp.Value = 0;
            OffsetYProp.Value = 0;
            WidthProp.ReReadParams();
            WidthProp.Value = width;
            HeightProp.ReReadParams();
            HeightProp.Value = height;
            OffsetXProp.ReReadParams();
            OffsetXProp.Value = x;
            OffsetYProp.ReReadParams();
            OffsetYProp.Value = y;
        }
    }
}
