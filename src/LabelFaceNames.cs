/*
 * Gives each label face a short display name; any face other than the two sides reads Front.
 */
namespace ChestTag
{
    internal static class LabelFaceNames
    {
        internal static string Of(LabelFace face)
        {
            switch (face)
            {
                case LabelFace.LeftSide: return "L Side";
                case LabelFace.RightSide: return "R Side";
                default: return "Front";
            }
        }
    }
}
