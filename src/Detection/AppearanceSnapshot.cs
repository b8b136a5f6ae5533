/*
 * Immutable value holding the player's clothing component drawables, textures and prop indices,
 * exactly as given by whoever builds it. It reads nothing from the game itself, so it only
 * reflects the moment it was filled in. Only the mask drawable drives any logic here, through
 * IsWearingMask, and the other fields are carried along unchanged.
 */
using GTA;

namespace GTAVI_DynamicDispatch.Detection
{
    /// <summary>
    /// Read-only snapshot of the player's wardrobe / face props. Used to test whether the
    /// player has put on a mask beyond the bare-face baseline.
    /// </summary>
    public readonly struct AppearanceSnapshot
    {
        public int MaskDrawable { get; }
        public int MaskTexture { get; }
        public int HairDrawable { get; }
        public int TorsoDrawable { get; }
        public int LegsDrawable { get; }
        public int LegsTexture { get; }
        public int UndershirtDrawable { get; }
        public int TopsDrawable { get; }
        public int TopsTexture { get; }
        public int HatProp { get; }
        public int GlassesProp { get; }

        /// <summary>
        /// Any mask drawable above 0 counts as a mask, so 0 and negative values both read as no
        /// mask.
        /// </summary>
        public bool IsWearingMask => MaskDrawable > 0;

        /// <summary>
        /// Arguments map one to one onto the properties in the same order, with no validation or
        /// clamping.
        /// </summary>
        public AppearanceSnapshot(
            int maskDrawable,
            int maskTexture,
            int hairDrawable,
            int torsoDrawable,
            int legsDrawable,
            int legsTexture,
            int undershirtDrawable,
            int topsDrawable,
            int topsTexture,
            int hatProp,
            int glassesProp)
        {
            MaskDrawable = maskDrawable;
            MaskTexture = maskTexture;
            HairDrawable = hairDrawable;
            TorsoDrawable = torsoDrawable;
            LegsDrawable = legsDrawable;
            LegsTexture = legsTexture;
            UndershirtDrawable = undershirtDrawable;
            TopsDrawable = topsDrawable;
            TopsTexture = topsTexture;
            HatProp = hatProp;
            GlassesProp = glassesProp;
        }
    }
}
