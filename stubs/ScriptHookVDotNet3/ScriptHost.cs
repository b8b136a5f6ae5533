/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: the host side.
 * It loads a script DLL, raises Tick each frame and Aborted at the end, and keeps the in-memory
 * world that the host (the example, the tests) sets up and moves in the game's place: entities,
 * blips, the player's wanted state, the frame's native calls and sprite draws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GTA.Math;
using GTA.Native;
using GTA.UI;

namespace GTA
{
    public static class ScriptHost
    {
        private static readonly List<Script> LoadedScripts = new List<Script>();
        private static readonly Dictionary<int, PoolObject> Pool = new Dictionary<int, PoolObject>();
        private static int _lastHandle;

        static ScriptHost()
        {
            Reset();
        }

        public static Player Player { get; private set; }

        /// <summary>
        /// Every ped, vehicle and prop ever created, the deleted ones included, and every blip.
        /// </summary>
        public static List<Entity> Entities { get; } = new List<Entity>();
        public static List<Blip> Blips { get; } = new List<Blip>();

        /// <summary>
        /// What the mod did this frame; cleared at the start of each Tick.
        /// </summary>
        public static List<NativeCall> Calls { get; } = new List<NativeCall>();
        public static List<SpriteDraw> SpriteDraws { get; } = new List<SpriteDraw>();
        public static HashSet<Control> DisabledControls { get; } = new HashSet<Control>();

        // The game's side of the wanted system and the player.
        public static int MaxWantedLevel { get; set; }
        public static bool StarsFlashing { get; set; }
        public static bool BeingArrested { get; set; }
        public static bool SwitchInProgress { get; set; }
        public static bool LoadingScreenActive { get; set; }
        public static bool MissionFlag { get; set; }

        // What the mod set.
        public static int PendingWantedLevel { get; internal set; }
        public static bool DispatchCops { get; internal set; }
        public static float WantedMultiplier { get; internal set; }
        public static Vector3 WantedCentre { get; internal set; }
        public static float NoiseMultiplier { get; internal set; }
        public static float SneakingNoiseMultiplier { get; internal set; }

        // The map.
        public static string StreetName { get; set; }
        public static int RoadNodeFlags { get; set; }
        public static List<Explosion> Explosions { get; } = new List<Explosion>();
        public static HashSet<Tuple<int, int>> BlockedSight { get; } = new HashSet<Tuple<int, int>>();
        public static Dictionary<int, Vector3> Incidents { get; } = new Dictionary<int, Vector3>();
        public static HashSet<int> LoadedModels { get; } = new HashSet<int>();
        public static HashSet<string> LoadedDictionaries { get; } = new HashSet<string>();

        /// <summary>
        /// A native that throws when called, so the host can make a tick fail.
        /// </summary>
        public static Hash? FailingNative { get; set; }

        internal static string LoadingFilename { get; private set; }

        /// <summary>
        /// Creates each public non-abstract Script subclass in the DLL, with its Filename set to the
        /// DLL's full path while its constructor runs.
        /// </summary>
        public static IReadOnlyList<Script> Load(string dllPath)
        {
            LoadingFilename = System.IO.Path.GetFullPath(dllPath);
            try
            {
                Assembly assembly = Assembly.LoadFrom(LoadingFilename);
                Script[] created = assembly.GetTypes()
                    .Where(t => t.IsPublic && !t.IsAbstract && typeof(Script).IsAssignableFrom(t))
                    .Select(t => (Script)Activator.CreateInstance(t))
                    .ToArray();
                LoadedScripts.AddRange(created);
                return created;
            }
            finally
            {
                LoadingFilename = null;
            }
        }

