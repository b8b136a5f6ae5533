/*
 * One test a job of shared/JOBS.md: the stand-in host loads DynamicDispatchScript, ticks it and
 * plays the game's part, and each test checks what the game would show.
 */
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

namespace GTAVI_DynamicDispatch.Tests
{
    public sealed class JobTests
    {
        /// <summary>
        /// Blips are matched by exact radius: 200, 320 and 450 are the 1-, 2- and 3-star zone radii
        /// these tests see, and 150 is the search radius set by INI in one test.
        /// </summary>
        private static bool HasBlip(float radius) => ScriptHost.Blips.Any(b => b.Exists() && b.Radius == radius);

        /// <summary>
        /// SingleOrDefault throws when two live blips carry the witness name, so every use also
        /// checks that there is at most one.
        /// </summary>
        private static Blip WitnessBlip => ScriptHost.Blips.SingleOrDefault(b => b.Exists() && b.Name == "911 Witness");

        /// <summary>
        /// Stars flash for 4 s with no cop in sight, then the game drops them.
        /// </summary>
        private static void Escape()
        {
            // 4.1 s is 82 frames of flashing; the drop to 0 stars then gets one tick of its own so
            // the mod sees it.
            ScriptHost.StarsFlashing = true;
            Host.Run(4.1f);
            ScriptHost.StarsFlashing = false;
            Game.Player.WantedLevel = 0;
            ScriptHost.Tick(Host.Frame);
        }

        [Fact]
        public void Job01_IniIsReadAndNothingRunsUntilTwoSecondsOfReadyGameplay()
        {
            // Settling is skipped to check the readiness gate. One frame of loading screen after
            // 1.0 s resets the count: 1.9 s later the game's dispatch is still on and no entry
            // line is logged, and 0.2 s more passes the 2 s.
            Host.Start("[General]\nDebugLogging=true\n", settle: false);
            Host.Run(1.0f);
            ScriptHost.LoadingScreenActive = true;
            ScriptHost.Tick(Host.Frame);
            ScriptHost.LoadingScreenActive = false;
            Host.Run(1.9f);
            Assert.True(ScriptHost.DispatchCops);
            Assert.DoesNotContain("Entered gameplay", Host.Log);

            Host.Run(0.2f);
            Assert.False(ScriptHost.DispatchCops);
            Assert.Contains("Entered gameplay; GTAVI_DynamicDispatch active.", Host.Log);
        }

        [Fact]
        public void Job01_ValueThatCannotBeReadKeepsItsDefaultWhileTheOtherKeysAreRead()
        {
            // The unreadable 2-star radius keeps its default of 320, while the search radius is
            // read as 150 from the same INI.
            Host.Start("[Heat]\nHeatRadius2Star=abc\n[Investigation]\nSearchBlipRadius=150\n");
            Host.CompleteCall();
            Assert.True(HasBlip(150f));
            Assert.True(HasBlip(320f));
        }

        [Fact]
        public void Job01_DisabledModStaysIdle()
        {
            // With the mod disabled, stars set by the game stay at 2 and no native call is
            // recorded at all.
            Host.Start("[General]\nEnabled=false\n");
            Game.Player.WantedLevel = 2;
            Host.Run(1f);
            Assert.Equal(2, Game.Player.WantedLevel);
            Assert.Empty(ScriptHost.Calls);
        }

        [Fact]
        public void Job02_StarsRaisedWithoutAPoliceWitnessAreWipedOnTheSameFrame()
        {
            // With no INI beside the DLL the defaults apply; stars raised while shooting with no
            // cop present are wiped on the same tick, with dispatch off and the wanted multiplier
            // at 0.
            Host.Start(ini: null);
            Host.GivePistol();
            Host.Player.IsShooting = true;
            Game.Player.WantedLevel = 2;
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(0, Game.Player.WantedLevel);
            Assert.False(ScriptHost.DispatchCops);
            Assert.Equal(0f, ScriptHost.WantedMultiplier);
        }

        [Fact]
        public void Job03_PlayersExplosionIsHeardByACivilianFacingAway()
        {
            // Heading 0 undoes the turn to the player made by Host.Civilian; the explosion 3 m off
            // the player is caused by the player, and 0.3 s later the civilian 30 m away carries
            // the witness blip.
            Host.Start();
            Ped civilian = Host.Civilian(0f, 30f);
            civilian.Heading = 0f;
            ScriptHost.Explosions.Add(new Explosion(new Vector3(3f, 3f, 0f), Host.Player));
            Host.Run(0.3f);
            Assert.Same(civilian, WitnessBlip?.Entity);
        }

