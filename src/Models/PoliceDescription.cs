/*
 * Identification status, plus a bit-flag set of evidence kinds. Flags combine with bitwise OR, and
 * None means no evidence.
 */
using System;

namespace GTAVI_DynamicDispatch.Models
{
    public enum IdentificationStatus
    {
        Unknown = 0,
        Confirmed = 1
    }

    [Flags]
    public enum PoliceEvidenceFlags
    {
        None = 0,
        Face = 1 << 0,
        Haircut = 1 << 1,
        Outfit = 1 << 2,
        Mask = 1 << 3,
        Vehicle = 1 << 4
    }
}
