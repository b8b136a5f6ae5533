/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: creating
 * entities and blips in the in-memory world, and the nearby queries, answered from what exists.
 */
using System.Collections.Generic;
using System.Linq;
using GTA.Math;

namespace GTA
{
    public static class World
    {
        public static Blip CreateBlip(Vector3 position)
        {
            return ScriptHost.Register(new Blip(null, position, 0f));
        }

        public static Blip CreateBlip(Vector3 position, float radius)
        {
            return ScriptHost.Register(new Blip(null, position, radius));
        }

        public static Ped CreatePed(Model model, Vector3 position, float heading = 0f)
        {
            return ScriptHost.Register(new Ped(model, position, heading));
        }

        public static Vehicle CreateVehicle(Model model, Vector3 position, float heading = 0f)
        {
            return ScriptHost.Register(new Vehicle(model, position, heading));
        }

        public static Prop CreateProp(Model model, Vector3 position, bool dynamic, bool placeOnGround)
        {
            return ScriptHost.Register(new Prop(model, position, 0f));
        }

        public static Ped[] GetNearbyPeds(Ped ped, float radius, params Model[] models)
        {
            return Nearby<Ped>(ped.Position, radius, models, ped);
        }

        public static Ped[] GetNearbyPeds(Vector3 position, float radius, params Model[] models)
        {
            return Nearby<Ped>(position, radius, models, null);
        }

        public static Vehicle[] GetNearbyVehicles(Ped ped, float radius, params Model[] models)
        {
            return Nearby<Vehicle>(ped.Position, radius, models, ped.CurrentVehicle);
        }

        public static Prop[] GetNearbyProps(Vector3 position, float radius, params Model[] models)
        {
            return Nearby<Prop>(position, radius, models, null);
        }

        public static string GetStreetName(Vector3 position)
        {
            return ScriptHost.StreetName;
        }

        /// <summary>
        /// Every existing entity of the type within the radius, of the given models when any are
        /// named, with the one passed as left out skipped.
        /// </summary>
        private static T[] Nearby<T>(Vector3 position, float radius, Model[] models, Entity leftOut) where T : Entity
        {
            return ScriptHost.Entities.OfType<T>()
                .Where(e => e.Exists() && e != leftOut
                    && e.Position.DistanceToSquared(position) <= radius * radius
                    && (models == null || models.Length == 0 || models.Any(m => m.Hash == e.Model.Hash)))
                .ToArray();
        }
    }

    /// <summary>
    /// A map marker at a point, a radius area, or tied to an entity.
    /// </summary>
    public sealed class Blip : PoolObject
    {
        private bool _deleted;

        internal Blip(Entity entity, Vector3 position, float radius)
        {
            Entity = entity;
            Radius = radius;
            _position = position;
        }

        private readonly Vector3 _position;

        public Entity Entity { get; }
        public Vector3 Position => Entity != null ? Entity.Position : _position;
        public float Radius { get; }
        public BlipSprite Sprite { get; set; } = BlipSprite.Standard;
        public BlipColor Color { get; set; }
        public int Alpha { get; set; } = 255;
        public string Name { get; set; }
        public float Scale { get; set; } = 1f;
        public bool IsShortRange { get; set; }
        public bool IsFlashing { get; set; }

        public override bool Exists()
        {
            return !_deleted && (Entity == null || Entity.Exists());
        }

        public void Delete()
        {
            _deleted = true;
        }
    }
}
