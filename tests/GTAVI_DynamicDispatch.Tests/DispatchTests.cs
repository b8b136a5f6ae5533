/*
 * Rules of the dispatch side on the stand-in world: heat escalation, zones and decay, the wanted
 * suppressor's transitions, investigations, surveillance scans and the witness call's phases.
 */
using System.Linq;
using GTA;
using GTA.Math;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Core;
using GTAVI_DynamicDispatch.Detection;
using GTAVI_DynamicDispatch.Dispatch;
using GTAVI_DynamicDispatch.Models;
using Xunit;

namespace GTAVI_DynamicDispatch.Tests
{
    public sealed class DispatchTests
    {
        /// <summary>
        /// Built with no INI, so every value the managers below read from it is whatever the
        /// ModConfig constructor sets; the radii and timers asserted in these tests come from those
        /// values.
        /// </summary>
        private readonly ModConfig _config = new ModConfig();
        private readonly HeatManager _heat;
        /// <summary>
        /// Shared by the heat updates, the surveillance scans and ConfirmIdentification, so
        /// identification confirmed in one step is seen by the later heat updates of the same test.
        /// </summary>
        private readonly PlayerProfileTracker _profile = new PlayerProfileTracker();
        private readonly WitnessScanner _scanner;
        /// <summary>
        /// Refreshed around the player before every heat update in HeatFor, so each update works
        /// from the peds present on that frame.
        /// </summary>
        private readonly WorldScanCache _cache = new WorldScanCache();

        /// <summary>
        /// xUnit builds a new instance for each test, and Host turns off parallel runs, so every
        /// test starts from its own reset host world and fresh managers.
        /// </summary>
        public DispatchTests()
        {
            ScriptHost.Reset();
            // Ticks the host 10 s, which is 200 frames of Host.Frame (0.05 s), with no per-frame
            // action, before any manager is created.
            Host.Run(10f);
            _heat = new HeatManager(_config);
            _scanner = new WitnessScanner(_config);
        }

        /// <summary>
        /// Host.Blips already skips deleted and unnamed blips, so this counts only zone blips still
        /// shown on the map.
        /// </summary>
        private static int ZoneBlips => Host.Blips.Count(n => n == "Active Heat Zone");

        /// <summary>
        /// Ticks the host and the heat manager with the same step, 0.25 s by default, so one second
        /// here is four heat updates; the cache refresh runs first so each update sees the current
        /// crowd.
        /// </summary>
        private void HeatFor(float seconds, float frame = 0.25f)
        {
            // Host.Run stops at t < seconds - 0.0001, which absorbs float drift: 10 s at 0.25 s is
            // exactly 40 frames.
            Host.Run(seconds, () =>
            {
                _cache.Refresh(Host.Player, true);
                _heat.Update(frame, Host.Player, false, _profile, _scanner, _cache);
            }, frame);
        }

        /// <summary>
        /// A violent crime is Gunfire and a non-violent one Carjacking; the two boolean arguments
        /// are always opposite, and every crime is placed at the origin and stamped with the
        /// current game time.
        /// </summary>
        private static CrimeEvent Crime(int stars, bool violent) =>
            new CrimeEvent(violent ? CrimeType.Gunfire : CrimeType.Carjacking, stars, 40f, !violent, violent, Vector3.Zero, Game.GameTime);

        [Fact]
        public void EscalationNeverLowersStarsAndSizesByTheStateLevel()
        {
            // The later 1-star crime is 1000 m away, far enough to open a second zone and scene
            // (CrimeScenes[1]), yet stars stay at 3 and every zone, the new one included, takes
            // the 450 radius of the state's level while the scene keeps its own 1 star.
            _heat.ActivateOrEscalateHeat(3, Vector3.Zero, false, false, false, false, false);
            HeatFor(10f);
            _heat.ActivateOrEscalateHeat(1, new Vector3(1000f, 0f, 0f), false, false, false, false, false);
            Assert.Equal(3, _heat.State.HeatStars);
            Assert.Equal(480f, _heat.State.RemainingSeconds);
            Assert.All(_heat.State.Zones, z => Assert.Equal(450f, z.Radius));
            Assert.Equal(1, _heat.State.CrimeScenes[1].SeverityStars);
        }

