/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: peds, vehicles,
 * props and models as plain objects of the in-memory world. What the game would drive (flags,
 * speed, damage, clothing, seats) has public setters for the host side; what the mod changes
 * (tasks, persistence, sirens, attachments) is recorded on the object so the host can read it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GTA.Math;

namespace GTA
{
    /// <summary>
    /// Anything the world hands out by handle.
    /// </summary>
    public abstract class PoolObject
    {
        protected PoolObject()
        {
            Handle = ScriptHost.NextHandle();
        }

        public int Handle { get; }

        public abstract bool Exists();
    }

    /// <summary>
    /// A ped, vehicle or prop placed in the world.
    /// </summary>
    public abstract class Entity : PoolObject
    {
        private Vector3 _position;
        private bool _deleted;

        protected Entity(Model model, Vector3 position, float heading, int health)
        {
            Model = model;
            _position = position;
            Heading = heading;
            Health = health;
            MaxHealth = health;
        }

        public Model Model { get; }

        public virtual Vector3 Position
        {
            get { return _position; }
            set { _position = value; }
        }

        /// <summary>
        /// Degrees; 0 faces +Y and 90 faces -X, as in the game.
        /// </summary>
        public float Heading { get; set; }

        public Vector3 ForwardVector
        {
            get
            {
                double radians = Heading * System.Math.PI / 180.0;
                return new Vector3((float)-System.Math.Sin(radians), (float)System.Math.Cos(radians), 0f);
            }
        }

        public Vector3 Velocity { get; set; }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead { get; set; }
        public bool IsPersistent { get; set; }
        public bool IsNoLongerNeeded { get; private set; }
        public Entity AttachedTo { get; internal set; }

        /// <summary>
        /// Handles of the entities that damaged this one since it was last cleared.
        /// </summary>
        public HashSet<int> DamagedBy { get; } = new HashSet<int>();

        public override bool Exists()
        {
            return !_deleted;
        }

        public void Delete()
        {
            _deleted = true;
            AttachedTo = null;
        }

        public void Detach()
        {
            AttachedTo = null;
        }

        public void MarkAsNoLongerNeeded()
        {
            IsNoLongerNeeded = true;
            IsPersistent = false;
        }

        public Blip AddBlip()
        {
            return ScriptHost.Register(new Blip(this, Vector3.Zero, 0f));
        }

        /// <summary>
        /// Host side: records that the attacker damaged this entity.
        /// </summary>
        public void DamageBy(Entity attacker)
        {
            DamagedBy.Add(attacker.Handle);
        }
    }

    public sealed class Ped : Entity
    {
        private readonly List<string> _taskHistory = new List<string>();

        public Ped(Model model, Vector3 position, float heading) : base(model, position, heading, 200)
        {
            // Peds of the police, SWAT and army models are of those ped types, as in the game.
            PedType = model.Hash == (int)PedHash.Cop01SMY ? 6 : model.Hash == (int)PedHash.Swat01SMY ? 27 : model.Hash == (int)PedHash.Marine03SMY ? 29 : 4;
            Weapons = new WeaponCollection();
            Task = new TaskInvoker(this, null);
            Bones = new PedBoneCollection(this);
        }

        public override Vector3 Position
        {
            get { return IsInVehicle() ? CurrentVehicle.Position : base.Position; }
            set { base.Position = value; }
        }

        public bool IsPlayer { get; set; }
        public bool IsHuman { get; set; } = true;
        public bool IsShooting { get; set; }
        public bool IsJacking { get; set; }
        public bool IsInMeleeCombat { get; set; }
        public bool IsInCombat { get; set; }
        public bool IsInjured { get; set; }
        public bool IsRagdoll { get; set; }
        public bool IsBeingStunned { get; set; }
        public bool IsInPoliceVehicle { get; set; }
        public bool IsInCover { get; set; }

        /// <summary>
        /// The game's ped type: 4 is a civilian, 6 police.
        /// </summary>
        public int PedType { get; set; }
        public int RelationshipGroupHash { get; set; }
        public int GroupIndex { get; set; }