        [Fact]
        public void Job03_SoloCrashMakesUpToThreeCiviliansLookWithoutACrime()
        {
            // Four civilians stand 5 to 8 m away; a drop from 25 to 4 in one frame after 2 s at
            // speed makes exactly three of them turn to face the car, and no witness blip appears.
            Host.Start();
            Vehicle car = World.CreateVehicle(new Model("sultan"), Vector3.Zero);
            Host.Player.SetIntoVehicle(car, VehicleSeat.Driver);
            Ped[] civilians = Enumerable.Range(5, 4).Select(d => Host.Civilian(d, 0f)).ToArray();
            car.Speed = 25f;
            Host.Run(2f);
            car.Speed = 4f;
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(3, civilians.Count(c => c.CurrentTask == "TASK_TURN_PED_TO_FACE_ENTITY"));
            Assert.Null(WitnessBlip);
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Job04_CopWhoSeesTheShotStartsAPursuitAtOnce(bool masked)
        {
            // Drawable slot 1 is set to 12 in the masked case. The cop 20 m away sees the shot, so
            // stars are 2 and the 2-star zone exists at once; the HUD shows FACE only when
            // unmasked, one tick later.
            Host.Start();
            Host.GivePistol();
            if (masked)
            {
                Host.Player.Drawables[1] = 12;
            }

            Host.Cop(0f, 20f);
            Host.Shoot();
            Assert.Equal(2, Game.Player.WantedLevel);
            Assert.True(HasBlip(320f));
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(!masked, Host.HudText.Contains("FACE"));
        }

        [Fact]
        public void Job05_CivilianCalls911AndTheCallOpensHeatAndAnInvestigation()
        {
            // The witness 10 m away gets the blip on the shot; MoveFleeingPed moves the fleeing
            // ped each frame until the phone animation starts, with a prop attached and the flee
            // task kept.
            Host.Start();
            Host.GivePistol();
            Ped witness = Host.Civilian(0f, 10f);
            Host.Shoot();
            Assert.Same(witness, WitnessBlip?.Entity);
            Assert.True(Host.RunUntil(() => witness.PlayingAnimation != null, 3f, () => ScriptHost.MoveFleeingPed(witness, Host.Frame)));
            Assert.Equal("cellphone@/cellphone_call_listen_base", witness.PlayingAnimation);
            Assert.Contains(ScriptHost.Entities.OfType<Prop>(), p => p.AttachedTo == witness);
            Assert.Equal("TASK_SMART_FLEE_PED", witness.CurrentTask);
            Assert.Contains(Host.HudText, t => t.Contains("911"));

            // CONFIRM_BEEP marks the completed call: a heat zone and a search area open, the
            // witness blip goes, one incident is live and no stars are set.
            Assert.True(Host.RunUntil(() => Host.Sounds.Contains("CONFIRM_BEEP"), 8f, () => ScriptHost.MoveFleeingPed(witness, Host.Frame)));
            Assert.Contains("Active Heat Zone", Host.Blips);
            Assert.Contains("Police Search Area", Host.Blips);
            Assert.Null(WitnessBlip);
            Assert.Single(ScriptHost.Incidents);
            Assert.Equal(0, Game.Player.WantedLevel);
        }

        [Fact]
        public void Job05_WitnessStillWatchingOnSceneStartsAPursuit()
        {
            // Without MoveFleeingPed the witness stays near the scene, and within 12 s this turns
            // into a 2-star pursuit.
            Host.Start();
            Host.GivePistol();
            Host.Civilian(0f, 10f);
            Host.Shoot();
            Assert.True(Host.RunUntil(() => Game.Player.WantedLevel > 0, 12f));
            Assert.Equal(2, Game.Player.WantedLevel);
        }

        [Fact]
        public void Job06_HarmingTheCallerInterruptsTheCallAndAnotherWitnessTakesIt()
        {
            // Of two civilians 8 m and 14 m away, the nearer one becomes the caller; harming it
            // plays CANCEL and removes its blip on that tick, and the other takes the call within
            // 3 s.
            Host.Start();
            Host.GivePistol();
            Ped caller = Host.Civilian(0f, 8f);
            Ped other = Host.Civilian(0f, 14f);
            Host.Shoot();
            Assert.Same(caller, WitnessBlip?.Entity);

            caller.DamageBy(Host.Player);
            ScriptHost.Tick(Host.Frame);
            Assert.Contains("CANCEL", Host.Sounds);
            Assert.Null(WitnessBlip);
            Assert.True(Host.RunUntil(() => WitnessBlip?.Entity == other, 3f));
        }

        [Fact]
        public void Job06_AimingAtTheCallerIntimidatesThem()
        {
            Host.Start();
            Host.GivePistol();
            Ped caller = Host.Civilian(0f, 8f);
            Host.Shoot();
            Game.Player.IsFreeAiming = true;
            Game.Player.AimTarget = caller;
            // Aiming at the caller cancels the call within 2 s and gives the caller a hands-up and
            // flee sequence aimed at the player's handle.
            Assert.True(Host.RunUntil(() => Host.Sounds.Contains("CANCEL"), 2f));
            Assert.Equal("Sequence HandsUp, ReactAndFlee " + Host.Player.Handle, caller.CurrentTask);
            Assert.Null(WitnessBlip);
        }

        [Fact]
        public void Job07_InvestigationFlashesSendsAFallbackCruiserAndItsOfficersSpotThePlayer()
        {
            Host.Start();
            Host.CompleteCall();
            Blip search = ScriptHost.Blips.Single(b => b.Exists() && b.Name == "Police Search Area");
            var colours = new System.Collections.Generic.HashSet<BlipColor>();
            // Over 6.5 s the search blip shows exactly two colours, red and blue.
            Host.Run(6.5f, () => colours.Add(search.Color));
            Assert.Equal(new[] { BlipColor.Red, BlipColor.Blue }, colours.OrderBy(c => c).ToArray());

            // At this point the only vehicle is the cruiser, with two officers inside and its
            // siren on.
            Vehicle cruiser = ScriptHost.Entities.OfType<Vehicle>().Single();
            Ped[] officers = ScriptHost.Entities.OfType<Ped>().Where(p => p.CurrentVehicle == cruiser).ToArray();
            Assert.Equal(2, officers.Length);
            Assert.True(cruiser.IsSirenActive);

            // Placing the cruiser on the search centre gives both officers a leave-and-wander
            // sequence on the next tick; one tick later they are out, and since the player is
            // still near the scene they reach 2 stars within 1 s.
            cruiser.Position = search.Position;
            ScriptHost.Tick(Host.Frame);
            Assert.All(officers, o => Assert.Equal("Sequence LeaveVehicle, WanderAround " + search.Position, o.CurrentTask));
            ScriptHost.Tick(Host.Frame);
            Assert.All(officers, o => Assert.False(o.IsInVehicle()));
            Assert.True(Host.RunUntil(() => Game.Player.WantedLevel == 2, 1f));
        }

        [Fact]
        public void Job07_SearchMovedBeforeTheCruiserArrivesSendsItOnToTheNewCentre()
        {
            Host.Start();
            Host.CompleteCall();
            Host.Run(6.5f);
            Ped driver = ScriptHost.Entities.OfType<Vehicle>().Single().Driver;

            // After the cruiser exists, a second call made 150 m west moves the search, and the
            // driver's task becomes a drive to the new centre.
            Host.Player.Position = new Vector3(-150f, 0f, 0f);
            Host.CompleteCall();
            Blip search = ScriptHost.Blips.Single(b => b.Exists() && b.Name == "Police Search Area");
            Assert.Equal("DriveTo " + search.Position, driver.CurrentTask);
        }

        [Fact]
        public void Job07_InvestigationTimesOutIntoHeat()
        {
            Host.Start();
            Host.CompleteCall();
            // Frames of 0.25 s keep the 61 s run short; when the search ends it plays Goal_Reached
            // and leaves no incident, while the heat zone stays.
            Assert.True(Host.RunUntil(() => !Host.Blips.Contains("Police Search Area"), 61f, frame: 0.25f));
            Assert.Contains("Goal_Reached", Host.Sounds);
            Assert.Empty(ScriptHost.Incidents);
            Assert.Contains("Active Heat Zone", Host.Blips);
        }

        [Fact]
        public void Job08_HeatZoneSpawnsPatrolsAndClearsEverythingAtZero()
        {
            Host.Start();
            Host.CompleteCall();
            Assert.True(HasBlip(320f));
            // 18.5 s at 0.25 s frames; exactly one vehicle more than 100 m from the origin must
            // then exist, a police car driving somewhere.
            Host.Run(18.5f, frame: 0.25f);
            Vehicle patrol = ScriptHost.Entities.OfType<Vehicle>().Single(v => v.Position.Length() > 100f);
            Assert.Equal((int)VehicleHash.Police, patrol.Model.Hash);
            Assert.StartsWith("DriveTo", patrol.Driver.CurrentTask);

            // Heat must run out within 400 s; the end plays Goal_Reached, removes every blip and
            // releases the patrol.
            Assert.True(Host.RunUntil(() => !Host.Blips.Contains("Active Heat Zone"), 400f, frame: 0.25f));
            Assert.Contains("Goal_Reached", Host.Sounds);
            Assert.Empty(Host.Blips);
            Assert.True(patrol.IsNoLongerNeeded);
        }

        [Fact]
        public void Job08_CivilianWhoRecognisesTheHuntedPlayerStartsANewCall()
        {
            Host.Start();
            Host.GivePistol();
            Ped cop = Host.Cop(0f, 20f);
            // The cop sees the shot, is deleted, and the escape turns the pursuit into a heat
            // zone; a civilian then placed 10 m away recognises the player within 60 s and becomes
            // the witness.
            Host.Shoot();
            cop.Delete();
            Escape();
            Assert.Contains("Active Heat Zone", Host.Blips);

            Ped civilian = Host.Civilian(0f, 10f);
            Assert.True(Host.RunUntil(() => WitnessBlip?.Entity == civilian, 60f));
        }

        [Fact]
        public void Job09_PursuitOutOfSightIsPinnedToTheLastSightingAndEscapesIntoHeatAtThePeak()
        {
            Host.Start();
            Host.GivePistol();
            Vector3 sighting = new Vector3(5f, 5f, 0f);
            // The player fires from (5, 5) with a cop 20 m north; stars raised to 3 from outside
            // are kept, dispatch stays on and the wanted centre sits on the sighting.
            Host.Player.Position = sighting;
            Ped cop = Host.Cop(5f, 25f);
            Host.Shoot();
            Game.Player.WantedLevel = 3;
            ScriptHost.Tick(Host.Frame);
            Assert.True(ScriptHost.DispatchCops);
            Assert.Equal(sighting, ScriptHost.WantedCentre);

            // With the cop gone the player moves 10 m a frame for 1.5 s (300 m) and dispatch stays
            // on; after 1.1 s more it is off and pinned at the sighting, so the pin waits between
            // 1.5 s and 2.6 s out of sight.
            cop.Delete();
            Host.Run(1.5f, () => Host.Player.Position += new Vector3(10f, 0f, 0f));
            Assert.True(ScriptHost.DispatchCops);
            Host.Run(1.1f);
            Assert.False(ScriptHost.DispatchCops);
            Assert.Equal(sighting, ScriptHost.WantedCentre);

            // The escape leaves 0 stars and a zone sized for the peak of 3 stars, 450.
            Escape();
            Assert.Equal(0, Game.Player.WantedLevel);
            Assert.True(HasBlip(450f));
        }

        [Fact]
        public void Job09_TeleportLiftsTheWaitForThePin()
        {
            Host.Start();
            Host.GivePistol();
            Host.Player.Position = new Vector3(5f, 5f, 0f);
            Ped cop = Host.Cop(5f, 25f);
            Host.Shoot();
            cop.Delete();
            // A jump of 395 m in one frame right after the cop vanishes pins the centre at the
            // sighting on that same tick, without the wait of the previous test.
            Host.Player.Position = new Vector3(400f, 5f, 0f);
            ScriptHost.Tick(Host.Frame);
            Assert.False(ScriptHost.DispatchCops);
            Assert.Equal(new Vector3(5f, 5f, 0f), ScriptHost.WantedCentre);
        }

        [Fact]
        public void Job10_ChangedClothesAndARepaintDropTheirTraces()
        {
            Host.Start();
            Host.GivePistol();
            Vehicle car = World.CreateVehicle(new Model("sultan"), Vector3.Zero);
            car.Mods.LicensePlate = "DD 123";
            Host.Player.SetIntoVehicle(car, VehicleSeat.Driver);
            Ped cop = Host.Cop(0f, 20f);
            Host.Shoot();
            ScriptHost.Tick(Host.Frame);
            // A cop seeing the plated car yields these HUD tags one tick after the shot.
            Assert.Subset(Host.HudText.ToHashSet(), new[] { "TRACES", "FACE", "HAIRCUT", "OUTFIT", "VEHICLE" }.ToHashSet());

            cop.Delete();
            Escape();
            // Changing drawable slots 2 and 11 and repainting the car removes HAIRCUT, OUTFIT and
            // VEHICLE but keeps FACE.
            Host.Player.Drawables[2] = 3;
            Host.Player.Drawables[11] = 7;
            car.Mods.PrimaryColor = VehicleColor.MetallicBlue;
            ScriptHost.Tick(Host.Frame);
            Assert.Contains("FACE", Host.HudText);
            Assert.Empty(Host.HudText.Intersect(new[] { "HAIRCUT", "OUTFIT", "VEHICLE" }));

            // Slot 1 set to 4, the same value the next test's masked player wears, then drops FACE
            // as well.
            Host.Player.Drawables[1] = 4;
            ScriptHost.Tick(Host.Frame);
            Assert.DoesNotContain("FACE", Host.HudText);
        }

        [Fact]
        public void Job11_PoliceCruiserReadsTheHotPlateAndStartsAPursuit()
        {
            // The player shoots masked from the car with plate HOT 1 and no cop about; 5 s later a
            // police car with a driver parks 25 m north.
            Host.Start("[Identity]\nAlprIdChance=0\n");
            Host.GivePistol();
            Host.Player.Drawables[1] = 4;
            Vehicle car = World.CreateVehicle(new Model("sultan"), Vector3.Zero);
            car.Mods.LicensePlate = "HOT 1";
            Host.Player.SetIntoVehicle(car, VehicleSeat.Driver);
            Host.Shoot();
            Host.Run(5f);

            Vehicle cruiser = World.CreateVehicle(new Model(VehicleHash.Police), new Vector3(0f, 25f, 0f));
            cruiser.CreatePedOnSeat(VehicleSeat.Driver, new Model(PedHash.Cop01SMY));
            // The plate scan shows within 1 s and a 2-star pursuit follows within 1.5 s more.
            Assert.True(Host.RunUntil(() => Host.HudText.Contains("ALPR PLATE SCAN"), 1f));
            Assert.True(Host.RunUntil(() => Game.Player.WantedLevel > 0, 1.5f));
            Assert.Equal(2, Game.Player.WantedLevel);

            // A failed identification roll leaves the masked player unidentified: only the car is known.
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(new[] { "TRACES", "VEHICLE" }, Host.HudText);
        }

        [Fact]
        public void Job11_CctvCameraRecordsTheCrimeIntoHeatAndAnInvestigation()
        {
            Host.Start();
            Host.GivePistol();
            // The camera stands at (10, 10, 4); recording shows within 1 s of the shot, and the
            // search area opens within 2.5 s more, with a heat zone beside it.
            World.CreateProp(new Model("prop_cctv_cam_01a"), new Vector3(10f, 10f, 4f), false, false);
            Host.Shoot();
            Assert.True(Host.RunUntil(() => Host.HudText.Contains("CCTV RECORDING"), 1f));
            Assert.True(Host.RunUntil(() => Host.Blips.Contains("Police Search Area"), 2.5f));
            Assert.Contains("Active Heat Zone", Host.Blips);
        }

        [Fact]
        public void Job11_BreakingTheCameraAbortsTheScanWithACancelSound()
        {
            Host.Start();
            Host.GivePistol();
            Prop camera = World.CreateProp(new Model("prop_cctv_cam_01a"), new Vector3(10f, 10f, 4f), false, false);
            Host.Shoot();
            Assert.True(Host.RunUntil(() => Host.HudText.Contains("CCTV RECORDING"), 1f));
            // Breaking the camera mid-recording plays CANCEL, and 3 s later no blip at all has
            // opened.
            camera.IsBroken = true;
            ScriptHost.Tick(Host.Frame);
            Assert.Contains("CANCEL", Host.Sounds);
            Host.Run(3f);
            Assert.Empty(Host.Blips);
        }

        [Fact]
        public void Job12_StarRowIsRedWithSightAndWhiteBlinkingWithout()
        {
            Host.Start();
            Host.GivePistol();
            Ped cop = Host.Cop(0f, 20f);
            Host.Shoot();
            // One tick after the cop's sighting, five star sprites are drawn from files that
            // exist, two of them red for 2 stars.
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(5, ScriptHost.SpriteDraws.Count);
            Assert.Equal(2, ScriptHost.SpriteDraws.Count(d => d.Filename.EndsWith("star_red_v3.png")));
            Assert.All(ScriptHost.SpriteDraws, d => Assert.True(File.Exists(d.Filename)));

            cop.Delete();
            // With the cop gone, after 2.1 s the outlined count over 1.1 s takes both 0 and 2, so
            // the two stars blink.
            Host.Run(2.1f);
            var outlined = new System.Collections.Generic.HashSet<int>();
            Host.Run(1.1f, () => outlined.Add(ScriptHost.SpriteDraws.Count(d => d.Filename.EndsWith("star_outlined_v3.png"))));
            Assert.Equal(new[] { 0, 2 }, outlined.OrderBy(n => n).ToArray());
        }

        [Fact]
        public void Job12_NativeFallbackAndLockdownBadgeWhenThePngsCannotBeMade()
        {
            // A directory at the red star's path stops that PNG from being written as a file, so
            // the HUD falls back to five native shop_new_star sprites and the LOCKDOWN text at 5
            // stars.
            string red = Path.Combine(Path.GetTempPath(), "GTAVI_DynamicDispatch", "star_red_v3.png");
            Directory.CreateDirectory(Path.GetDirectoryName(red));
            File.Delete(red);
            Directory.CreateDirectory(red);
            try
            {
                Host.Start();
                Game.Player.WantedLevel = 5;
                Host.Run(0.1f);
                Assert.Empty(ScriptHost.SpriteDraws);
                Assert.Equal(5, ScriptHost.CallsOf(Hash.DRAW_SPRITE).Count(c => (string)c.Arguments[1] == "shop_new_star" && (int)c.Arguments[7] == 235));
                Assert.Contains("LOCKDOWN", Host.HudText);
            }
            finally
            {
                // The directory is removed even when an assertion fails, so later starts can write
                // the PNG.
                Directory.Delete(red);
            }
        }

        [Fact]
        public void Job13_ArrestDropsHeatAndIdentity()
        {
            // A cop's sighting puts OUTFIT on the HUD; one tick of arrest removes every blip.
            Host.Start();
            Host.GivePistol();
            Ped cop = Host.Cop(0f, 20f);
            Host.Shoot();
            ScriptHost.Tick(Host.Frame);
            Assert.Contains("OUTFIT", Host.HudText);

            ScriptHost.BeingArrested = true;
            ScriptHost.Tick(Host.Frame);
            Assert.Empty(Host.Blips);

            ScriptHost.BeingArrested = false;
            Game.Player.WantedLevel = 0;
            cop.Delete();
            // After the arrest, with new clothes, new stars draw five sprites and no OUTFIT tag,
            // so the identity from before the arrest is gone.
            Host.Player.Drawables[1] = 9;
            Host.Run(0.5f);
            Game.Player.WantedLevel = 1;
            Host.Run(0.2f);
            Assert.Equal(5, ScriptHost.SpriteDraws.Count);
            Assert.DoesNotContain("OUTFIT", Host.HudText);
        }

        [Fact]
        public void Job14_CutscenePausesHeatAndDropsTheLiveIncidents()
        {
            Host.Start();
            Host.CompleteCall();
            Host.Run(18.5f, frame: 0.25f);
            // 18.5 s after the call, exactly two vehicles exist.
            Vehicle[] cars = ScriptHost.Entities.OfType<Vehicle>().ToArray();
            Assert.Equal(2, cars.Length);

            // A cutscene removes every blip and incident and releases both vehicles; when it ends
            // only the heat zone blip returns, not the search area.
            Game.IsCutsceneActive = true;
            ScriptHost.Tick(Host.Frame);
            Assert.Empty(Host.Blips);
            Assert.Empty(ScriptHost.Incidents);
            Assert.All(cars, c => Assert.True(c.IsNoLongerNeeded));

            Game.IsCutsceneActive = false;
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(new[] { "Active Heat Zone" }, Host.Blips);
        }

        [Fact]
        public void Job15_TrainerStarsAreAcceptedLoweredIntoHeatAndClearedAtOnce()
        {
            Host.Start();
            // Stars set from outside with no crime are kept; 3 stars open the 450 zone, 1 star
            // swaps it for the 200 zone, and 0 stars clear everything on that tick.
            Game.Player.WantedLevel = 3;
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(3, Game.Player.WantedLevel);
            Assert.True(HasBlip(450f));

            Game.Player.WantedLevel = 1;
            ScriptHost.Tick(Host.Frame);
            Assert.True(HasBlip(200f));
            Assert.False(HasBlip(450f));

            Game.Player.WantedLevel = 0;
            ScriptHost.Tick(Host.Frame);
            Assert.Empty(Host.Blips);
        }

        [Fact]
        public void Job15_MaximumWantedLevelOfZeroResetsEverything()
        {
            Host.Start();
            Host.CompleteCall();
            // A maximum wanted level of 0 clears the heat and the investigation on the next tick.
            ScriptHost.MaxWantedLevel = 0;
            ScriptHost.Tick(Host.Frame);
            Assert.Empty(Host.Blips);
            Assert.Empty(ScriptHost.Incidents);
        }

        [Fact]
        public void Job16_WhileWantedSwitchingIsBlockedRelativesStayAndNoiseIsHeld()
        {
            Host.Start();
            Host.GivePistol();
            // RelationshipToPlayer 0 marks a relative, who gets no witness blip 1.6 s after seeing
            // the shot.
            Ped relative = Host.Civilian(0f, 5f);
            relative.RelationshipToPlayer = 0;
            Host.Shoot();
            Host.Run(1.6f);
            Assert.Null(WitnessBlip);

            // While wanted, the character wheel is disabled and the relative's flee attributes 0
            // and 2 are off.
            Game.Player.WantedLevel = 1;
            ScriptHost.Tick(Host.Frame);
            Assert.Contains(Control.CharacterWheel, ScriptHost.DisabledControls);
            Assert.False(relative.FleeAttributes[0]);
            Assert.False(relative.FleeAttributes[2]);

            // A silenced weapon sets both noise multipliers to 0; the normal multiplier returns to
            // 1 once the silencer is off.
            Host.Player.Weapons.Current.IsSilenced = true;
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(0f, ScriptHost.NoiseMultiplier);
            Assert.Equal(0f, ScriptHost.SneakingNoiseMultiplier);
            Host.Player.Weapons.Current.IsSilenced = false;
            ScriptHost.Tick(Host.Frame);
            Assert.Equal(1f, ScriptHost.NoiseMultiplier);
        }

        [Fact]
        public void Job17_FiveFailingTicksDisableTheModAndHandTheWantedSystemBack()
        {
            Host.Start();
            Assert.False(ScriptHost.DispatchCops);
            // Four failing ticks are logged as transient while the mod keeps dispatch off; the
            // fifth disables it and hands back dispatch and the 1.0 multiplier, after which stars
            // set from outside stay.
            ScriptHost.FailingNative = Hash.GET_MAX_WANTED_LEVEL;
            Host.Run(4 * Host.Frame);
            Assert.Contains("Transient OnTick exception (4/5)", Host.Log);
            Assert.False(ScriptHost.DispatchCops);
            ScriptHost.Tick(Host.Frame);
            Assert.Contains("Repeated OnTick exceptions; disabling dynamic dispatch for this session", Host.Log);
            Assert.True(ScriptHost.DispatchCops);
            Assert.Equal(1f, ScriptHost.WantedMultiplier);

            ScriptHost.FailingNative = null;
            Game.Player.WantedLevel = 2;
            Host.Run(0.5f);
            Assert.Equal(2, Game.Player.WantedLevel);
        }

        [Fact]
        public void Job17_AbortingCleansUpAndRestoresTheGamesWantedSystem()
        {
            Host.Start();
            Host.CompleteCall();
            // Aborting the script removes the blips and the incident and restores the game's
            // dispatch and wanted multiplier.
            ScriptHost.Abort();
            Assert.Empty(Host.Blips);
            Assert.Empty(ScriptHost.Incidents);
            Assert.True(ScriptHost.DispatchCops);
            Assert.Equal(1f, ScriptHost.WantedMultiplier);
        }
    }
}