        [Fact]
        public void NearbyCrimesMergeAndZonesAndScenesAreCapped()
        {
            // The two crimes are 30 m apart, close enough to merge into one zone and one scene;
            // their trailing witness counts 1 and 2 add up to the merged scene's 3.
            _heat.ActivateOrEscalateHeat(1, Vector3.Zero, false, true, false, false, false, 1);
            _heat.ActivateOrEscalateHeat(1, new Vector3(30f, 0f, 0f), false, false, false, false, false, 2);
            Assert.Single(_heat.State.Zones);
            Assert.Single(_heat.State.CrimeScenes);
            Assert.Equal(3, _heat.State.CrimeScenes[0].WitnessCount);
            Assert.False(_heat.State.CrimeScenes[0].PlayerWasMasked);

            // Nine more crimes at x = 400, 800 … 3600 each open a zone and a scene: 10 zones and
            // 10 scenes in all. Only four zones and four zone blips remain, and the oldest is now
            // the one at 2400 (i = 6), so the earliest are dropped first; scenes are capped at 8.
            for (int i = 1; i <= 9; i++)
            {
                _heat.ActivateOrEscalateHeat(1, new Vector3(400f * i, 0f, 0f), false, false, false, false, false);
            }

            Assert.Equal(4, _heat.State.Zones.Count);
            Assert.Equal(4, ZoneBlips);
            Assert.Equal(new Vector3(2400f, 0f, 0f), _heat.State.Zones[0].Center);
            Assert.Equal(8, _heat.State.CrimeScenes.Count);
        }

        [Fact]
        public void HeatDecaysFasterDisguisedIsPausedByARecognisingCrowdAndClearsAtZero()
        {
            // The crime is 1000 m from the player at the origin. After four 0.25 s updates the
            // timer has lost 1.75 s, so a disguised player drains 1.75 s per second; once
            // identified, the next second drains only 1.0 s, leaving 150 - 2.75.
            _heat.ActivateOrEscalateHeat(1, new Vector3(1000f, 0f, 0f), false, false, false, false, false);
            HeatFor(1f);
            Assert.True(_heat.State.IsDisguisedDecayBoost);
            Assert.Equal(150f - 1.75f, _heat.State.RemainingSeconds, 3);

            _heat.ConfirmIdentification(_profile, Host.Player);
            HeatFor(1f);
            Assert.Equal(150f - 2.75f, _heat.State.RemainingSeconds, 3);

            // Six civilians at x = 3 to 8, y = 3, each turned to face the player, are enough to
            // pause decay: a further second leaves the timer unchanged.
            for (int i = 0; i < 6; i++)
            {
                Host.Civilian(3f + i, 3f);
            }

            HeatFor(1f);
            Assert.True(_heat.State.IsCoolingPausedByCrowd);
            Assert.Equal(150f - 2.75f, _heat.State.RemainingSeconds, 3);

            // With the crowd deleted, 150 s at the identified rate is more than the 147.25 s left,
            // so heat ends inside the run and its zone blips go with it.
            ScriptHost.Entities.OfType<Ped>().Where(p => !p.IsPlayer).ToList().ForEach(p => p.Delete());
            HeatFor(150f);
            Assert.False(_heat.State.IsActive);
            Assert.Equal(0, ZoneBlips);
        }

        [Fact]
        public void FiveStarLockdownDropsZoneBlipsAndSendsFbiThenMilitaryPatrols()
        {
            // At 5 stars the state turns into a map-wide lockdown, plays the warning sound and
            // shows no zone blip.
            _heat.ActivateOrEscalateHeat(5, Vector3.Zero, false, false, false, false, false);
            Assert.True(_heat.State.IsMapWideLockdown);
            Assert.Contains("5_SEC_WARNING", Host.Sounds);
            Assert.Equal(0, ZoneBlips);

            // 36.5 s is 146 heat updates; by then exactly two vehicles exist, an FBI2 and then a
            // Crusader in the order the entity list yields them, both with sirens on, and the
            // Crusader's driver is a marine holding a carbine rifle.
            HeatFor(36.5f);
            Vehicle[] patrols = ScriptHost.Entities.OfType<Vehicle>().ToArray();
            Assert.Equal(new[] { (int)VehicleHash.FBI2, (int)VehicleHash.Crusader }, patrols.Select(v => v.Model.Hash).ToArray());
            Assert.All(patrols, v => Assert.True(v.IsSirenActive));
            Ped marine = patrols[1].Driver;
            Assert.Equal((int)PedHash.Marine03SMY, marine.Model.Hash);
            Assert.Equal(WeaponHash.CarbineRifle, marine.Weapons.Current.Hash);
        }

        [Fact]
        public void TrainerLoweringResizesTheZones()
        {
            // Lowering from 4 to 2 stars through the trainer path resizes the existing zone to the
            // 2-star radius of 320 and leaves one zone blip on the map.
            _heat.ActivateOrEscalateHeat(4, Vector3.Zero, false, false, false, false, false);
            _heat.SetHeatStarsFromTrainer(2);
            Assert.Equal(2, _heat.State.HeatStars);
            Assert.Equal(320f, _heat.State.Zones[0].Radius);
            Assert.Equal(1, ZoneBlips);
        }