        /// <summary>
        /// The relationship this ped has to the player: 0 companion, 1 respect, 3 neutral.
        /// </summary>
        public int RelationshipToPlayer { get; set; } = 3;

        /// <summary>
        /// Clothing drawables and textures per component, prop indexes per anchor.
        /// </summary>
        public Dictionary<int, int> Drawables { get; } = new Dictionary<int, int>();
        public Dictionary<int, int> Textures { get; } = new Dictionary<int, int>();
        public Dictionary<int, int> Props { get; } = new Dictionary<int, int>();

        public Vehicle CurrentVehicle { get; private set; }
        public Vehicle LastVehicle { get; private set; }
        public WeaponCollection Weapons { get; }
        public TaskInvoker Task { get; }
        public PedBoneCollection Bones { get; }

        public bool BlockPermanentEvents { get; set; }
        public bool AlwaysKeepTask { get; set; }

        /// <summary>
        /// Values the mod set: the move-rate override and the flee attributes.
        /// </summary>
        public float MoveRateOverride { get; internal set; } = 1f;
        public Dictionary<int, bool> FleeAttributes { get; } = new Dictionary<int, bool>();

        /// <summary>
        /// The main task the ped was last given (null once cleared), every task in order, and the
        /// "dict/name" of the animation it plays.
        /// </summary>
        public string CurrentTask { get; private set; }
        public IReadOnlyList<string> TaskHistory => _taskHistory;
        public string PlayingAnimation { get; internal set; }

        public bool IsInVehicle()
        {
            return CurrentVehicle != null && CurrentVehicle.Exists();
        }

        /// <summary>
        /// Host side: seats the ped, taking the seat from anyone in it.
        /// </summary>
        public void SetIntoVehicle(Vehicle vehicle, VehicleSeat seat)
        {
            LeaveVehicle();
            vehicle.Seat(this, seat);
            CurrentVehicle = vehicle;
        }

        /// <summary>
        /// Host side: the ped steps out; the vehicle becomes its last vehicle.
        /// </summary>
        public void LeaveVehicle()
        {
            if (CurrentVehicle == null)
            {
                return;
            }

            base.Position = CurrentVehicle.Position;
            CurrentVehicle.Unseat(this);
            LastVehicle = CurrentVehicle;
            CurrentVehicle = null;
        }

        internal void RecordTask(string task, bool isMainTask)
        {
            _taskHistory.Add(task);
            if (isMainTask)
            {
                CurrentTask = task;
            }
        }

        internal void ClearTasks(bool secondaryOnly)
        {
            _taskHistory.Add(secondaryOnly ? "ClearSecondary" : "ClearAll");
            PlayingAnimation = null;
            if (!secondaryOnly)
            {
                CurrentTask = null;
            }
        }
    }

    public sealed class Vehicle : Entity
    {
        private readonly Dictionary<VehicleSeat, Ped> _occupants = new Dictionary<VehicleSeat, Ped>();

        public Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading, 1000)
        {
        }

        public float Speed { get; set; }
        public float EngineHealth { get; set; } = 1000f;
        public bool HasCollided { get; set; }
        public bool IsSirenActive { get; set; }
        public VehicleMods Mods { get; } = new VehicleMods();

        public Ped Driver
        {
            get
            {
                _occupants.TryGetValue(VehicleSeat.Driver, out Ped driver);
                return driver;
            }
        }

        public Ped CreatePedOnSeat(VehicleSeat seat, Model model)
        {
            Ped ped = World.CreatePed(model, Position, Heading);
            ped.SetIntoVehicle(this, seat);
            return ped;
        }

        internal void Seat(Ped ped, VehicleSeat seat)
        {
            if (_occupants.TryGetValue(seat, out Ped previous) && previous != ped)
            {
                previous.LeaveVehicle();
            }

            _occupants[seat] = ped;
        }

