/*
 * Rules of the settings and of forensic evidence: ModConfig.Load's clamps and fallbacks, and the
 * identification chance a crime scene gives.
 */
using GTA.Math;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Models;
using Xunit;

namespace GTAVI_DynamicDispatch.Tests
{
    /// <summary>
    /// Each test checks ModConfig and CrimeSceneRecord directly, with no frames run, so nothing
    /// here calls ScriptHost.Reset.
    /// </summary>
    public sealed class ConfigAndEvidenceTests
    {
        [Fact]
        public void LoadClampsEveryValueAndCapsStarDurationsByTheMaximum()
        {
            // Every value given is out of range or not finite. The expected results are: 10 ms
            // becomes 50, a 500 m radius becomes 200, NaN becomes -1, 9 units become 6, and an
            // infinite search time becomes 10 s. A 2-star base of 20 s comes back as 30.
            ModConfig config = Host.Config(
                "[Detection]\nScanIntervalMs=10\nUnsuppressedGunRadius=500\nVisionConeDotThreshold=NaN\n"
                + "[Investigation]\nDispatchUnitsCount=9\nSearchDurationSeconds=Infinity\n"
                + "[Heat]\nMaxHeatDurationSeconds=300\nHeatBaseSeconds2Star=20\n");
            Assert.Equal(50, config.ScanIntervalMs);
            Assert.Equal(200f, config.UnsuppressedGunRadius);
            Assert.Equal(-1f, config.VisionConeDotThreshold);
            Assert.Equal(6, config.DispatchUnitsCount);
            Assert.Equal(10f, config.SearchDurationSeconds);
            // The 5-star base is never set, yet it is expected to equal the 300 s maximum.
            Assert.Equal(300f, config.HeatBaseSeconds5Star);
            Assert.Equal(30f, config.HeatBaseSeconds2Star);
        }

        /// <summary>
        /// With default settings, a mask alone lowers 0.53 to 0.1225 and five witnesses alone raise
        /// it to 0.78. The last row is held at the 0.95 ceiling.
        /// </summary>
        [Theory]
        [InlineData(false, false, 0, false, 0.53f)]
        [InlineData(true, false, 0, false, 0.1225f)]
        [InlineData(false, false, 5, false, 0.78f)]
        [InlineData(true, false, 5, true, 0.3425f)]
        [InlineData(false, true, 3, true, 0.95f)]
        public void EvidenceChanceWeighsMaskWitnessesAndCctvWithinFiveToNinetyFivePercent(
            bool masked, bool vehicle, int witnesses, bool cctv, float expected)
        {
            var scene = new CrimeSceneRecord(Vector3.Zero, 0, 2, masked, false, vehicle, witnesses, cctv);
            Assert.Equal(expected, scene.ComputeEvidenceIdChance(new ModConfig()), 4);
        }

        [Fact]
        public void EvidenceChanceNeverFallsBelowFivePercent()
        {
            var scene = new CrimeSceneRecord(Vector3.Zero, 0, 1, true, false, false, 0, false);
            // A mask with a forensic chance of 0 is expected to land exactly on the 0.05 floor.
            Assert.Equal(0.05f, scene.ComputeEvidenceIdChance(Host.Config("[Identity]\nCrimeSceneForensicIdChance=0\n")));
        }
    }
}
