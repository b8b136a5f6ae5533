/*
 * Holds the recorded flags of one violent crime scene and turns them into a forensic
 * identification chance. The flags stay settable after construction. ComputeEvidenceIdChance reads
 * them and the configured base chance fresh on every call, so its result follows any later change
 * to the record or the config.
 */
using System;
using GTA.Math;
using GTAVI_DynamicDispatch.Config;

namespace GTAVI_DynamicDispatch.Models
{
    /// <summary>
    /// One reconstructed violent crime scene along the player's route. Holds residual flags
    /// that drive a per-scene forensic identification chance, snapshotted at the moment of the
    /// crime so the player's subsequent behavior does not retroactively alter the evidence.
    /// </summary>
    public sealed class CrimeSceneRecord
    {
        public Vector3 Position { get; }
        public int CreatedAtMs { get; }
        public int SeverityStars { get; set; }

        /// <summary>True when the player was masked at the moment of violence.</summary>
        public bool PlayerWasMasked { get; set; }

        /// <summary>True when ground detritus (bodies / weapon casings) is reliably near the scene.</summary>
        public bool HasBodiesOrCasings { get; set; }

        /// <summary>True when the player's vehicle was alive in/near the scene at the start of the event.</summary>
        public bool HasVehicleTrace { get; set; }

        /// <summary>Civilian + NPC witness count captured at the broadcast moment.</summary>
        public int WitnessCount { get; set; }

        /// <summary>True when a linked CCTV pole camera had a direct view of the scene at start.</summary>
        public bool RecordedByCctv { get; set; }

        /// <summary>True once forensics has already examined this scene (prevents repolling).</summary>
        public bool ForensicsExamined { get; set; }

        public CrimeSceneRecord(
            Vector3 position,
            int createdAtMs,
            int severityStars,
            bool playerWasMasked,
            bool hasBodiesOrCasings,
            bool hasVehicleTrace,
            int witnessCount,
            bool recordedByCctv)
        {
            Position = position;
            CreatedAtMs = createdAtMs;
            SeverityStars = severityStars;
            PlayerWasMasked = playerWasMasked;
            HasBodiesOrCasings = hasBodiesOrCasings;
            HasVehicleTrace = hasVehicleTrace;
            WitnessCount = witnessCount;
            RecordedByCctv = recordedByCctv;
        }

        /// <summary>
        /// Per-scene base chance for forensics to "find" an ID trace here, computed purely from the
        /// snapshotted flags and the configured base chance, clamped to 5%..95%.
        /// </summary>
        public float ComputeEvidenceIdChance(ModConfig config)
        {
            // With a base of 0.30, an unmasked scene with casings, two witnesses and CCTV gives
            // 0.30 + 0.18 + 0.15 + 0.20 + 0.30 = 1.13, which is clamped to 0.95.
            float chance = config.CrimeSceneForensicIdChance;

            if (PlayerWasMasked)
            {
                // A mask scales the base down instead of adding to it, and it also cuts the
                // witness and CCTV bonuses further below.
                chance *= 0.35f;
            }
            else
            {
                chance += 0.18f;
            }

            if (HasBodiesOrCasings)
            {
                chance += 0.15f;
            }

            if (HasVehicleTrace)
            {
                chance += 0.22f;
            }

            if (WitnessCount > 0)
            {
                // Each witness adds 0.10, capped at 0.25 from three witnesses on; when masked the
                // bonus is multiplied by 0.40, so the cap becomes 0.10.
                float witnessBonus = Math.Min(0.25f, WitnessCount * 0.10f);

                if (PlayerWasMasked)
                {
                    witnessBonus *= 0.40f;
                }

                chance += witnessBonus;
            }

            if (RecordedByCctv)
            {
                chance += PlayerWasMasked ? 0.12f : 0.30f;
            }

            // Masked example with base 0.30, three witnesses and CCTV: 0.105 + 0.10 + 0.12 =
            // 0.325, which is inside the range and returned unchanged.
            if (chance < 0.05f) return 0.05f;
            if (chance > 0.95f) return 0.95f;
            return chance;
        }
    }
}
