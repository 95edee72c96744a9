/*
 * Holds the avatar size rules: a scale is valid only when finite and positive, and scale is height
 * divided by a 1.76 reference.
 */
using System;

namespace QuavaFen
{
    internal static class FitRules
    {
        public const float ReferenceHeight = 1.76f;
        public static bool Valid(float scale) => float.IsFinite(scale) && scale > 0f;
        public static float FromHeight(float height)
        {
            // Height 1.76 gives scale 1, and 0.88 gives 0.5. Zero, negative or NaN heights throw.
            float scale = height / ReferenceHeight;
            if (!Valid(height) || !Valid(scale))
                throw new InvalidOperationException("Avatar height is unavailable. Select the pose again once the avatar has loaded.");
            return scale;
        }
        public static bool RepeatAllowed(bool enabled, bool recorded, bool longLegs)
            => enabled == recorded && (!enabled || !longLegs);
    }
}