        /// <summary>
        /// With flashing for 4.1 s the pursuit counts as escaped; a 1 s flash counts as a trainer
        /// clear only when trainer mode is on and as an escape otherwise; death after a full flash
        /// wins over both. PeakPursuitStars keeps 2 only for an escape, and dispatch stays off in
        /// every case.
        /// </summary>
        [Theory]
        [InlineData(4.1f, false, true, PursuitTransition.EscapedToHeat)]
        [InlineData(1f, false, true, PursuitTransition.ClearedByTrainer)]
        [InlineData(1f, false, false, PursuitTransition.EscapedToHeat)]
        [InlineData(4.1f, true, true, PursuitTransition.ClearedByDeathOrArrest)]
        public void EndOfAPursuitIsClassifiedByFlashingDeathAndTrainerMode(float flashSeconds, bool dead, bool trainer, PursuitTransition expected)
        {
            var suppressor = new WantedSuppressor();
            // One Update runs before any pursuit exists, with wanted level 0, so the later Update
            // that sees the drop to 0 compares it with an authorized pursuit.
            suppressor.Update(Host.Frame, false, trainer, Host.Player, null, null);
            suppressor.AuthorizePursuit(2, Vector3.Zero);
            // Flashing is held on through the whole run; the drop to 0 stars and the death flag
            // are set only afterwards, so the final Update is the one that classifies the end.
            ScriptHost.StarsFlashing = true;
            Host.Run(flashSeconds, () => suppressor.Update(Host.Frame, false, trainer, Host.Player, null, null));
            Game.Player.WantedLevel = 0;
            Host.Player.IsDead = dead;
            Assert.Equal(expected, suppressor.Update(Host.Frame, false, trainer, Host.Player, null, null));
            Assert.Equal(expected == PursuitTransition.EscapedToHeat ? 2 : 0, suppressor.PeakPursuitStars);
            Assert.False(ScriptHost.DispatchCops);
        }

        [Theory]
        [InlineData(true, false, PursuitTransition.EscalatedUnexpected, 2)]
        [InlineData(false, true, PursuitTransition.EscalatedByTrainer, 2)]
        [InlineData(false, false, PursuitTransition.None, 0)]
        public void StarsWhileSuppressedStandOnlyForAWitnessOrATrainer(bool witness, bool trainer, PursuitTransition expected, int stars)
        {
            // Stars set by the game while suppressed are kept at 2 only when the witness callback
            // or the trainer callback returns true; with neither, the transition is None and the
            // level is wiped back to 0 on that same Update.
            var suppressor = new WantedSuppressor();
            suppressor.Update(Host.Frame, false, true, Host.Player, () => witness, s => trainer);
            Game.Player.WantedLevel = 2;
            Assert.Equal(expected, suppressor.Update(Host.Frame, false, true, Host.Player, () => witness, s => trainer));
            Assert.Equal(stars, Game.Player.WantedLevel);
        }

        [Fact]
        public void AuthorizedStarsAreClampedNeverLoweredAndLoweringIsATrainerChange()
        {
            // With the game's maximum at 4, asking for 7 grants 4, and a later request for 2
            // leaves 4 in place. Setting 2 from outside is then reported as TrainerLoweredStars,
            // and the peak follows it down to 2.
            var suppressor = new WantedSuppressor();
            ScriptHost.MaxWantedLevel = 4;
            suppressor.AuthorizePursuit(7, Vector3.Zero);
            Assert.Equal(4, Game.Player.WantedLevel);
            suppressor.AuthorizePursuit(2, Vector3.Zero);
            Assert.Equal(4, Game.Player.WantedLevel);

            Game.Player.WantedLevel = 2;
            Assert.Equal(PursuitTransition.TrainerLoweredStars, suppressor.Update(Host.Frame, false, true, Host.Player, null, null));
            Assert.Equal(2, suppressor.PeakPursuitStars);
        }

