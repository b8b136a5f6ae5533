/*
 * Start example: plays the game's part through the stand-in host. It loads GTAVI_DynamicDispatch.dll
 * from its own folder (the INI beside it), stands the player with a pistol in a street with one
 * civilian 10 m away facing them and no police, ticks 3 s, fires one shot, ticks about 15 s more,
 * and prints whatever changed on each frame where something changed. Then it aborts the script.
 */
using System;
using System.IO;
using System.Linq;
using GTA;
using GTA.Math;
using GTA.Native;

namespace GTAVI_DynamicDispatch.Example
{
    public static class Program
    {
        private const float FrameSeconds = 0.05f;

        public static int Main()
        {
            ScriptHost.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GTAVI_DynamicDispatch.dll"));
            Ped player = Game.Player.Character;
            player.Weapons.Give(WeaponHash.Pistol, 60, equipNow: true, isAmmoLoaded: true);
            Ped civilian = World.CreatePed(new Model("a_f_y_hipster_01"), new Vector3(0f, 10f, 0f), 180f);

            string last = string.Empty;
            for (int frame = 1; frame <= 360; frame++)
            {
                player.IsShooting = frame == 60;
                ScriptHost.Tick(FrameSeconds);
                ScriptHost.MoveFleeingPed(civilian, FrameSeconds);
                string now = Describe(civilian);
                if (now != last)
                {
                    Console.WriteLine("t={0,5:0.00}s {1}", Game.GameTime / 1000f, now);
                    last = now;
                }
            }

            ScriptHost.Abort();
            Console.WriteLine("aborted: stars {0}, blips {1}", Game.Player.WantedLevel, ScriptHost.Blips.Count(b => b.Exists()));
            return 0;
        }

        private static string Describe(Ped witness)
        {
            string blips = string.Join(", ", ScriptHost.Blips.Where(b => b.Exists() && b.Name != null).Select(b => b.Name));
            string sounds = string.Join(", ", ScriptHost.CallsOf(Hash.PLAY_SOUND_FRONTEND).Select(c => c.Arguments[1]));
            string text = string.Join(", ", ScriptHost.CallsOf(Hash.ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME).Select(c => c.Arguments[0]));
            string cars = string.Join(", ", ScriptHost.Entities.OfType<Vehicle>().Select(v => "car " + v.Position));
            return string.Format(
                "stars {0} | blips [{1}] | sounds [{2}] | HUD [{3}] | witness {4} {5} | {6}",
                Game.Player.WantedLevel, blips, sounds, text, witness.CurrentTask, witness.PlayingAnimation, cars);
        }
    }
}
