/*
 * Rules of detection on the stand-in world: which crime CrimeDetector reports, which witness
 * WitnessScanner picks, and which traces PlayerProfileTracker and HotVehicleRecord keep.
 */
using System.Linq;
using GTA;
using GTA.Math;
using GTAVI_DynamicDispatch.Config;
using GTAVI_DynamicDispatch.Core;
using GTAVI_DynamicDispatch.Detection;
using GTAVI_DynamicDispatch.Models;
using Xunit;

namespace GTAVI_DynamicDispatch.Tests
{
    public sealed class DetectionTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so the detector, scan cache and
        /// profile start empty in every test.
        /// </summary>
        private readonly CrimeDetector _detector = new CrimeDetector(new ModConfig());
        private readonly WorldScanCache _cache = new WorldScanCache();
        private readonly PlayerProfileTracker _profile = new PlayerProfileTracker();

        public DetectionTests()
        {
            // ScriptHost is static, so without Reset the entities, blips and clock from an earlier
            // test would carry into this one.
            ScriptHost.Reset();
            // Ten seconds are run before each test begins, so game time is not 0 at the start.
            Host.Run(10f);
            // The player is armed by default; the unarmed test switches back explicitly.
            Host.GivePistol();
        }

        /// <summary>
        /// The crime is built at the origin, where Reset puts the player, and stamped with the
        /// current game time.
        /// </summary>
        private static CrimeEvent Crime(CrimeType type, float radius, bool strict) =>
            new CrimeEvent(type, 2, radius, strict, true, Vector3.Zero, Game.GameTime);

        /// <summary>
        /// The order matters. Tick advances the clock and clears the frame's records, then the
        /// cache is refreshed from the new world, and only then does the detector read that cache.
        /// </summary>
        private CrimeEvent Frame()
        {
            ScriptHost.Tick(Host.Frame);
            _cache.Refresh(Host.Player, true);
            return _detector.Update(Host.Frame, Host.Player, _cache);
        }

        /// <summary>
        /// The first crime reported within the time.
        /// </summary>
        private CrimeEvent Next(float seconds = 0.3f)
        {
            // Frames keep running until a crime comes back or the time is used up. Otherwise the
            // result is null.
            for (float t = 0f; t < seconds; t += Host.Frame)
            {
                CrimeEvent crime = Frame();
                if (crime != null)
                {
                    return crime;
                }
            }

            return null;
        }

