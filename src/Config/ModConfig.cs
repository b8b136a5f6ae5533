/*
 * Builds a settings object whose properties start at built-in defaults, then overwrites them from
 * an INI file when one can be found and read. Load asks ResolveIniPath for a file, reads each key
 * through ScriptSettings with the current value as the fallback, and passes every numeric value
 * through ClampInt or ClampFloat so it lands in a fixed range. A missing file, a null settings
 * object or any exception while reading all yield a full set of defaults. Setters are private, so
 * values change only inside Load and the object is read-only to the rest of the mod.
 */
using System.IO;
using GTA;

namespace GTAVI_DynamicDispatch.Config
{
    /// <summary>
    /// Each property's initializer serves twice: as the value used when no INI exists, and as the
    /// fallback passed to GetValue for a missing key. A changed default should therefore sit inside
    /// the clamp range used in Load. If it does not, the value differs depending on whether a file
    /// was found, because only the file path runs it through the clamp.
    /// </summary>
    public sealed class ModConfig
    {
        /// <summary>
        /// General toggles are read as plain booleans and are not range-checked.
        /// </summary>
        public bool Enabled { get; private set; } = true;
        public bool PauseDuringMissions { get; private set; } = true;
        public bool DebugLogging { get; private set; }
        public bool EnableAudioCues { get; private set; } = true;
        public bool TrainerCompatibility { get; private set; } = true;

        /// <summary>
        /// Read as an int and clamped to 50–1000. For example, an INI value of 10 becomes 50 and
        /// 5000 becomes 1000.
        /// </summary>
        public int ScanIntervalMs { get; private set; } = 200;

        /// <summary>
        /// Detection radii and thresholds each get their own clamp in Load, such as 10–200 for the
        /// unsuppressed gun radius and 5–120 for the suppressed one.
        /// </summary>
        public float UnsuppressedGunRadius { get; private set; } = 70.0f;
        public float SuppressedGunRadius { get; private set; } = 20.0f;
        public float ExplosionRadius { get; private set; } = 80.0f;
        public float CarjackRadius { get; private set; } = 40.0f;
        public float MeleeRadius { get; private set; } = 35.0f;
        public float BrandishingRadius { get; private set; } = 30.0f;
        public float RecklessCollisionRadius { get; private set; } = 45.0f;
        public float BrandishingHoldSeconds { get; private set; } = 0.8f;
        public float RecklessMinSpeedMps { get; private set; } = 18.0f;
        public float RecklessSpeedDropMps { get; private set; } = 10.0f;

        /// <summary>
        /// Dot-product thresholds. The general cone may be set anywhere from -1 to 0.95, while the
        /// suppressed cone's floor is 0, so it can never be negative. Dot products of unit vectors
        /// lie in -1 to 1, and the 0.95 ceiling keeps both below the top of that span.
        /// </summary>
        public float VisionConeDotThreshold { get; private set; } = 0.3f;
        public float SuppressedVisionConeDotThreshold { get; private set; } = 0.45f;
        public float DirectCopDetectionRadius { get; private set; } = 50.0f;

        /// <summary>
        /// Witness-call timings, distances and chances. The two vehicle witness chances are clamped
        /// to 0–1, and the running caller move rate is clamped to 0.5–1.1.
        /// </summary>
        public float CallDurationSeconds { get; private set; } = 6.5f;
        public float ViolentStepBackSeconds { get; private set; } = 3.0f;
        public float IntimidateDistance { get; private set; } = 15.0f;
        public float IntimidateHoldSeconds { get; private set; } = 0.75f;
        public float IntimidatedCooldownSeconds { get; private set; } = 60.0f;
        public float HandoffCooldownSeconds { get; private set; } = 1.5f;
        public float OnSceneInstantPursuitRadius { get; private set; } = 35.0f;
        public float RunningCallerMoveRate { get; private set; } = 0.85f;
        public float VehicleWitnessCityChance { get; private set; } = 0.45f;
        public float VehicleWitnessHighwayChance { get; private set; } = 0.15f;
        public float SoloCrashCuriosityRadius { get; private set; } = 18.0f;