        [Fact]
        public void RemotePinHoldsDispatchOffAtTheLastSightingUntilResumed()
        {
            // The pin holds the wanted centre at the sighting 50 m out, and dispatch stays off
            // even after the player moves 500 m and an Update runs; resuming turns dispatch on and
            // moves the centre to the player.
            var suppressor = new WantedSuppressor();
            suppressor.AuthorizePursuit(2, Vector3.Zero);
            var sighting = new Vector3(50f, 0f, 0f);
            suppressor.SuppressRemotePursuitDispatch(sighting);
            Host.Player.Position = new Vector3(500f, 0f, 0f);
            suppressor.Update(Host.Frame, false, true, Host.Player, null, null);
            Assert.False(ScriptHost.DispatchCops);
            Assert.Equal(sighting, ScriptHost.WantedCentre);

            suppressor.ResumePursuitDispatch(Host.Player.Position);
            Assert.True(ScriptHost.DispatchCops);
            Assert.Equal(Host.Player.Position, ScriptHost.WantedCentre);
        }

        [Fact]
        public void InvestigationSeverityRatchetsAndTimesOutWithItsStarsAndCentre()
        {
            // The 2-star report does not lower the severity of 3 reached first, but it still moves
            // the one live incident to the newer centre.
            var investigation = new InvestigationManager(_config);
            investigation.StartOrUpdateInvestigation(Vector3.Zero, 3);
            var moved = new Vector3(20f, 0f, 0f);
            investigation.StartOrUpdateInvestigation(moved, 2);
            Assert.Equal(3, investigation.ReportedSeverity);
            Assert.Equal(moved, Assert.Single(ScriptHost.Incidents).Value);

            InvestigationOutcome outcome = InvestigationOutcome.Ongoing;
            int stars = 0;
            Vector3 centre = Vector3.Zero;
            // The player is 2000 m away, so the search cannot find them; 60.5 s at 0.25 s is 242
            // updates, enough for the timeout.
            Host.Player.Position = new Vector3(2000f, 0f, 0f);
            Host.Run(60.5f, () =>
            {
                // Update is no longer called once an outcome other than Ongoing comes back, so
                // outcome, stars and centre keep the values from the update that ended the
                // investigation.
                if (outcome == InvestigationOutcome.Ongoing)
                {
                    outcome = investigation.Update(0.25f, Host.Player, _scanner, _cache, out stars, out centre);
                }
            }, 0.25f);
            // A timeout hands back the ratcheted 3 stars and the last reported centre, and removes
            // the incident and every blip.
            Assert.Equal(InvestigationOutcome.TimedOut, outcome);
            Assert.Equal(3, stars);
            Assert.Equal(moved, centre);
            Assert.Empty(ScriptHost.Incidents);
            Assert.Empty(Host.Blips);

            // A new investigation started with severity 0 reports 1, so severity has a floor of 1.
            investigation.StartOrUpdateInvestigation(Vector3.Zero, 0);
            Assert.Equal(1, investigation.ReportedSeverity);
        }

        [Fact]
        public void CameraScanAbortsSilentlyOnLostSightAndCompletedCamerasCoolDown()
        {
            // The camera is 10 m from the player at 3 m height; Scan reuses one 2-star violent
            // crime with both extra flags false.
            var surveillance = new SurveillanceManager(_config);
            Prop camera = World.CreateProp(new Model("prop_cctv_cam_02a"), new Vector3(10f, 0f, 3f), false, false);
            CrimeEvent crime = Crime(2, true);
            SurveillanceAlert Scan() => surveillance.Update(Host.Frame, Host.Player, crime, false, false, _profile, _cache);

            Scan();
            Assert.True(surveillance.IsScanning);
            // Blocking the camera's line of sight to the player for one tick makes the next scan
            // stop without playing any sound.
            ScriptHost.BlockSight(camera, Host.Player);
            ScriptHost.Tick(Host.Frame);
            Scan();
            Assert.False(surveillance.IsScanning);
            Assert.Empty(Host.Sounds);

            ScriptHost.BlockedSight.Clear();
            SurveillanceAlert alert = default(SurveillanceAlert);
            // Once an alert has Triggered it is kept, so later frames within the 2.5 s cannot
            // overwrite it with an idle result.
            Host.Run(2.5f, () => alert = alert.Triggered ? alert : Scan());
            Assert.True(alert.IsCctvCrimeCapture);
            Assert.Equal(2, alert.SuggestedStars);
            // For 14 s after the capture the camera neither triggers nor starts scanning, yet
            // scanning is back within the 1.5 s that follow, which puts the end of its cooldown
            // inside that window.
            Host.Run(14f, () => Assert.False(Scan().Triggered || surveillance.IsScanning));
            Host.Run(1.5f, () => Scan());
            Assert.True(surveillance.IsScanning);
        }

