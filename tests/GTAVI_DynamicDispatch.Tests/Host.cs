/*
 * Test host: plays the game's part through the stand-in script hook. Each test starts a fresh
 * world, loads GTAVI_DynamicDispatch.dll from its own folder with the INI it is given beside it,
 * and ticks it past the 2 s readiness gate; helpers place peds and read what the game would show.
 */
using System;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GTAVI_DynamicDispatch.Tests
{
    internal static class Host
    {
        public const float Frame = 0.05f;

        /// <summary>
        /// The log file beside the DLL of the last Start.
        /// </summary>
        public static string LogPath { get; private set; }

        public static Ped Player => Game.Player.Character;

        /// <summary>
        /// Loads the mod with the shipped INI, or the given INI text (null for no INI at all),
        /// then ticks 2.1 s unless told not to.
        /// </summary>
        public static void Start(string ini = "shipped", bool settle = true)
        {
            ScriptHost.Reset();
            string dir = Path.Combine(Path.GetTempPath(), "GTAVI_DynamicDispatch.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string dll = Path.Combine(dir, "GTAVI_DynamicDispatch.dll");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTAVI_DynamicDispatch.dll"), dll);
            if (ini != null)
            {
                string shipped = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTAVI_DynamicDispatch.ini"));
                File.WriteAllText(Path.ChangeExtension(dll, ".ini"), ini == "shipped" ? shipped : ini);
            }

            LogPath = Path.ChangeExtension(dll, ".log");
            Assert.Single(ScriptHost.Load(dll));
            if (settle)
            {
                Run(2.1f);
            }
        }

        /// <summary>
        /// A config loaded through ModConfig.Load from an INI with the given text.
        /// </summary>
        public static GTAVI_DynamicDispatch.Config.ModConfig Config(string ini = "")
        {
            string dll = Path.Combine(Path.GetTempPath(), "GTAVI_DynamicDispatch.Tests", Guid.NewGuid().ToString("N") + ".dll");
            Directory.CreateDirectory(Path.GetDirectoryName(dll));
            File.WriteAllText(Path.ChangeExtension(dll, ".ini"), ini);
            return GTAVI_DynamicDispatch.Config.ModConfig.Load(dll);
        }

        public static void Run(float seconds, Action eachFrame = null, float frame = Frame)
        {
            for (float t = 0f; t < seconds - 0.0001f; t += frame)
            {
                ScriptHost.Tick(frame);
                eachFrame?.Invoke();
            }
        }

        /// <summary>
        /// Ticks until the condition holds; false when it never did within the time.
        /// </summary>
        public static bool RunUntil(Func<bool> done, float maxSeconds, Action eachFrame = null, float frame = Frame)
        {
            for (float t = 0f; t < maxSeconds; t += frame)
            {
                ScriptHost.Tick(frame);
                eachFrame?.Invoke();
                if (done())
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A pedestrian at (x, y) facing the player.
        /// </summary>
        public static Ped Civilian(float x, float y)
        {
            Ped ped = World.CreatePed(new Model("a_m_y_hipster_01"), new Vector3(x, y, 0f));
            Face(ped, Player.Position);
            return ped;
        }

        public static Ped Cop(float x, float y)
        {
            Ped cop = Civilian(x, y);
            cop.PedType = 6;
            return cop;
        }

        public static void Face(Entity entity, Vector3 target)
        {
            Vector3 d = target - entity.Position;
            entity.Heading = (float)(Math.Atan2(-d.X, d.Y) * 180.0 / Math.PI);
        }

        public static void GivePistol()
        {
            Player.Weapons.Give(WeaponHash.Pistol, 60, equipNow: true, isAmmoLoaded: true);
        }

        /// <summary>
        /// The scene stands for 0.2 s (the mod's ped scan sees it), then the player fires for one
        /// frame.
        /// </summary>
        public static void Shoot()
        {
            Run(0.2f);
            Player.IsShooting = true;
            ScriptHost.Tick(Frame);
            Player.IsShooting = false;
        }

        /// <summary>
        /// A civilian 10 m north of the player sees one shot and calls 911 while fleeing; ticks
        /// until the call completed.
        /// </summary>
        public static Ped CompleteCall()
        {
            GivePistol();
            Ped witness = Civilian(Player.Position.X, Player.Position.Y + 10f);
            Shoot();
            Assert.True(RunUntil(() => Sounds.Contains("CONFIRM_BEEP"), 15f, () => ScriptHost.MoveFleeingPed(witness, Frame)));
            return witness;
        }

        public static string[] Blips => ScriptHost.Blips.Where(b => b.Exists() && b.Name != null).Select(b => b.Name).ToArray();

        public static string[] Sounds => ScriptHost.CallsOf(Hash.PLAY_SOUND_FRONTEND).Select(c => (string)c.Arguments[1]).ToArray();

        public static string[] HudText => ScriptHost.CallsOf(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME).Select(c => (string)c.Arguments[0]).ToArray();

        public static string Log => File.Exists(LogPath) ? File.ReadAllText(LogPath) : string.Empty;
    }
}