        /// <summary>
        /// Investigation settings. DispatchUnitsCount is an int limited to 1–6, and the rest are
        /// floats with their own ranges.
        /// </summary>
        public float SearchDurationSeconds { get; private set; } = 60.0f;
        public float SearchBlipRadius { get; private set; } = 65.0f;
        public int DispatchUnitsCount { get; private set; } = 2;
        public float CopSpotRadius { get; private set; } = 45.0f;
        public float CopCloseSpotRadius { get; private set; } = 16.0f;
        public float CopVisionDotThreshold { get; private set; } = 0.35f;
        public float FallbackSpawnDelaySeconds { get; private set; } = 6.0f;

        /// <summary>
        /// Caps every star's base heat seconds. Load reads it before HeatBaseSeconds1Star through
        /// 5Star and uses it as their upper clamp. Its own range is 60–900.
        /// </summary>
        public float MaxHeatDurationSeconds { get; private set; } = 900f;
        public float HeatBaseSeconds1Star { get; private set; } = 150f;
        public float HeatBaseSeconds2Star { get; private set; } = 300f;
        public float HeatBaseSeconds3Star { get; private set; } = 480f;
        public float HeatBaseSeconds4Star { get; private set; } = 660f;
        public float HeatBaseSeconds5Star { get; private set; } = 900f;
        /// <summary>
        /// Per-event heat additions, each clamped to 0–300, so 0 is a legal value that adds
        /// nothing.
        /// </summary>
        public float HeatAddMinorCrimeSeconds { get; private set; } = 25f;
        public float HeatAddGunfireSeconds { get; private set; } = 35f;
        public float HeatAddPedInjuredSeconds { get; private set; } = 20f;
        public float HeatAddCivilianKillSeconds { get; private set; } = 50f;
        public float HeatAddCopKillSeconds { get; private set; } = 90f;
        public float HeatAddVehicleDamageSeconds { get; private set; } = 45f;
        public float HeatAddExplosionSeconds { get; private set; } = 75f;
        /// <summary>
        /// Each star's radius has its own range, from 80–1000 for one star up to 200–2000 for four.
        /// Each range is checked on its own, and no rule in Load ties one star's radius to
        /// another's.
        /// </summary>
        public float HeatRadius1Star { get; private set; } = 200f;
        public float HeatRadius2Star { get; private set; } = 320f;
        public float HeatRadius3Star { get; private set; } = 450f;
        public float HeatRadius4Star { get; private set; } = 600f;
        /// <summary>
        /// Clamped to 1–5, so it can never fall below 1.
        /// </summary>
        public float DisguisedDecayMultiplier { get; private set; } = 1.75f;
        /// <summary>
        /// CrowdPedThreshold is an int in 2–30. MaxHeatPatrolVehicles below is an int in 0–8.
        /// </summary>
        public int CrowdPedThreshold { get; private set; } = 6;
        public float PublicBoloRecognitionRadius { get; private set; } = 18f;
        public float PublicBoloIntervalSeconds { get; private set; } = 3f;
        public int MaxHeatPatrolVehicles { get; private set; } = 3;
        public float PatrolSpawnIntervalSeconds { get; private set; } = 18f;
        public float CopsSurroundingRadius { get; private set; } = 55f;

        /// <summary>
        /// Surveillance switches are read as plain booleans. The scan radii and the 0.5–8 second
        /// scan duration are clamped.
        /// </summary>
        public bool EnableCctv { get; private set; } = true;
        public bool EnableAlpr { get; private set; } = true;
        public float CctvScanRadius { get; private set; } = 30f;
        public float TrafficCamScanRadius { get; private set; } = 40f;
        public float AlprCruiserScanRadius { get; private set; } = 35f;
        public float CctvScanDurationSeconds { get; private set; } = 2.0f;
        /// <summary>
        /// Identification chances are clamped to 0–1. The disguised cop-spot multiplier alone uses
        /// a 0.1–1 range.
        /// </summary>
        public float UnmaskedWitnessIdChance { get; private set; } = 0.65f;
        public float MaskedWitnessIdChance { get; private set; } = 0.12f;
        public float CctvUnmaskedIdChance { get; private set; } = 0.85f;
        public float CctvMaskedIdChance { get; private set; } = 0.2f;
        public float CrimeSceneForensicIdChance { get; private set; } = 0.35f;
        public float AlprIdChance { get; private set; } = 0.8f;
        public float DisguisedCopSpotMultiplier { get; private set; } = 0.35f;