        [Fact]
        public void VehicleCallerDialsAtOnceInTheCarAndKeepsDriving()
        {
            // A driver who witnesses the crime dials at once with the in-car phone animation and
            // is given no task, so the car keeps its current driving.
            var call = new WitnessCallStateMachine(_config);
            Vehicle car = World.CreateVehicle(new Model("sultan"), new Vector3(0f, 10f, 0f));
            Ped driver = car.CreatePedOnSeat(VehicleSeat.Driver, new Model("a_m_y_hipster_01"));
            call.StartCall(driver, Crime(2, true), Host.Player);
            Assert.Equal(WitnessCallState.Dialing, call.State);
            Assert.Equal("cellphone@in_car@ds/cellphone_call_listen_base", driver.PlayingAnimation);
            Assert.Null(driver.CurrentTask);
        }

        [Fact]
        public void NonViolentCrimeCallerFleesSlowerWhileDialing()
        {
            // A witness to a non-violent crime dials at once while fleeing the player, with the
            // move rate slowed to 0.77.
            var call = new WitnessCallStateMachine(_config);
            Ped witness = Host.Civilian(0f, 10f);
            call.StartCall(witness, Crime(1, false), Host.Player);
            Assert.Equal(WitnessCallState.Dialing, call.State);
            Assert.Equal("TASK_SMART_FLEE_PED", witness.CurrentTask);
            Assert.Equal(0.77f, witness.MoveRateOverride, 4);
        }

        [Fact]
        public void ReactingCallerStartsDialingOnceOutOfSightAfterOneSecond()
        {
            var call = new WitnessCallStateMachine(_config);
            Ped witness = Host.Civilian(0f, 10f);
            // StartCall is retried up to 60 times until the call lands in Reacting, since for this
            // violent crime it does not always start in that state.
            for (int i = 0; i < 60 && call.State != WitnessCallState.Reacting; i++)
            {
                call.StartCall(witness, Crime(2, true), Host.Player);
            }

            Assert.Equal(WitnessCallState.Reacting, call.State);
            // With sight blocked, 0.95 s (19 frames) keeps the call Reacting with no call time
            // counted; two more frames, 1.05 s in all, move it to Dialing.
            ScriptHost.BlockSight(witness, Host.Player);
            Host.Run(0.95f, () => call.Update(Host.Frame, Host.Player, _scanner));
            Assert.Equal(WitnessCallState.Reacting, call.State);
            Assert.Equal(0f, call.CallElapsedSeconds);
            Host.Run(0.1f, () => call.Update(Host.Frame, Host.Player, _scanner));
            Assert.Equal(WitnessCallState.Dialing, call.State);
        }

        [Fact]
        public void InterruptedCallReportsTheCrimeItHeldAndSilencesTheCaller()
        {
            var call = new WitnessCallStateMachine(_config);
            Ped witness = Host.Civilian(0f, 10f);
            // Damage from the player while dialing interrupts the call, which reports the crime's
            // 3 stars, marks the witness silenced for the scanner and starts the handoff cooldown.
            call.StartCall(witness, Crime(3, false), Host.Player);
            witness.DamageBy(Host.Player);
            WitnessUpdateResult result = call.Update(Host.Frame, Host.Player, _scanner);
            Assert.Equal(WitnessUpdateOutcome.Interrupted, result.Outcome);
            Assert.Equal(3, result.SeverityStars);
            Assert.True(_scanner.IsSilenced(witness));
            Assert.True(call.IsInHandoffCooldown);
        }

        [Fact]
        public void IntimidationDrainsWhenTheAimIsBrokenAndAFullMeterReportsTheCrimeItHeld()
        {
            var call = new WitnessCallStateMachine(_config);
            Ped witness = Host.Civilian(0f, 10f);
            Host.GivePistol();
            call.StartCall(witness, Crime(3, false), Host.Player);
            // Half a second of aiming fills part of the meter; half a second with the aim broken
            // drains it back to 0 while the call keeps dialing.
            Game.Player.IsFreeAiming = true;
            Game.Player.AimTarget = witness;
            Host.Run(0.5f, () => call.Update(Host.Frame, Host.Player, _scanner));
            Game.Player.IsFreeAiming = false;
            Host.Run(0.5f, () => call.Update(Host.Frame, Host.Player, _scanner));
            Assert.Equal(0f, call.IntimidateProgress);
            Assert.Equal(WitnessCallState.Dialing, call.State);

            // AimTarget still points at the witness, so aiming again must fill the meter within 1
            // s, and the result carries the crime's 3 stars.
            Game.Player.IsFreeAiming = true;
            WitnessUpdateResult result = default;
            Assert.True(Host.RunUntil(() => (result = call.Update(Host.Frame, Host.Player, _scanner)).Outcome == WitnessUpdateOutcome.Intimidated, 1f));
            Assert.Equal(3, result.SeverityStars);
        }
    }
}
