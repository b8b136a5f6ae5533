/*
 * Decides whether a ped is protected from being treated as a witness: a fixed set of character
 * models, a member of the player's ped group, or a ped whose relationship to the player reads 0 or
 * 1. It can also switch off two flee attributes on such peds. The same test is used when the world
 * cache sorts nearby peds and again when a civilian witness is checked.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;

namespace GTAVI_DynamicDispatch.Core
{
    /// <summary>
    /// 보호 모델 해시·플레이어 그룹·우호 관계로 보호 대상을 판별합니다.
    /// </summary>
    public static class RelativeProtection
    {
        // 모듈 정적으로 1회만 계산된 보호 모델 해시 Set.
        private static readonly HashSet<int> ProtectedModelHashes = new HashSet<int>
        {
            Game.GenerateHash("player_zero"),
            Game.GenerateHash("player_one"),
            Game.GenerateHash("player_two"),
            Game.GenerateHash("ig_amandatownley"),
            Game.GenerateHash("cs_amandatownley"),
            Game.GenerateHash("ig_jimmydisanto"),
            Game.GenerateHash("cs_jimmydisanto"),
            Game.GenerateHash("ig_tracydisanto"),
            Game.GenerateHash("cs_tracydisanto"),
            Game.GenerateHash("ig_denise"),
            Game.GenerateHash("cs_denise"),
            Game.GenerateHash("ig_lamardavis"),
            Game.GenerateHash("cs_lamardavis"),
            Game.GenerateHash("a_c_chop"),
            Game.GenerateHash("ig_tanisha"),
            Game.GenerateHash("ig_nervousron"),
            Game.GenerateHash("cs_nervousron"),
            Game.GenerateHash("ig_wade"),
            Game.GenerateHash("cs_wade"),
            Game.GenerateHash("ig_patricia"),
            Game.GenerateHash("ig_chef"),
            Game.GenerateHash("ig_floyd"),
            Game.GenerateHash("ig_mrsphilips"),
            Game.GenerateHash("ig_lestercrest"),
            Game.GenerateHash("cs_lestercrest"),
            Game.GenerateHash("ig_davenorton"),
            Game.GenerateHash("cs_davenorton"),
        };

        /// <summary>
        /// Checks in order: a set lookup on the model hash, then the group comparison, then the
        /// relationship query, and the first match returns true. A missing ped or player means not
        /// protected.
        /// </summary>
        public static bool IsProtectedRelativeOrAlly(Ped ped, Ped playerPed)
        {
            if (ped == null || !ped.Exists() || playerPed == null || !playerPed.Exists())
            {
                return false;
            }

            if (ProtectedModelHashes.Contains(ped.Model.Hash))
            {
                return true;
            }

            int playerGroup = Function.Call<int>(Hash.GET_PED_GROUP_INDEX, playerPed.Handle);
            // The group test runs only when the player's index is non-zero, so two peds that both
            // report 0 never match.
            if (playerGroup != 0 && Function.Call<int>(Hash.GET_PED_GROUP_INDEX, ped.Handle) == playerGroup)
            {
                return true;
            }

            int relationship = Function.Call<int>(Hash.GET_RELATIONSHIP_BETWEEN_PEDS, ped.Handle, playerPed.Handle);
            // Only the values 0 and 1 count as protected; any other value leaves the ped
            // unprotected.
            return relationship == 0 || relationship == 1;
        }

        /// <summary>
        /// Turns off flee attributes 0 and 2 for each living ped in the list, such as the cache's
        /// NearbyRelatives. A null or empty list does nothing, and dead or vanished entries are
        /// skipped.
        /// </summary>
        public static void SuppressFleeForNearbyRelatives(IReadOnlyList<Ped> nearbyRelatives)
        {
            if (nearbyRelatives == null || nearbyRelatives.Count == 0)
            {
                return;
            }

            for (int i = 0; i < nearbyRelatives.Count; i++)
            {
                Ped relative = nearbyRelatives[i];
                if (relative == null || !relative.Exists() || relative.IsDead)
                {
                    continue;
                }

                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, relative.Handle, 0, false);
                Function.Call(Hash.SET_PED_FLEE_ATTRIBUTES, relative.Handle, 2, false);
            }
        }
    }
}