        /// <summary>
        /// HUD switches are plain booleans. Only WantedStarScale (0.03–0.14) and TraceListTextScale
        /// (0.25–0.85) are range-checked.
        /// </summary>
        public bool ShowWorldIcon { get; private set; } = true;
        public bool ShowWitnessBlip { get; private set; } = true;
        public bool ShowSearchZoneBlip { get; private set; } = true;
        public bool UseCustomWantedStars { get; private set; } = true;
        public float WantedStarScale { get; private set; } = 0.078f;

        public bool ShowEvidenceTraceList { get; private set; } = true;
        public float TraceListTextScale { get; private set; } = 0.46f;
        public bool ShowHeatZoneBlip { get; private set; } = true;
        public bool ShowCctvScanIndicator { get; private set; } = true;

        /// <summary>
        /// Never throws for a missing or unreadable file and never returns null, so callers always
        /// get a usable object. scriptFilename may be null or blank; in that case only the fallback
        /// path is tried.
        /// </summary>
        public static ModConfig Load(string scriptFilename)
        {
            ModConfig config = new ModConfig();
            string iniPath = ResolveIniPath(scriptFilename);
            // Covers both a null result from ResolveIniPath and a file that vanished after it was
            // found, returning the untouched defaults.
            if (string.IsNullOrEmpty(iniPath) || !File.Exists(iniPath))
            {
                return config;
            }

            try
            {
                ScriptSettings settings = ScriptSettings.Load(iniPath);
                // A null settings object is treated like a missing file.
                if (settings == null)
                {
                    return config;
                }

                // Each GetValue call passes the property's current value as the default, so a key
                // absent from the INI keeps its built-in value. Numeric values then still pass
                // through their clamp.
                config.Enabled = settings.GetValue<bool>("General", "Enabled", config.Enabled);
                config.PauseDuringMissions = settings.GetValue<bool>("General", "PauseDuringMissions", config.PauseDuringMissions);
                config.DebugLogging = settings.GetValue<bool>("General", "DebugLogging", config.DebugLogging);
                config.EnableAudioCues = settings.GetValue<bool>("General", "EnableAudioCues", config.EnableAudioCues);
                config.TrainerCompatibility = settings.GetValue<bool>("General", "TrainerCompatibility", config.TrainerCompatibility);

                // Ints go through ClampInt and floats through ClampFloat. For example, an INI
                // ScanIntervalMs of 1500 is stored as 1000.
                config.ScanIntervalMs = ClampInt(settings.GetValue<int>("Detection", "ScanIntervalMs", config.ScanIntervalMs), 50, 1000);
                config.UnsuppressedGunRadius = ClampFloat(settings.GetValue<float>("Detection", "UnsuppressedGunRadius", config.UnsuppressedGunRadius), 10.0f, 200.0f);
                config.SuppressedGunRadius = ClampFloat(settings.GetValue<float>("Detection", "SuppressedGunRadius", config.SuppressedGunRadius), 5.0f, 120.0f);
                config.ExplosionRadius = ClampFloat(settings.GetValue<float>("Detection", "ExplosionRadius", config.ExplosionRadius), 15.0f, 250.0f);
                config.CarjackRadius = ClampFloat(settings.GetValue<float>("Detection", "CarjackRadius", config.CarjackRadius), 10.0f, 150.0f);
                config.MeleeRadius = ClampFloat(settings.GetValue<float>("Detection", "MeleeRadius", config.MeleeRadius), 10.0f, 150.0f);
                config.BrandishingRadius = ClampFloat(settings.GetValue<float>("Detection", "BrandishingRadius", config.BrandishingRadius), 5.0f, 120.0f);
                config.RecklessCollisionRadius = ClampFloat(settings.GetValue<float>("Detection", "RecklessCollisionRadius", config.RecklessCollisionRadius), 10.0f, 150.0f);
                config.BrandishingHoldSeconds = ClampFloat(settings.GetValue<float>("Detection", "BrandishingHoldSeconds", config.BrandishingHoldSeconds), 0.2f, 5.0f);
                config.RecklessMinSpeedMps = ClampFloat(settings.GetValue<float>("Detection", "RecklessMinSpeedMps", config.RecklessMinSpeedMps), 5.0f, 80.0f);
                config.RecklessSpeedDropMps = ClampFloat(settings.GetValue<float>("Detection", "RecklessSpeedDropMps", config.RecklessSpeedDropMps), 3.0f, 50.0f);
                config.VisionConeDotThreshold = ClampFloat(settings.GetValue<float>("Detection", "VisionConeDotThreshold", config.VisionConeDotThreshold), -1.0f, 0.95f);
                config.SuppressedVisionConeDotThreshold = ClampFloat(settings.GetValue<float>("Detection", "SuppressedVisionConeDotThreshold", config.SuppressedVisionConeDotThreshold), 0.0f, 0.95f);
                config.DirectCopDetectionRadius = ClampFloat(settings.GetValue<float>("Detection", "DirectCopDetectionRadius", config.DirectCopDetectionRadius), 10.0f, 150.0f);

                // ViolentStepBackSeconds may be 0, while every other timing in this section has a
                // positive floor, such as 0.1 for the intimidate hold or 5 for the cooldown.
                config.CallDurationSeconds = ClampFloat(settings.GetValue<float>("WitnessCall", "CallDurationSeconds", config.CallDurationSeconds), 3.0f, 15.0f);
                config.ViolentStepBackSeconds = ClampFloat(settings.GetValue<float>("WitnessCall", "ViolentStepBackSeconds", config.ViolentStepBackSeconds), 0.0f, 6.0f);
                config.IntimidateDistance = ClampFloat(settings.GetValue<float>("WitnessCall", "IntimidateDistance", config.IntimidateDistance), 3.0f, 40.0f);
                config.IntimidateHoldSeconds = ClampFloat(settings.GetValue<float>("WitnessCall", "IntimidateHoldSeconds", config.IntimidateHoldSeconds), 0.1f, 3.0f);
                config.IntimidatedCooldownSeconds = ClampFloat(settings.GetValue<float>("WitnessCall", "IntimidatedCooldownSeconds", config.IntimidatedCooldownSeconds), 5.0f, 300.0f);
                config.HandoffCooldownSeconds = ClampFloat(settings.GetValue<float>("WitnessCall", "HandoffCooldownSeconds", config.HandoffCooldownSeconds), 0.2f, 10.0f);
                config.OnSceneInstantPursuitRadius = ClampFloat(settings.GetValue<float>("WitnessCall", "OnSceneInstantPursuitRadius", config.OnSceneInstantPursuitRadius), 10.0f, 100.0f);
                config.RunningCallerMoveRate = ClampFloat(settings.GetValue<float>("WitnessCall", "RunningCallerMoveRate", config.RunningCallerMoveRate), 0.5f, 1.1f);
                config.VehicleWitnessCityChance = ClampFloat(settings.GetValue<float>("WitnessCall", "VehicleWitnessCityChance", config.VehicleWitnessCityChance), 0.0f, 1.0f);
                config.VehicleWitnessHighwayChance = ClampFloat(settings.GetValue<float>("WitnessCall", "VehicleWitnessHighwayChance", config.VehicleWitnessHighwayChance), 0.0f, 1.0f);
                config.SoloCrashCuriosityRadius = ClampFloat(settings.GetValue<float>("WitnessCall", "SoloCrashCuriosityRadius", config.SoloCrashCuriosityRadius), 5.0f, 40.0f);

                // CopSpotRadius (10–120) and CopCloseSpotRadius (3–40) have overlapping ranges and
                // are clamped independently of each other.
                config.SearchDurationSeconds = ClampFloat(settings.GetValue<float>("Investigation", "SearchDurationSeconds", config.SearchDurationSeconds), 10.0f, 180.0f);
                config.SearchBlipRadius = ClampFloat(settings.GetValue<float>("Investigation", "SearchBlipRadius", config.SearchBlipRadius), 20.0f, 200.0f);
                config.DispatchUnitsCount = ClampInt(settings.GetValue<int>("Investigation", "DispatchUnitsCount", config.DispatchUnitsCount), 1, 6);
                config.CopSpotRadius = ClampFloat(settings.GetValue<float>("Investigation", "CopSpotRadius", config.CopSpotRadius), 10.0f, 120.0f);
                config.CopCloseSpotRadius = ClampFloat(settings.GetValue<float>("Investigation", "CopCloseSpotRadius", config.CopCloseSpotRadius), 3.0f, 40.0f);
                config.CopVisionDotThreshold = ClampFloat(settings.GetValue<float>("Investigation", "CopVisionDotThreshold", config.CopVisionDotThreshold), -1.0f, 0.95f);
                config.FallbackSpawnDelaySeconds = ClampFloat(settings.GetValue<float>("Investigation", "FallbackSpawnDelaySeconds", config.FallbackSpawnDelaySeconds), 1.0f, 25.0f);

                // Must stay before the five star lines, because they read
                // config.MaxHeatDurationSeconds as their upper limit. With
                // MaxHeatDurationSeconds=300 in the INI, the default 5-star value of 900 is
                // clamped to 300. The floor of 60 keeps every star's minimum (30 or 60) at or
                // below this maximum.
                config.MaxHeatDurationSeconds = ClampFloat(settings.GetValue<float>("Heat", "MaxHeatDurationSeconds", config.MaxHeatDurationSeconds), 60f, 900f);
                config.HeatBaseSeconds1Star = ClampFloat(settings.GetValue<float>("Heat", "HeatBaseSeconds1Star", config.HeatBaseSeconds1Star), 30f, config.MaxHeatDurationSeconds);
                config.HeatBaseSeconds2Star = ClampFloat(settings.GetValue<float>("Heat", "HeatBaseSeconds2Star", config.HeatBaseSeconds2Star), 30f, config.MaxHeatDurationSeconds);
                config.HeatBaseSeconds3Star = ClampFloat(settings.GetValue<float>("Heat", "HeatBaseSeconds3Star", config.HeatBaseSeconds3Star), 60f, config.MaxHeatDurationSeconds);
                config.HeatBaseSeconds4Star = ClampFloat(settings.GetValue<float>("Heat", "HeatBaseSeconds4Star", config.HeatBaseSeconds4Star), 60f, config.MaxHeatDurationSeconds);
                config.HeatBaseSeconds5Star = ClampFloat(settings.GetValue<float>("Heat", "HeatBaseSeconds5Star", config.HeatBaseSeconds5Star), 60f, config.MaxHeatDurationSeconds);
                config.HeatAddMinorCrimeSeconds = ClampFloat(settings.GetValue<float>("Heat", "HeatAddMinorCrimeSeconds", config.HeatAddMinorCrimeSeconds), 0f, 300f);
                config.HeatAddGunfireSeconds = ClampFloat(settings.GetValue<float>("Heat", "HeatAddGunfireSeconds", config.HeatAddGunfireSeconds), 0f, 300f);
                config.HeatAddPedInjuredSeconds = ClampFloat(settings.GetValue<float>("Heat", "HeatAddPedInjuredSeconds", config.HeatAddPedInjuredSeconds), 0f, 300f);
                config.HeatAddCivilianKillSeconds = ClampFloat(settings.GetValue<float>("Heat", "HeatAddCivilianKillSeconds", config.HeatAddCivilianKillSeconds), 0f, 300f);
                config.HeatAddCopKillSeconds = ClampFloat(settings.GetValue<float>("Heat", "HeatAddCopKillSeconds", config.HeatAddCopKillSeconds), 0f, 300f);
                config.HeatAddVehicleDamageSeconds = ClampFloat(settings.GetValue<float>("Heat", "HeatAddVehicleDamageSeconds", config.HeatAddVehicleDamageSeconds), 0f, 300f);
                config.HeatAddExplosionSeconds = ClampFloat(settings.GetValue<float>("Heat", "HeatAddExplosionSeconds", config.HeatAddExplosionSeconds), 0f, 300f);
                config.HeatRadius1Star = ClampFloat(settings.GetValue<float>("Heat", "HeatRadius1Star", config.HeatRadius1Star), 80f, 1000f);
                config.HeatRadius2Star = ClampFloat(settings.GetValue<float>("Heat", "HeatRadius2Star", config.HeatRadius2Star), 120f, 1200f);
                config.HeatRadius3Star = ClampFloat(settings.GetValue<float>("Heat", "HeatRadius3Star", config.HeatRadius3Star), 160f, 1500f);
                config.HeatRadius4Star = ClampFloat(settings.GetValue<float>("Heat", "HeatRadius4Star", config.HeatRadius4Star), 200f, 2000f);
                config.DisguisedDecayMultiplier = ClampFloat(settings.GetValue<float>("Heat", "DisguisedDecayMultiplier", config.DisguisedDecayMultiplier), 1f, 5f);
                // Int settings in this section use ClampInt. A patrol vehicle count of 0 is within
                // range.
                config.CrowdPedThreshold = ClampInt(settings.GetValue<int>("Heat", "CrowdPedThreshold", config.CrowdPedThreshold), 2, 30);
                config.PublicBoloRecognitionRadius = ClampFloat(settings.GetValue<float>("Heat", "PublicBoloRecognitionRadius", config.PublicBoloRecognitionRadius), 5f, 45f);
                config.PublicBoloIntervalSeconds = ClampFloat(settings.GetValue<float>("Heat", "PublicBoloIntervalSeconds", config.PublicBoloIntervalSeconds), 1f, 15f);
                config.MaxHeatPatrolVehicles = ClampInt(settings.GetValue<int>("Heat", "MaxHeatPatrolVehicles", config.MaxHeatPatrolVehicles), 0, 8);
                config.PatrolSpawnIntervalSeconds = ClampFloat(settings.GetValue<float>("Heat", "PatrolSpawnIntervalSeconds", config.PatrolSpawnIntervalSeconds), 6f, 60f);
                config.CopsSurroundingRadius = ClampFloat(settings.GetValue<float>("Heat", "CopsSurroundingRadius", config.CopsSurroundingRadius), 15f, 150f);

                // The CCTV and ALPR switches are not clamped; only the radii and the scan duration
                // are.
                config.EnableCctv = settings.GetValue<bool>("Surveillance", "EnableCctv", config.EnableCctv);
                config.EnableAlpr = settings.GetValue<bool>("Surveillance", "EnableAlpr", config.EnableAlpr);
                config.CctvScanRadius = ClampFloat(settings.GetValue<float>("Surveillance", "CctvScanRadius", config.CctvScanRadius), 10f, 80f);
                config.TrafficCamScanRadius = ClampFloat(settings.GetValue<float>("Surveillance", "TrafficCamScanRadius", config.TrafficCamScanRadius), 10f, 100f);
                config.AlprCruiserScanRadius = ClampFloat(settings.GetValue<float>("Surveillance", "AlprCruiserScanRadius", config.AlprCruiserScanRadius), 10f, 80f);
                config.CctvScanDurationSeconds = ClampFloat(settings.GetValue<float>("Surveillance", "CctvScanDurationSeconds", config.CctvScanDurationSeconds), 0.5f, 8f);
                // Identity keys are read in the same try block, so a failure here also discards
                // the Surveillance values and everything read earlier.
                config.UnmaskedWitnessIdChance = ClampFloat(settings.GetValue<float>("Identity", "UnmaskedWitnessIdChance", config.UnmaskedWitnessIdChance), 0f, 1f);
                config.MaskedWitnessIdChance = ClampFloat(settings.GetValue<float>("Identity", "MaskedWitnessIdChance", config.MaskedWitnessIdChance), 0f, 1f);
                config.CctvUnmaskedIdChance = ClampFloat(settings.GetValue<float>("Identity", "CctvUnmaskedIdChance", config.CctvUnmaskedIdChance), 0f, 1f);
                config.CctvMaskedIdChance = ClampFloat(settings.GetValue<float>("Identity", "CctvMaskedIdChance", config.CctvMaskedIdChance), 0f, 1f);
                config.CrimeSceneForensicIdChance = ClampFloat(settings.GetValue<float>("Identity", "CrimeSceneForensicIdChance", config.CrimeSceneForensicIdChance), 0f, 1f);
                config.AlprIdChance = ClampFloat(settings.GetValue<float>("Identity", "AlprIdChance", config.AlprIdChance), 0f, 1f);
                config.DisguisedCopSpotMultiplier = ClampFloat(settings.GetValue<float>("Identity", "DisguisedCopSpotMultiplier", config.DisguisedCopSpotMultiplier), 0.1f, 1f);

                // HUD keys are the last ones read before config is returned.
                config.ShowWorldIcon = settings.GetValue<bool>("HUD", "ShowWorldIcon", config.ShowWorldIcon);
                config.ShowWitnessBlip = settings.GetValue<bool>("HUD", "ShowWitnessBlip", config.ShowWitnessBlip);
                config.ShowSearchZoneBlip = settings.GetValue<bool>("HUD", "ShowSearchZoneBlip", config.ShowSearchZoneBlip);
                config.UseCustomWantedStars = settings.GetValue<bool>("HUD", "UseCustomWantedStars", config.UseCustomWantedStars);
                config.WantedStarScale = ClampFloat(settings.GetValue<float>("HUD", "WantedStarScale", config.WantedStarScale), 0.03f, 0.14f);
                config.ShowEvidenceTraceList = settings.GetValue<bool>("HUD", "ShowEvidenceTraceList", config.ShowEvidenceTraceList);
                config.TraceListTextScale = ClampFloat(settings.GetValue<float>("HUD", "TraceListTextScale", config.TraceListTextScale), 0.25f, 0.85f);
                config.ShowHeatZoneBlip = settings.GetValue<bool>("HUD", "ShowHeatZoneBlip", config.ShowHeatZoneBlip);
                config.ShowCctvScanIndicator = settings.GetValue<bool>("HUD", "ShowCctvScanIndicator", config.ShowCctvScanIndicator);
            }
            catch
            {
                // Any exception from ScriptSettings or a value conversion throws away every value
                // already read and returns a fresh default object. The result therefore never
                // holds values from a read that failed partway through.
                return new ModConfig();
            }

            // Reached only when every key was read without an exception.
            return config;
        }

