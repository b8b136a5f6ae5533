/*
 * Records which appearance components and vehicles the police have seen, then reports which of
 * those records still match the player. RecordKnownAppearance copies the current clothing indexes
 * into fields and can also flag the current vehicle. EvaluateActiveMatchingTraces later re-reads
 * the same indexes through CaptureAppearance, drops each record that no longer matches and returns
 * flags for the ones that remain. Vehicle records live in a list capped at twelve, and a repaint
 * found by IsCurrentVehicleHot deletes the record. All state persists until ClearAll.
 */
using System.Collections.Generic;
using GTA;
using GTA.Math;
using GTA.Native;
using GTAVI_DynamicDispatch.Models;

namespace GTAVI_DynamicDispatch.Detection
{
    /// <summary>
    /// Keeps a record of the player's known appearance components and of vehicles flagged as hot.
    /// Changing a recorded part of the appearance mid-pursuit removes the matching evidence.
    /// </summary>
    public sealed class PlayerProfileTracker
    {
        /// <summary>
        /// The face record is only ever cleared by ClearAll. A mask only suppresses its flag, so
        /// taking the mask off makes the face count again.
        /// </summary>
        private bool _hasRecordedFace;
        private bool _hasRecordedHair;
        private int _recordedHairDrawable;

        /// <summary>
        /// The outfit is re-recorded on every RecordKnownAppearance call, masked or not, so these
        /// six values always describe the latest sighting.
        /// </summary>
        private bool _hasRecordedOutfit;
        private int _recordedTopsDrawable;
        private int _recordedTopsTexture;
        private int _recordedTorsoDrawable;
        private int _recordedLegsDrawable;
        private int _recordedLegsTexture;
        private int _recordedUndershirtDrawable;

        /// <summary>
        /// Set only when the player was masked at recording time. The drawable must still match
        /// exactly for the Mask flag to be reported.
        /// </summary>
        private bool _hasRecordedMask;
        private int _recordedMaskDrawable;

        /// <summary>
        /// Kept oldest first: new records are appended and, once twelve are held, index 0 is
        /// evicted.
        /// </summary>
        private readonly List<HotVehicleRecord> _hotVehicles = new List<HotVehicleRecord>();

        /// <summary>
        /// True while any of the four visual records survives, even if a mask currently hides the
        /// face and hair flags.
        /// </summary>
        public bool HasKnownAppearance => _hasRecordedFace || _hasRecordedHair || _hasRecordedOutfit || _hasRecordedMask;
        public bool HasAnyHotVehicle => _hotVehicles.Count > 0;

