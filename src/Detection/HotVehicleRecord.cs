/*
 * Captures a vehicle's handle, model, normalized plate and paint when constructed, then compares
 * other vehicles against that snapshot. MatchesPlateAndModel tests whether a car carries the
 * recorded model and plate, and HasBeenRepainted reports any difference in paint. Both read the
 * live vehicle's Mods on each call, so they reflect its state at that moment.
 */
using System;
using GTA;
using GTA.Math;
using GTA.Native;

namespace GTAVI_DynamicDispatch.Detection
{
    /// <summary>
    /// Snapshot of a freshly-stolen vehicle's model, plate and colors. Captured at the
    /// moment of theft so we can later tell when the player has repainted the car.
    /// </summary>
    public sealed class HotVehicleRecord
    {
        public int VehicleHandle { get; }
        public int ModelHash { get; }
        public string PlateText { get; }
        public VehicleColor PrimaryColor { get; }
        public VehicleColor SecondaryColor { get; }
        public bool IsCustomPrimary { get; }
        public bool IsCustomSecondary { get; }
        public int CustomPrimaryArgb { get; }
        public int CustomSecondaryArgb { get; }
        /// <summary>
        /// The only settable member; it starts at the GameTime of construction.
        /// </summary>
        public int FlaggedAtMs { get; set; }

        public HotVehicleRecord(Vehicle vehicle)
        {
            VehicleHandle = vehicle.Handle;
            ModelHash = vehicle.Model.Hash;
            // Trimmed and upper-cased with a null guard, the same normalization
            // MatchesPlateAndModel applies, so an ordinal comparison is enough.
            PlateText = (vehicle.Mods.LicensePlate ?? string.Empty).Trim().ToUpperInvariant();
            PrimaryColor = vehicle.Mods.PrimaryColor;
            SecondaryColor = vehicle.Mods.SecondaryColor;
            IsCustomPrimary = vehicle.Mods.IsPrimaryColorCustom;
            IsCustomSecondary = vehicle.Mods.IsSecondaryColorCustom;
            // The ARGB value is stored only for a custom channel; otherwise it stays 0 and is
            // never compared.
            CustomPrimaryArgb = IsCustomPrimary ? vehicle.Mods.CustomPrimaryColor.ToArgb() : 0;
            CustomSecondaryArgb = IsCustomSecondary ? vehicle.Mods.CustomSecondaryColor.ToArgb() : 0;
            FlaggedAtMs = Game.GameTime;
        }

        /// <summary>True when the plate matches our record AND the model has not been swapped (cheap).</summary>
        public bool MatchesPlateAndModel(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return false;
            if (veh.Model.Hash != ModelHash) return false;

            string currentPlate = (veh.Mods.LicensePlate ?? string.Empty).Trim().ToUpperInvariant();
            // An empty recorded plate only matches the very same handle, while a non-empty plate
            // matches any vehicle of that model carrying it.
            return string.Equals(PlateText, currentPlate, StringComparison.Ordinal) &&
                   (veh.Handle == VehicleHandle || !string.IsNullOrEmpty(PlateText));
        }

        /// <summary>True when ANY color in the record has been changed on the car.</summary>
        public bool HasBeenRepainted(Vehicle veh)
        {
            if (veh == null || !veh.Exists()) return false;

            if (veh.Mods.PrimaryColor != PrimaryColor) return true;
            if (veh.Mods.SecondaryColor != SecondaryColor) return true;
            if (veh.Mods.IsPrimaryColorCustom != IsCustomPrimary) return true;
            if (veh.Mods.IsSecondaryColorCustom != IsCustomSecondary) return true;

            // Custom values are compared only when the channel was custom at capture; by this
            // point the custom flags are known to match.
            if (IsCustomPrimary)
            {
                if (veh.Mods.CustomPrimaryColor.ToArgb() != CustomPrimaryArgb) return true;
            }
            if (IsCustomSecondary)
            {
                if (veh.Mods.CustomSecondaryColor.ToArgb() != CustomSecondaryArgb) return true;
            }

            return false;
        }
    }
}