        /// <summary>
        /// Returns the first INI that exists. It tries the script's own path with the extension
        /// swapped, then a fixed name under a relative scripts folder, and otherwise returns null.
        /// </summary>
        private static string ResolveIniPath(string scriptFilename)
        {
            if (!string.IsNullOrWhiteSpace(scriptFilename))
            {
                // Path.ChangeExtension replaces the last extension, so a script at
                // scripts/GTAVI_DynamicDispatch.dll maps to scripts/GTAVI_DynamicDispatch.ini.
                string sameAsDll = Path.ChangeExtension(scriptFilename, ".ini");
                if (File.Exists(sameAsDll))
                {
                    return sameAsDll;
                }
            }

            // This is a relative path, so File.Exists resolves it against the process's current
            // directory rather than the script's folder.
            string fallback = Path.Combine("scripts", "GTAVI_DynamicDispatch.ini");
            return File.Exists(fallback) ? fallback : null;
        }

        /// <summary>
        /// Bounds an int to min..max inclusive, checking min first. With a range of 1..6, an input
        /// of 0 gives 1 and an input of 9 gives 6. It assumes min does not exceed max.
        /// </summary>
        private static int ClampInt(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        /// <summary>
        /// Applies the same bounds as ClampInt to floats, with an extra first step for values that
        /// cannot be compared normally.
        /// </summary>
        private static float ClampFloat(float value, float min, float max)
        {
            // NaN fails both the < and > comparisons, so without this line it would pass through
            // unchanged. NaN and both infinities map to min, which means +Infinity becomes the
            // lowest allowed value rather than the highest.
            if (float.IsNaN(value) || float.IsInfinity(value)) return min;
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
