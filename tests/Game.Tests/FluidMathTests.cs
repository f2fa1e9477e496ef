/*
 * Checks the static curves in PirateersFluidMath against hand-worked numbers: the launch velocity
 * that carries a splash a set range and drop in a set time, the splash and pour angle curves, and
 * how full a tilted round section is. No scene or frame loop is involved.
 */
using Pirateers;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class FluidMathTests
    {
        [Fact]
        public void SplashLandsRangeAheadAndDropBelowAfterItsFlight()
        {
            Vector3 velocity = PirateersFluidMath.SplashVelocity(new Vector3(0, 5, 2), 3, 1, .6f);
            // Displacement after the .6 s flight, v t + ½ g t²; it must come out 3 ahead on z and
            // 1 below, the second and third arguments.
            Vector3 landing = velocity * .6f + .5f * Physics.gravity * .6f * .6f;
            Assert.Equal(0f, landing.x, 4);
            Assert.Equal(3f, landing.z, 4);
            Assert.Equal(-1f, landing.y, 4);
        }

        [Fact]
        public void SplashCurveWindsBackPoursAndReturns()
        {
            Assert.Equal(0f, PirateersFluidMath.SplashAngle(-.1f, 1, .2f));
            Assert.Equal(-25f, PirateersFluidMath.SplashAngle(.2f, 1, .2f), 3);
            // .2 + .8 × .35 = .48, which is 35% of the way through the part of the curve after the
            // .2 wind-back.
            Assert.Equal(110f, PirateersFluidMath.SplashAngle(.2f + .8f * .35f, 1, .2f), 3);
            Assert.Equal(0f, PirateersFluidMath.SplashAngle(1, 1, .2f));
            Assert.Equal(90f, PirateersFluidMath.PourAngle(11, 10, 3, .6f, 90), 3);
            Assert.Equal(0f, PirateersFluidMath.PourAngle(9, 10, 3, .6f, 90));
        }

        [Fact]
        public void TiltedFillMeasuresTheLiquidAcrossTheRoundSection()
        {
            Assert.Equal(.5f, PirateersFluidMath.FilledFraction(.5f, 0, .2f, 1), 4);
            Assert.Equal(.5f, PirateersFluidMath.FilledFraction(.5f, 1, .2f, 1), 4);
            Assert.Equal(1f, PirateersFluidMath.FilledFraction(3, 0, .2f, 1), 4);
            // A NaN level gives an empty section rather than NaN.
            Assert.Equal(0f, PirateersFluidMath.FilledFraction(float.NaN, 0, .2f, 1));
            Assert.Equal(1f, PirateersFluidMath.RetainedFraction(0, .2f, 1), 4);
            Assert.True(PirateersFluidMath.RetainedFraction(45, .2f, 1) < 1);
            Assert.Equal(0f, PirateersFluidMath.RetainedFraction(95, .2f, 1));
            float centre = PirateersFluidMath.SurfaceCentre(.3f, .5f, .2f, 1);
            Assert.Equal(.3f, PirateersFluidMath.FilledFraction(centre, .5f, .2f, 1), 3);
        }
    }
}
