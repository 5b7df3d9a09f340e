/*
 * Maps the lighting state to one of three looks: white when off unless alwaysRgb forces RGB, still
 * RGB when the window is inactive or motion is reduced, and animated RGB otherwise.
 */
using System;

namespace BeldaLin.App.ViewModels
{
    public static class RigLighting
    {
        public static RigLook Resolve(bool isOn, bool windowActive, bool reduceMotion, bool alwaysRgb = false)
        {
            if (!isOn && !alwaysRgb)
                return RigLook.White;

            if (!windowActive || reduceMotion)
                return RigLook.RgbStill;

            return RigLook.RgbAnimated;
        }

        public static bool ShowsRgb(RigLook look) => look != RigLook.White;

        // Cross-fade span for white↔RGB (≤1s).
        public static readonly TimeSpan CrossFade = TimeSpan.FromMilliseconds(600);
    }
}
