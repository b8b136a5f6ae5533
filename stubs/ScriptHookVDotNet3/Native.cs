/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: native calls.
 * Every call is recorded for the frame; the natives of shared/STANDIN.md answer from the in-memory
 * world or change it, and any other native returns default(T).
 */
using System;
using System.Linq;
using GTA.Math;

namespace GTA.Native
{
    public class InputArgument
    {
        internal InputArgument(object value)
        {
            Value = value;
        }

        public object Value { get; }

        public static implicit operator InputArgument(int value) => new InputArgument(value);
        public static implicit operator InputArgument(float value) => new InputArgument(value);
        public static implicit operator InputArgument(bool value) => new InputArgument(value);
        public static implicit operator InputArgument(string value) => new InputArgument(value);

        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Receives a value the native writes back.
    /// </summary>
    public sealed class OutputArgument : InputArgument
    {
        public OutputArgument() : base(null)
        {
        }

        internal object Result { get; set; }

        public T GetResult<T>() => Result is T value ? value : default(T);
    }

    /// <summary>
    /// One native call of the frame: its hash and argument values.
    /// </summary>
    public sealed class NativeCall
    {
        internal NativeCall(Hash hash, object[] arguments)
        {
            Hash = hash;
            Arguments = arguments;
        }

        public Hash Hash { get; }
        public object[] Arguments { get; }
    }

    public static class Function
    {
        public static void Call(Hash hash, params InputArgument[] arguments)
        {
            Invoke(hash, arguments);
        }

        public static T Call<T>(Hash hash, params InputArgument[] arguments)
        {
            object result = Invoke(hash, arguments);
            return result == null ? default(T) : (T)Convert.ChangeType(result, typeof(T));
        }

        private static object Invoke(Hash hash, InputArgument[] a)
        {
            // Nothing reaches a game here: each call is first appended to ScriptHost.Calls, so a
            // call that then throws, as one matching ScriptHost.FailingNative does, is still
            // recorded.
            ScriptHost.Calls.Add(new NativeCall(hash, a.Select(x => x?.Value).ToArray()));
            if (ScriptHost.FailingNative == hash)
            {
                throw new InvalidOperationException("Native " + hash + " failed");
            }

            int I(int i) => Convert.ToInt32(a[i].Value);
            float F(int i) => Convert.ToSingle(a[i].Value);
            bool B(int i) => Convert.ToBoolean(a[i].Value);
            string S(int i) => (string)a[i].Value;
            T E<T>(int i) where T : PoolObject => ScriptHost.Find<T>(I(i));
            Ped P(int i) => E<Ped>(i);
            Vector3 V(int i) => new Vector3(F(i), F(i + 1), F(i + 2));
            Explosion Boom() => ScriptHost.Explosions.FirstOrDefault(x => x.Position.DistanceTo(V(1)) <= F(4));
            Player player = ScriptHost.Player;