        internal void Unseat(Ped ped)
        {
            foreach (KeyValuePair<VehicleSeat, Ped> pair in _occupants)
            {
                if (pair.Value == ped)
                {
                    _occupants.Remove(pair.Key);
                    return;
                }
            }
        }
    }

    public sealed class VehicleMods
    {
        private Color _customPrimary;
        private Color _customSecondary;

        public string LicensePlate { get; set; } = string.Empty;
        public VehicleColor PrimaryColor { get; set; }
        public VehicleColor SecondaryColor { get; set; }
        public bool IsPrimaryColorCustom { get; private set; }
        public bool IsSecondaryColorCustom { get; private set; }

        /// <summary>
        /// Setting a custom colour makes that channel custom, as a respray in the game does.
        /// </summary>
        public Color CustomPrimaryColor
        {
            get { return _customPrimary; }
            set { _customPrimary = value; IsPrimaryColorCustom = true; }
        }

        public Color CustomSecondaryColor
        {
            get { return _customSecondary; }
            set { _customSecondary = value; IsSecondaryColorCustom = true; }
        }
    }

    public sealed class Prop : Entity
    {
        public Prop(Model model, Vector3 position, float heading) : base(model, position, heading, 1000)
        {
        }

        public bool IsBroken { get; set; }
    }

    /// <summary>
    /// A model by hash; a name is hashed with Game.GenerateHash. Requests load at once.
    /// </summary>
    public struct Model
    {
        public Model(int hash)
        {
            Hash = hash;
        }

        public Model(string name) : this(Game.GenerateHash(name))
        {
        }

        public Model(VehicleHash hash) : this((int)hash)
        {
        }

        public Model(PedHash hash) : this((int)hash)
        {
        }

        public int Hash { get; }
        public bool IsValid => Hash != 0;
        public bool IsLoaded => ScriptHost.LoadedModels.Contains(Hash);

        public void Request()
        {
            ScriptHost.LoadedModels.Add(Hash);
        }

        public bool Request(int timeout)
        {
            Request();
            return IsLoaded;
        }

        public void MarkAsNoLongerNeeded()
        {
            ScriptHost.LoadedModels.Remove(Hash);
        }
    }

    public sealed class Weapon
    {
        internal Weapon(WeaponHash hash)
        {
            Hash = hash;
        }

        public WeaponHash Hash { get; }

        /// <summary>
        /// Host side: a suppressor is fitted.
        /// </summary>
        public bool IsSilenced { get; set; }
    }

    public sealed class WeaponCollection
    {
        private readonly Dictionary<WeaponHash, Weapon> _weapons = new Dictionary<WeaponHash, Weapon>();
        private Weapon _current = new Weapon(WeaponHash.Unarmed);

        public Weapon Current => _current;

        public Weapon Give(WeaponHash hash, int ammo, bool equipNow, bool isAmmoLoaded)
        {
            if (!_weapons.TryGetValue(hash, out Weapon weapon))
            {
                weapon = new Weapon(hash);
                _weapons[hash] = weapon;
            }

            if (equipNow)
            {
                _current = weapon;
            }

            return weapon;
        }

        /// <summary>
        /// Host side: the player switches to a weapon held, or to bare fists.
        /// </summary>
        public void Select(WeaponHash hash)
        {
            _current = _weapons.TryGetValue(hash, out Weapon weapon) ? weapon : new Weapon(WeaponHash.Unarmed);
        }
    }

    public sealed class PedBoneCollection
    {
        private readonly Ped _ped;

        internal PedBoneCollection(Ped ped)
        {
            _ped = ped;
        }

        /// <summary>
        /// The head stands 0.65 m above the ped's root; other bones sit at the root.
        /// </summary>
        public PedBone this[Bone bone] => new PedBone(_ped.Position + new Vector3(0f, 0f, bone == Bone.SkelHead ? 0.65f : 0f));
    }

    public sealed class PedBone
    {
        internal PedBone(Vector3 position)
        {
            Position = position;
        }

        public Vector3 Position { get; }
    }
}