        /// <summary>
        /// One frame: advances the clock, clears the frame's records, lets each ped still told to
        /// leave its vehicle (alone or first in a sequence) step out, and raises every Tick.
        /// </summary>
        public static void Tick(float seconds)
        {
            Game.GameTime += (int)System.Math.Round(seconds * 1000f);
            Game.LastFrameTime = seconds;
            Calls.Clear();
            SpriteDraws.Clear();
            DisabledControls.Clear();
            foreach (Ped ped in Entities.OfType<Ped>().Where(p => p.CurrentTask == "LeaveVehicle" || (p.CurrentTask ?? string.Empty).StartsWith("Sequence LeaveVehicle")))
            {
                ped.LeaveVehicle();
            }

            foreach (Script script in LoadedScripts.ToArray())
            {
                script.RaiseTick();
            }
        }

        public static void Abort()
        {
            foreach (Script script in LoadedScripts.ToArray())
            {
                script.RaiseAborted();
            }

            LoadedScripts.Clear();
        }

        /// <summary>
        /// An empty world at game time 0 with a fresh player ped at the origin and no scripts.
        /// </summary>
        public static void Reset()
        {
            LoadedScripts.Clear();
            Pool.Clear();
            Entities.Clear();
            Blips.Clear();
            Calls.Clear();
            SpriteDraws.Clear();
            DisabledControls.Clear();
            Explosions.Clear();
            BlockedSight.Clear();
            Incidents.Clear();
            LoadedModels.Clear();
            LoadedDictionaries.Clear();
            Game.GameTime = 0;
            Game.LastFrameTime = 0f;
            Game.IsLoading = false;
            Game.IsCutsceneActive = false;
            Game.IsMissionActive = false;
            Screen.IsFadedIn = true;
            MaxWantedLevel = 5;
            StarsFlashing = BeingArrested = SwitchInProgress = LoadingScreenActive = MissionFlag = false;
            PendingWantedLevel = 0;
            DispatchCops = true;
            WantedMultiplier = 1f;
            WantedCentre = Vector3.Zero;
            NoiseMultiplier = SneakingNoiseMultiplier = 1f;
            StreetName = string.Empty;
            RoadNodeFlags = 0;
            FailingNative = null;
            Ped character = World.CreatePed(new Model("player_zero"), Vector3.Zero, 0f);
            character.IsPlayer = true;
            character.PedType = 0;
            Player = new Player(character);
        }

        /// <summary>
        /// Blocks line of sight from the observer to the target.
        /// </summary>
        public static void BlockSight(Entity observer, Entity target)
        {
            BlockedSight.Add(Tuple.Create(observer.Handle, target.Handle));
        }

        /// <summary>
        /// The game's part for a ped told to flee, take cover or run somewhere: it runs from the
        /// player at 5 m/s for the given time.
        /// </summary>
        public static void MoveFleeingPed(Ped ped, float seconds)
        {
            string task = ped.CurrentTask ?? string.Empty;
            if (task.IndexOf("flee", StringComparison.OrdinalIgnoreCase) >= 0 || task.Contains("COVER") || task.StartsWith("RunTo"))
            {
                Vector3 away = ped.Position - Player.Character.Position;
                away.Normalize();
                ped.Velocity = away * 5f;
                ped.Position += ped.Velocity * seconds;
            }
        }

        /// <summary>
        /// Every native call of this frame with the given hash.
        /// </summary>
        public static IEnumerable<NativeCall> CallsOf(Hash hash)
        {
            return Calls.Where(c => c.Hash == hash);
        }

        internal static int NextHandle()
        {
            return ++_lastHandle;
        }

        internal static T Register<T>(T item) where T : PoolObject
        {
            Pool[item.Handle] = item;
            if (item is Entity entity)
            {
                Entities.Add(entity);
            }
            else if (item is Blip blip)
            {
                Blips.Add(blip);
            }

            return item;
        }

        internal static T Find<T>(int handle) where T : PoolObject
        {
            return Pool.TryGetValue(handle, out PoolObject item) && item.Exists() ? item as T : null;
        }
    }

    /// <summary>
    /// An explosion in the world and the entity that caused it.
    /// </summary>
    public sealed class Explosion
    {
        public Explosion(Vector3 position, Entity owner)
        {
            Position = position;
            Owner = owner;
        }

        public Vector3 Position { get; }
        public Entity Owner { get; }
    }
}