        /// <summary>
        /// The dead ped is credited to the killer, which can be the player or a vehicle. At the
        /// default x of 10 it lies about 11.2 m from the origin, since the square root of 100 + 25
        /// is about 11.18.
        /// </summary>
        private static Ped Corpse(Entity killer, float x = 10f)
        {
            Ped dead = World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(x, 5f, 0f));
            dead.IsDead = true;
            dead.DamageBy(killer);
            return dead;
        }

        private Vehicle Drive()
        {
            // Each call makes a new car at the origin with the player as driver. The plate "AB 1"
            // is what the plate-matching test compares against.
            Vehicle car = World.CreateVehicle(new Model("sultan"), Vector3.Zero);
            car.Mods.LicensePlate = "AB 1";
            Host.Player.SetIntoVehicle(car, VehicleSeat.Driver);
            return car;
        }

        [Fact]
        public void CrimePriorityIsStarsThenRadius()
        {
            Corpse(Host.Player);
            Host.Player.IsShooting = true;
            // A kill and gunfire happen in the same frame, and only Gunfire is reported.
            Assert.Equal(CrimeType.Gunfire, Frame().Type);

            ScriptHost.Explosions.Add(new Explosion(Vector3.Zero, Host.Player));
            // The corpse is still present, yet the explosion added later is the crime reported.
            Assert.Equal(CrimeType.Explosion, Next().Type);
        }

        [Fact]
        public void DebounceHoldsEachCrimeTypeApart()
        {
            Host.Player.IsShooting = true;
            // Shooting stays on for the whole test.
            Assert.Equal(CrimeType.Gunfire, Frame().Type);
            Host.Player.IsJacking = true;
            // Carjacking is reported on the second frame even though gunfire is still happening. A
            // Gunfire report therefore does not hold back a different crime type.
            Assert.Equal(CrimeType.Carjacking, Frame().Type);
            for (int i = 0; i < 5; i++)
            {
                Assert.Null(Frame());
            }

            // Gunfire comes back on the eighth frame, seven frames after its first report, with no
            // new action by the player.
            Assert.Equal(CrimeType.Gunfire, Frame().Type);
        }

        [Fact]
        public void ThreeArmedKillsWithinTwentySecondsAreMassViolence()
        {
            Corpse(Host.Player);
            Assert.Equal(CrimeType.Homicide, Next().Type);
            // The three kills fall at roughly 0, 8 and 16 seconds, plus up to 0.3 s for each Next
            // call, which keeps them inside 20 s.
            Host.Run(8f);
            Corpse(Host.Player);
            Assert.Equal(CrimeType.Homicide, Next().Type);
            Host.Run(8f);
            Corpse(Host.Player);
            Assert.Equal(CrimeType.MassViolence, Next().Type);
            // After 21 s the most recent earlier kill is over 20 s old, so the fourth kill counts
            // alone as a Homicide.
            Host.Run(21f);
            Corpse(Host.Player);
            Assert.Equal(CrimeType.Homicide, Next().Type);
        }

        [Fact]
        public void UnarmedKillIsMeleeAssault()
        {
            Host.Player.Weapons.Select(WeaponHash.Unarmed);
            Corpse(Host.Player);
            CrimeEvent crime = Next();
            Assert.Equal(CrimeType.MeleeAssault, crime.Type);
            Assert.Equal(1, crime.SeverityStars);
        }

        [Fact]
        public void OnlyAFatalStrikeMakesACrashACrime()
        {
            Vehicle car = Drive();
            car.Speed = 25f;
            Frame();
            car.Speed = 5f;
            // A sudden drop from 25 m/s to 5 m/s with no victim is not reported.
            Assert.Null(Frame());

            car.Speed = 25f;
            // This time the victim is credited to the car and lies about 7.8 m from it (the square
            // root of 36 + 25).
            Corpse(car, 6f);
            Assert.Equal(CrimeType.Homicide, Next().Type);
            // A second of frames passes before the slowdown. The expected RecklessCollision shows
            // that the earlier fatal strike still counts.
            Host.Run(1f, () => Frame());
            car.Speed = 5f;
            Assert.Equal(CrimeType.RecklessCollision, Frame().Type);
        }

        [Fact]
        public void SuppressedFireIsASmallerStrictCone()
        {
            Host.Player.Weapons.Current.IsSilenced = true;
            Host.Player.IsShooting = true;
            CrimeEvent crime = Frame();
            Assert.Equal(20f, crime.Radius);
            Assert.True(crime.RequiresStrictFov);
            Assert.Equal(0.45f, crime.OverrideFovDotThreshold);
        }

        [Fact]
        public void WalkerWitnessBeatsANearerDriver()
        {
            // The walker is created at 0, 30, which is farther than the driver's car at 5 m. It is
            // still expected to win.
            Ped walker = Host.Civilian(0f, 30f);
            Vehicle car = World.CreateVehicle(new Model("sultan"), new Vector3(0f, 5f, 0f));
            Ped driver = car.CreatePedOnSeat(VehicleSeat.Driver, new Model("a_m_y_hipster_01"));
            // The driver is turned toward the player, so it can serve as the fallback once the
            // walker is gone.
            Host.Face(driver, Vector3.Zero);
            _cache.Refresh(Host.Player, true);
            // A city chance of 1 means the driver's roll cannot be the reason the driver loses to
            // the walker.
            var scanner = new WitnessScanner(Host.Config("[WitnessCall]\nVehicleWitnessCityChance=1\n"));
            Assert.Same(walker, scanner.FindClosestCivilianWitness(Host.Player, Crime(CrimeType.Gunfire, 70f, false), _cache));
            walker.IsDead = true;
            // The scanner reads from the cache, so the cache must be refreshed before the walker's
            // death can be seen.
            _cache.Refresh(Host.Player, true);
            Assert.Same(driver, scanner.FindClosestCivilianWitness(Host.Player, Crime(CrimeType.Gunfire, 70f, false), _cache));
        }

        [Fact]
        public void DriverOnTheHighwayRollsTheHighwayChanceAndIsSilencedWhenItFails()
        {
            // The road node flags are set to 64, and the driver is then expected to use the
            // highway chance instead of the city one.
            ScriptHost.RoadNodeFlags = 64;
            Vehicle car = World.CreateVehicle(new Model("sultan"), new Vector3(0f, 5f, 0f));
            Ped driver = car.CreatePedOnSeat(VehicleSeat.Driver, new Model("a_m_y_hipster_01"));
            _cache.Refresh(Host.Player, true);
            // A highway chance of 0 makes the roll fail for certain, even though the city chance
            // is 1.
            var scanner = new WitnessScanner(Host.Config("[WitnessCall]\nVehicleWitnessCityChance=1\nVehicleWitnessHighwayChance=0\n"));
            Assert.Null(scanner.FindClosestCivilianWitness(Host.Player, Crime(CrimeType.Gunfire, 70f, false), _cache));
            Assert.True(scanner.IsSilenced(driver));
            // After six seconds the driver is expected to be able to witness again.
            Host.Run(6f);
            Assert.False(scanner.IsSilenced(driver));
        }

        [Fact]
        public void LoudCrimeLetsACopFifteenMetresAwayNoticeWithHisBackTurned()
        {
            Ped cop = Host.Cop(0f, 12f);
            // The cop is set to heading 0. The test name relies on this to have him facing away.
            cop.Heading = 0f;
            _cache.Refresh(Host.Player, true);
            var scanner = new WitnessScanner(new ModConfig());
            // Within the 50 m radius, only a crime marked loud (true) lets this cop notice. The
            // same cop is not picked for a quiet one.
            Assert.Same(cop, scanner.FindDirectPoliceWitness(Host.Player, 50f, true, _cache));
            Assert.Null(scanner.FindDirectPoliceWitness(Host.Player, 50f, false, _cache));
        }

        [Fact]
        public void RelativesAlliesAndCopsAreNeverCivilianWitnesses()
        {
            // RelationshipToPlayer 1 marks a relative. Sharing group index 7 with the player makes
            // the next civilian an ally.
            Host.Civilian(0f, 3f).RelationshipToPlayer = 1;
            Host.Player.GroupIndex = 7;
            Host.Civilian(3f, 0f).GroupIndex = 7;
            World.CreatePed(new Model("a_c_chop"), new Vector3(-3f, 0f, 0f));
            Host.Cop(0f, -4f);
            _cache.Refresh(Host.Player, true);
            var scanner = new WitnessScanner(new ModConfig());
            Assert.Null(scanner.FindClosestCivilianWitness(Host.Player, Crime(CrimeType.Gunfire, 70f, false), _cache));
            // The four peds give no witness, and three of them are expected to be counted as
            // nearby relatives.
            Assert.Equal(3, _cache.NearbyRelatives.Count);
        }

        [Fact]
        public void ChangingAnyOutfitPartDropsTheOutfitTraceForGood()
        {
            _profile.RecordKnownAppearance(Host.Player);
            // A freshly recorded appearance matches on face, haircut and outfit.
            Assert.Equal(PoliceEvidenceFlags.Face | PoliceEvidenceFlags.Haircut | PoliceEvidenceFlags.Outfit, _profile.EvaluateActiveMatchingTraces(Host.Player, out _));
            Host.Player.Textures[4] = 1;
            Assert.Equal(PoliceEvidenceFlags.Face | PoliceEvidenceFlags.Haircut, _profile.EvaluateActiveMatchingTraces(Host.Player, out _));
            Host.Player.Textures[4] = 0;
            // Putting the texture back does not restore the outfit trace; it stays dropped.
            Assert.Equal(PoliceEvidenceFlags.Face | PoliceEvidenceFlags.Haircut, _profile.EvaluateActiveMatchingTraces(Host.Player, out _));
        }

        [Fact]
        public void MaskHidesTheFaceAndIsItselfATraceUntilChanged()
        {
            _profile.RecordKnownAppearance(Host.Player);
            // Changing drawable slot 1 hides the face and haircut but leaves the outfit trace in
            // place.
            Host.Player.Drawables[1] = 5;
            Assert.Equal(PoliceEvidenceFlags.Outfit, _profile.EvaluateActiveMatchingTraces(Host.Player, out _));
            _profile.RecordKnownAppearance(Host.Player);
            // Recording while masked makes the mask itself a trace.
            Assert.Equal(PoliceEvidenceFlags.Outfit | PoliceEvidenceFlags.Mask, _profile.EvaluateActiveMatchingTraces(Host.Player, out _));
            Host.Player.Drawables[1] = 6;
            Assert.Equal(PoliceEvidenceFlags.Outfit, _profile.EvaluateActiveMatchingTraces(Host.Player, out _));
            Host.Player.Drawables[1] = 0;
            // Taking the mask off (slot 1 back to 0) brings back the face and haircut. The mask
            // trace is gone because that mask is no longer worn.
            Assert.Equal(PoliceEvidenceFlags.Face | PoliceEvidenceFlags.Haircut | PoliceEvidenceFlags.Outfit, _profile.EvaluateActiveMatchingTraces(Host.Player, out _));
        }

        [Fact]
        public void AtMostTwelveHotCarsAreKeptOldestOut()
        {
            // Thirteen cars, each with its own plate, are flagged one after another, one more than
            // the cap of twelve.
            Vehicle[] cars = Enumerable.Range(0, 13).Select(i =>
            {
                Vehicle car = Drive();
                car.Mods.LicensePlate = "CAR " + i;
                _profile.FlagCurrentVehicleHot(Host.Player);
                return car;
            }).ToArray();
            Assert.True(_profile.IsCurrentVehicleHot(Host.Player, out _));
            Host.Player.SetIntoVehicle(cars[0], VehicleSeat.Driver);
            // The first car flagged is the one dropped; the second, now the oldest kept, is still
            // hot.
            Assert.False(_profile.IsCurrentVehicleHot(Host.Player, out _));
            Host.Player.SetIntoVehicle(cars[1], VehicleSeat.Driver);
            Assert.True(_profile.IsCurrentVehicleHot(Host.Player, out _));
        }

        [Fact]
        public void RepaintCoolsTheCarWhileACarWithTheSamePlateAndModelStaysHot()
        {
            Vehicle car = Drive();
            car.Mods.CustomPrimaryColor = System.Drawing.Color.Red;
            var record = new HotVehicleRecord(car);
            Vehicle clone = World.CreateVehicle(new Model("sultan"), Vector3.Zero);
            // Different case and extra spaces around the plate still count as a match for the same
            // model.
            clone.Mods.LicensePlate = " ab 1 ";
            Assert.True(record.MatchesPlateAndModel(clone));
            clone.Mods.LicensePlate = string.Empty;
            // A record made from a car with an empty plate is expected to match no car.
            Assert.False(new HotVehicleRecord(clone).MatchesPlateAndModel(World.CreateVehicle(new Model("sultan"), Vector3.Zero)));

            _profile.FlagCurrentVehicleHot(Host.Player);
            car.Mods.CustomPrimaryColor = System.Drawing.Color.Blue;
            Assert.False(_profile.IsCurrentVehicleHot(Host.Player, out _));
            car.Mods.CustomPrimaryColor = System.Drawing.Color.Red;
            // Repainting the car back to its flagged colour is expected to leave it cool.
            Assert.False(_profile.IsCurrentVehicleHot(Host.Player, out _));
        }
    }
}