            switch (hash)
            {
                case Hash.SET_PLAYER_WANTED_LEVEL: ScriptHost.PendingWantedLevel = I(1); return null;
                case Hash.SET_PLAYER_WANTED_LEVEL_NOW: player.WantedLevel = ScriptHost.PendingWantedLevel; return null;
                case Hash.GET_MAX_WANTED_LEVEL: return ScriptHost.MaxWantedLevel;
                case Hash.ARE_PLAYER_FLASHING_STARS_ABOUT_TO_DROP: return ScriptHost.StarsFlashing;
                case Hash.IS_PLAYER_BEING_ARRESTED: return ScriptHost.BeingArrested;
                case Hash.IS_PLAYER_SWITCH_IN_PROGRESS: return ScriptHost.SwitchInProgress;
                case Hash.GET_IS_LOADING_SCREEN_ACTIVE: return ScriptHost.LoadingScreenActive;
                case Hash.GET_MISSION_FLAG: return ScriptHost.MissionFlag;
                case Hash.SET_DISPATCH_COPS_FOR_PLAYER: ScriptHost.DispatchCops = B(1); return null;
                case Hash.SET_WANTED_LEVEL_MULTIPLIER: ScriptHost.WantedMultiplier = F(0); return null;
                case Hash.SET_PLAYER_WANTED_CENTRE_POSITION: ScriptHost.WantedCentre = V(1); return null;
                case Hash.SET_PLAYER_NOISE_MULTIPLIER: ScriptHost.NoiseMultiplier = F(1); return null;
                case Hash.SET_PLAYER_SNEAKING_NOISE_MULTIPLIER: ScriptHost.SneakingNoiseMultiplier = F(1); return null;
                case Hash.GET_ENTITY_HEALTH: return E<Entity>(0)?.Health ?? 0;
                case Hash.HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY: return E<Entity>(0)?.DamagedBy.Contains(I(1)) ?? false;
                case Hash.CLEAR_ENTITY_LAST_DAMAGE_ENTITY: E<Entity>(0)?.DamagedBy.Clear(); return null;
                case Hash.HAS_ENTITY_CLEAR_LOS_TO_ENTITY:
                    return E<Entity>(0) != null && E<Entity>(1) != null && !ScriptHost.BlockedSight.Contains(Tuple.Create(I(0), I(1)));
                case Hash.GET_PED_TYPE: return P(0)?.PedType ?? 0;
                case Hash.SET_PED_AS_COP: P(0).PedType = 6; return null;
                case Hash.GET_PED_RELATIONSHIP_GROUP_HASH: return P(0)?.RelationshipGroupHash ?? 0;
                case Hash.GET_PED_GROUP_INDEX: return P(0)?.GroupIndex ?? 0;
                case Hash.GET_RELATIONSHIP_BETWEEN_PEDS: return P(0)?.RelationshipToPlayer ?? 3;
                case Hash.IS_PED_IN_COVER: return P(0)?.IsInCover ?? false;
                case Hash.GET_PED_DRAWABLE_VARIATION: return P(0).Drawables.TryGetValue(I(1), out int drawable) ? drawable : 0;
                case Hash.GET_PED_TEXTURE_VARIATION: return P(0).Textures.TryGetValue(I(1), out int texture) ? texture : 0;
                case Hash.GET_PED_PROP_INDEX: return P(0).Props.TryGetValue(I(1), out int prop) ? prop : -1;
                case Hash.IS_PED_CURRENT_WEAPON_SILENCED: return P(0)?.Weapons.Current.IsSilenced ?? false;
                case Hash.IS_PLAYER_FREE_AIMING: return player.IsFreeAiming;
                case Hash.IS_PLAYER_FREE_AIMING_AT_ENTITY: return player.IsFreeAiming && player.AimTarget != null && player.AimTarget.Handle == I(1);
                case Hash.TASK_SEEK_COVER_FROM_PED:
                case Hash.TASK_SMART_FLEE_PED:
                case Hash.TASK_STAY_IN_COVER:
                case Hash.TASK_TURN_PED_TO_FACE_ENTITY:
                    P(0)?.RecordTask(hash.ToString(), true);
                    return null;
                case Hash.TASK_LOOK_AT_ENTITY: P(0)?.RecordTask(hash.ToString(), false); return null;
                case Hash.SET_PED_MOVE_RATE_OVERRIDE: P(0).MoveRateOverride = F(1); return null;
                case Hash.SET_PED_FLEE_ATTRIBUTES: P(0).FleeAttributes[I(1)] = B(2); return null;
                case Hash.IS_ENTITY_PLAYING_ANIM: return P(0)?.PlayingAnimation == S(1) + "/" + S(2);
                case Hash.HAS_ENTITY_COLLIDED_WITH_ANYTHING: return E<Vehicle>(0)?.HasCollided ?? false;
                case Hash.HAS_OBJECT_BEEN_BROKEN: return E<Prop>(0)?.IsBroken ?? false;
                case Hash.IS_EXPLOSION_IN_SPHERE: return Boom() != null;
                case Hash.GET_OWNER_OF_EXPLOSION_IN_SPHERE: return Boom()?.Owner?.Handle ?? 0;
                case Hash.GET_VEHICLE_NODE_PROPERTIES:
                    ((OutputArgument)a[3]).Result = 0;
                    ((OutputArgument)a[4]).Result = ScriptHost.RoadNodeFlags;
                    return true;
                // In this stub the closest road node is the queried point itself with heading 0,
                // where the game looks the node up in its path data.
                case Hash.GET_CLOSEST_VEHICLE_NODE_WITH_HEADING:
                    ((OutputArgument)a[3]).Result = V(0);
                    ((OutputArgument)a[4]).Result = 0f;
                    return true;
                // Always false in this stub, where the game searches for a safe spot near the
                // point.
                case Hash.GET_SAFE_COORD_FOR_PED: return false;
                // Dictionaries count as loaded as soon as they are requested in this stub, while
                // the game streams them in over later frames.
                case Hash.REQUEST_ANIM_DICT:
                case Hash.REQUEST_STREAMED_TEXTURE_DICT:
                    ScriptHost.LoadedDictionaries.Add(S(0));
                    return null;
                case Hash.HAS_ANIM_DICT_LOADED:
                case Hash.HAS_STREAMED_TEXTURE_DICT_LOADED:
                    return ScriptHost.LoadedDictionaries.Contains(S(0));
                case Hash.CREATE_INCIDENT:
                    int incident = ScriptHost.NextHandle();
                    ScriptHost.Incidents[incident] = V(1);
                    ((OutputArgument)a[6]).Result = incident;
                    return true;
                case Hash.IS_INCIDENT_VALID: return ScriptHost.Incidents.ContainsKey(I(0));
                case Hash.DELETE_INCIDENT: ScriptHost.Incidents.Remove(I(0)); return null;
                case Hash.SET_BLIP_COLOUR: E<Blip>(0).Color = (BlipColor)I(1); return null;
                case Hash.SET_BLIP_ALPHA: E<Blip>(0).Alpha = I(1); return null;
                case Hash.ATTACH_ENTITY_TO_ENTITY: E<Entity>(0).AttachedTo = E<Entity>(1); return null;
                // Fixed at 1.0 in this stub, while the game returns the player's safe-zone
                // setting.
                case Hash.GET_SAFE_ZONE_SIZE: return 1.0f;
                // Any native without a case returns null here, so Call<T> gives default(T), unlike
                // the real library, where the game computes the result.
                default: return null;
            }
        }
    }
}
