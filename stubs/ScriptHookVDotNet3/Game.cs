/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: the game's
 * clock, flags and the player, as the host side sets them.
 */
using GTA.Math;

namespace GTA
{
    public static class Game
    {
        public static Player Player => ScriptHost.Player;

        /// <summary>
        /// Milliseconds of game time and the last frame's seconds; ScriptHost.Tick advances both.
        /// </summary>
        public static int GameTime { get; internal set; }
        public static float LastFrameTime { get; internal set; }

        public static bool IsLoading { get; set; }
        public static bool IsCutsceneActive { get; set; }
        public static bool IsMissionActive { get; set; }

        /// <summary>
        /// Jenkins one-at-a-time hash of the lower-cased text, as the game hashes names.
        /// </summary>
        public static int GenerateHash(string input)
        {
            uint hash = 0;
            foreach (char c in (input ?? string.Empty).ToLowerInvariant())
            {
                hash += c;
                hash += hash << 10;
                hash ^= hash >> 6;
            }

            hash += hash << 3;
            hash ^= hash >> 11;
            hash += hash << 15;
            return unchecked((int)hash);
        }

        public static void DisableControlThisFrame(Control control)
        {
            ScriptHost.DisabledControls.Add(control);
        }
    }

    public sealed class Player
    {
        internal Player(Ped character)
        {
            Character = character;
        }

        /// <summary>
        /// The player index, which the player natives take.
        /// </summary>
        public int Handle => 0;
        public Ped Character { get; }
        public int WantedLevel { get; set; }
        public bool IsPlaying { get; set; } = true;

        /// <summary>
        /// Host side: the player free-aims, at the target entity if one is set.
        /// </summary>
        public bool IsFreeAiming { get; set; }
        public Entity AimTarget { get; set; }
    }
}
