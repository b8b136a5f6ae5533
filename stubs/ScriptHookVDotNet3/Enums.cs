/*
 * Stand-in for the game's script hook (ScriptHookVDotNet v3), not the real library: the enums the
 * mod names. Values are distinct stand-in numbers, not the game's.
 */
namespace GTA.Native
{
    /// <summary>
    /// The natives the mod calls.
    /// </summary>
    public enum Hash : ulong
    {
        /// <summary>
        /// In this stub the natives are numbered upward from 1, unlike ScriptHookVDotNet, where
        /// each Hash member holds the game's own 64-bit native hash; only the natives named here
        /// exist.
        /// </summary>
        ADD_TEXT_COMPONENT_SUBSTRING_PLAYER_NAME = 1,
        ARE_PLAYER_FLASHING_STARS_ABOUT_TO_DROP,
        ATTACH_ENTITY_TO_ENTITY,
        BEGIN_TEXT_COMMAND_DISPLAY_TEXT,
        CLEAR_DRAW_ORIGIN,
        CLEAR_ENTITY_LAST_DAMAGE_ENTITY,
        CREATE_INCIDENT,
        DELETE_INCIDENT,
        DRAW_RECT,
        DRAW_SPRITE,
        END_TEXT_COMMAND_DISPLAY_TEXT,
        GET_CLOSEST_VEHICLE_NODE_WITH_HEADING,
        GET_ENTITY_HEALTH,
        GET_IS_LOADING_SCREEN_ACTIVE,
        GET_MAX_WANTED_LEVEL,
        GET_MISSION_FLAG,
        GET_OWNER_OF_EXPLOSION_IN_SPHERE,
        GET_PED_BONE_INDEX,
        GET_PED_DRAWABLE_VARIATION,
        GET_PED_GROUP_INDEX,
        GET_PED_PROP_INDEX,
        GET_PED_RELATIONSHIP_GROUP_HASH,
        GET_PED_TEXTURE_VARIATION,
        GET_PED_TYPE,
        GET_RELATIONSHIP_BETWEEN_PEDS,
        GET_SAFE_COORD_FOR_PED,
        GET_SAFE_ZONE_SIZE,
        GET_VEHICLE_NODE_PROPERTIES,
        HAS_ANIM_DICT_LOADED,
        HAS_ENTITY_BEEN_DAMAGED_BY_ENTITY,
        HAS_ENTITY_CLEAR_LOS_TO_ENTITY,
        HAS_ENTITY_COLLIDED_WITH_ANYTHING,
        HAS_OBJECT_BEEN_BROKEN,
        HAS_STREAMED_TEXTURE_DICT_LOADED,
        IS_ENTITY_PLAYING_ANIM,
        IS_EXPLOSION_IN_SPHERE,
        IS_INCIDENT_VALID,
        IS_PED_CURRENT_WEAPON_SILENCED,
        IS_PED_IN_COVER,
        IS_PLAYER_BEING_ARRESTED,
        IS_PLAYER_FREE_AIMING,
        IS_PLAYER_FREE_AIMING_AT_ENTITY,
        IS_PLAYER_SWITCH_IN_PROGRESS,
        PLAY_SOUND_FRONTEND,
        REMOVE_ALL_SHOCKING_EVENTS,
        REQUEST_ANIM_DICT,
        REQUEST_STREAMED_TEXTURE_DICT,
        SET_BLIP_ALPHA,
        SET_BLIP_COLOUR,
        SET_BLIP_DISPLAY,
        SET_BLIP_HIGH_DETAIL,
        SET_DISPATCH_COPS_FOR_PLAYER,
        SET_DRAW_ORIGIN,
        SET_IDEAL_SPAWN_DISTANCE_FOR_INCIDENT,
        SET_PED_AS_COP,
        SET_PED_CAN_COWER_IN_COVER,
        SET_PED_FLEE_ATTRIBUTES,
        SET_PED_MOVE_RATE_OVERRIDE,
        SET_PLAYER_NOISE_MULTIPLIER,
        SET_PLAYER_SNEAKING_NOISE_MULTIPLIER,
        SET_PLAYER_WANTED_CENTRE_POSITION,
        SET_PLAYER_WANTED_LEVEL,
        SET_PLAYER_WANTED_LEVEL_NOW,
        SET_SCRIPT_GFX_DRAW_ORDER,
        SET_TEXT_CENTRE,
        SET_TEXT_COLOUR,
        SET_TEXT_DROPSHADOW,
        SET_TEXT_FONT,
        SET_TEXT_OUTLINE,
        SET_TEXT_RIGHT_JUSTIFY,
        SET_TEXT_SCALE,
        SET_TEXT_WRAP,
        SET_WANTED_LEVEL_MULTIPLIER,
        SUPPRESS_SHOCKING_EVENTS_NEXT_FRAME,
        TASK_LOOK_AT_ENTITY,
        TASK_SEEK_COVER_FROM_PED,
        TASK_SMART_FLEE_PED,
        TASK_STAY_IN_COVER,
        TASK_TURN_PED_TO_FACE_ENTITY,
    }
}

namespace GTA
{
    public enum WeaponHash : uint
    {
        /// <summary>
        /// Weapon, vehicle and ped hashes here are small made-up numbers, unlike ScriptHookVDotNet,
        /// whose members hold the game's name hashes, so a Model built from a name with
        /// Game.GenerateHash never equals one of them.
        /// </summary>
        Unarmed = 301,
        Pistol,
        CarbineRifle,
        Parachute,
        PetrolCan
    }

    public enum VehicleHash : uint
    {
        Police = 201,
        Police3,
        FBI2,
        Crusader
    }

    public enum PedHash : uint
    {
        Cop01SMY = 101,
        Swat01SMY,
        Marine03SMY
    }

    public enum VehicleColor
    {
        MetallicBlack = 0,
        MetallicWhite = 111,
        MetallicRed = 27,
        MetallicBlue = 64
    }

    public enum BlipSprite
    {
        Standard = 1,
        PoliceStation = 60
    }

    public enum BlipColor
    {
        White = 0,
        Red = 1,
        Green = 2,
        Blue = 3,
        Yellow = 5
    }

    public enum VehicleSeat
    {
        Driver = -1,
        Passenger = 0
    }

    public enum DrivingStyle
    {
        Normal = 786603,
        Rushed = 1074528293
    }

    public enum LeaveVehicleFlags
    {
        None = 0
    }

    [System.Flags]
    public enum AnimationFlags
    {
        None = 0,
        Loop = 1,
        UpperBodyOnly = 16,
        AllowRotation = 32
    }

    public enum Bone
    {
        SkelHead = 31086
    }

    public enum Control
    {
        CharacterWheel = 19,
        SelectCharacterMichael = 166,
        SelectCharacterFranklin = 167,
        SelectCharacterTrevor = 168,
        SelectCharacterMultiplayer = 169
    }
}