        /// <summary>
        /// Captures the drawable/texture indexes of the player's clothing and props.
        /// </summary>
        public static AppearanceSnapshot CaptureAppearance(Ped ped)
        {
            // A missing ped yields the default snapshot, with every index zero, rather than null.
            if (ped == null || !ped.Exists())
            {
                return default;
            }

            int handle = ped.Handle;

            // Each value is read live from the game, so two calls a tick apart can differ if the
            // player changes clothes in between. Component 1 is also the one IsPlayerMasked reads.
            return new AppearanceSnapshot(
                Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, handle, 1),
                Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, handle, 1),
                Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, handle, 2),
                Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, handle, 3),
                Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, handle, 4),
                Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, handle, 4),
                Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, handle, 8),
                Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, handle, 11),
                Function.Call<int>(Hash.GET_PED_TEXTURE_VARIATION, handle, 11),
                Function.Call<int>(Hash.GET_PED_PROP_INDEX, handle, 0),
                Function.Call<int>(Hash.GET_PED_PROP_INDEX, handle, 1)
            );
        }

        /// <summary>
        /// Checks if the player is currently wearing a mask based on the mask component drawable.
        /// </summary>
        public static bool IsPlayerMasked(Ped ped)
        {
            if (ped == null || !ped.Exists())
            {
                return false;
            }

            int handle = ped.Handle;
            int maskDrawable = Function.Call<int>(Hash.GET_PED_DRAWABLE_VARIATION, handle, 1);
            // Any drawable above zero counts as a mask, so only drawable 0 is treated as
            // bare-faced.
            return maskDrawable > 0;
        }

        /// <summary>
        /// Snapshot current appearance and optionally flag the current vehicle as hot.
        /// </summary>
        public void RecordKnownAppearance(Ped playerPed, bool includeVehicle = false)
        {
            if (playerPed == null || !playerPed.Exists())
            {
                return;
            }

            AppearanceSnapshot snap = CaptureAppearance(playerPed);

            _hasRecordedOutfit = true;
            _recordedTopsDrawable = snap.TopsDrawable;
            _recordedTopsTexture = snap.TopsTexture;
            _recordedTorsoDrawable = snap.TorsoDrawable;
            _recordedLegsDrawable = snap.LegsDrawable;
            _recordedLegsTexture = snap.LegsTexture;
            _recordedUndershirtDrawable = snap.UndershirtDrawable;

            // Masked sightings record only the mask, and unmasked ones record face and hair.
            // Neither branch clears the other's record, so a player seen first unmasked and later
            // masked ends up with face, hair and mask all recorded.
            if (snap.IsWearingMask)
            {
                _hasRecordedMask = true;
                _recordedMaskDrawable = snap.MaskDrawable;
            }
            else
            {
                _hasRecordedFace = true;
                _hasRecordedHair = true;
                _recordedHairDrawable = snap.HairDrawable;
            }

            if (includeVehicle)
            {
                // Runs after the appearance capture. On foot it quietly does nothing.
                FlagCurrentVehicleHot(playerPed);
            }
        }

        /// <summary>
        /// Compares the player's current appearance against the recorded traces. Recorded hair, outfit or mask
        /// that no longer matches is forgotten and its flag is no longer reported.
        /// </summary>
        public PoliceEvidenceFlags EvaluateActiveMatchingTraces(Ped playerPed, out bool inHotVehicle)
        {
            // Called before the ped check so the out value is always assigned. This call can also
            // delete a hot-vehicle record if the car has been repainted.
            inHotVehicle = IsCurrentVehicleHot(playerPed, out _);

            if (playerPed == null || !playerPed.Exists())
            {
                return PoliceEvidenceFlags.None;
            }

            AppearanceSnapshot current = CaptureAppearance(playerPed);
            PoliceEvidenceFlags flags = PoliceEvidenceFlags.None;

            // Face needs no comparison: it stays recorded and is reported whenever no mask is
            // worn.
            if (_hasRecordedFace && !current.IsWearingMask)
            {
                flags |= PoliceEvidenceFlags.Face;
            }

            if (_hasRecordedHair)
            {
                // A changed hair drawable forgets the hair record even while masked. A matching
                // one is reported only when unmasked.
                if (current.HairDrawable != _recordedHairDrawable)
                {
                    _hasRecordedHair = false;
                }
                else if (!current.IsWearingMask)
                {
                    flags |= PoliceEvidenceFlags.Haircut;
                }
            }

            if (_hasRecordedOutfit)
            {
                // Changing any one of the six recorded outfit values drops the whole outfit
                // record. For example, swapping only the legs texture from 0 to 1 clears Outfit
                // until the next recording.
                if (current.TopsDrawable != _recordedTopsDrawable
                    || current.TopsTexture != _recordedTopsTexture
                    || current.TorsoDrawable != _recordedTorsoDrawable
                    || current.LegsDrawable != _recordedLegsDrawable
                    || current.LegsTexture != _recordedLegsTexture
                    || current.UndershirtDrawable != _recordedUndershirtDrawable)
                {
                    _hasRecordedOutfit = false;
                }
                else
                {
                    flags |= PoliceEvidenceFlags.Outfit;
                }
            }

            if (_hasRecordedMask)
            {
                // Taking the mask off or switching to a different mask drawable forgets the mask
                // record.
                if (!current.IsWearingMask || current.MaskDrawable != _recordedMaskDrawable)
                {
                    _hasRecordedMask = false;
                }
                else
                {
                    flags |= PoliceEvidenceFlags.Mask;
                }
            }

            if (inHotVehicle)
            {
                flags |= PoliceEvidenceFlags.Vehicle;
            }

            return flags;
        }

        /// <summary>
        /// Counts the set bits among the five evidence flags, so Face|Vehicle gives 2.
        /// </summary>
        public static int CountFlags(PoliceEvidenceFlags flags)
        {
            int count = 0;
            if ((flags & PoliceEvidenceFlags.Face) != 0) count++;
            if ((flags & PoliceEvidenceFlags.Haircut) != 0) count++;
            if ((flags & PoliceEvidenceFlags.Outfit) != 0) count++;
            if ((flags & PoliceEvidenceFlags.Mask) != 0) count++;
            if ((flags & PoliceEvidenceFlags.Vehicle) != 0) count++;
            return count;
        }

        /// <summary>
        /// The same count without Vehicle, so Face|Vehicle gives 1 here.
        /// </summary>
        public static int CountVisualFlags(PoliceEvidenceFlags flags)
        {
            int count = 0;
            if ((flags & PoliceEvidenceFlags.Face) != 0) count++;
            if ((flags & PoliceEvidenceFlags.Haircut) != 0) count++;
            if ((flags & PoliceEvidenceFlags.Outfit) != 0) count++;
            if ((flags & PoliceEvidenceFlags.Mask) != 0) count++;
            return count;
        }

        public bool FlagCurrentVehicleHot(Ped playerPed)
        {
            if (playerPed == null || !playerPed.Exists() || !playerPed.IsInVehicle())
            {
                return false;
            }

            Vehicle veh = playerPed.CurrentVehicle;
            if (veh == null || !veh.Exists())
            {
                return false;
            }

            // An existing match is refreshed in place, so a vehicle is never listed twice.
            for (int i = 0; i < _hotVehicles.Count; i++)
            {
                if (_hotVehicles[i].MatchesPlateAndModel(veh))
                {
                    // A repainted car gets a fresh record that replaces the old one, instead of
                    // just a new timestamp.
                    if (_hotVehicles[i].HasBeenRepainted(veh))
                    {
                        _hotVehicles[i] = new HotVehicleRecord(veh);
                    }
                    else
                    {
                        // Updates the stored record itself. HotVehicleRecord is a reference type,
                        // so nothing has to be written back to the list.
                        _hotVehicles[i].FlaggedAtMs = Game.GameTime;
                    }
                    return true;
                }
            }

            // Keeps at most twelve records by evicting the oldest before adding the thirteenth.
            if (_hotVehicles.Count >= 12)
            {
                _hotVehicles.RemoveAt(0);
            }

            _hotVehicles.Add(new HotVehicleRecord(veh));
            return true;
        }

        public bool IsCurrentVehicleHot(Ped playerPed, out HotVehicleRecord matchedRecord)
        {
            matchedRecord = null;
            if (playerPed == null || !playerPed.Exists() || !playerPed.IsInVehicle())
            {
                return false;
            }

            Vehicle veh = playerPed.CurrentVehicle;
            if (veh == null || !veh.Exists())
            {
                return false;
            }

            // Searches newest first and stops at the first plate-and-model match.
            for (int i = _hotVehicles.Count - 1; i >= 0; i--)
            {
                HotVehicleRecord rec = _hotVehicles[i];
                if (rec.MatchesPlateAndModel(veh))
                {
                    // Unlike FlagCurrentVehicleHot, a repaint found here deletes the record, so
                    // the car stops counting as hot until it is flagged again.
                    if (rec.HasBeenRepainted(veh))
                    {
                        _hotVehicles.RemoveAt(i);
                        return false;
                    }

                    matchedRecord = rec;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Forgets every appearance record and all hot vehicles. The zeroed values are never read
        /// while their flags are false.
        /// </summary>
        public void ClearAll()
        {
            _hasRecordedFace = false;
            _hasRecordedHair = false;
            _recordedHairDrawable = 0;

            _hasRecordedOutfit = false;
            _recordedTopsDrawable = 0;
            _recordedTopsTexture = 0;
            _recordedTorsoDrawable = 0;
            _recordedLegsDrawable = 0;
            _recordedLegsTexture = 0;
            _recordedUndershirtDrawable = 0;

            _hasRecordedMask = false;
            _recordedMaskDrawable = 0;

            _hotVehicles.Clear();
        }
    }
}
