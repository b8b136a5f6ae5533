/*
 * Search area for heat, holding a centre, radius and star level with up to two map blips.
 * DeleteBlips removes each blip that still exists and nulls its reference, so a second call does
 * nothing.
 */
using GTA;
using GTA.Math;

namespace GTAVI_DynamicDispatch.Models
{
    public sealed class HeatZone
    {
        public Vector3 Center { get; set; }
        public float Radius { get; set; }
        public int Stars { get; set; }
        public Blip ZoneBlip { get; set; }
        public Blip CenterBlip { get; set; }

        public void DeleteBlips()
        {
            if (ZoneBlip != null)
            {
                if (ZoneBlip.Exists())
                {
                    ZoneBlip.Delete();
                }

                ZoneBlip = null;
            }

            if (CenterBlip != null)
            {
                if (CenterBlip.Exists())
                {
                    CenterBlip.Delete();
                }

                CenterBlip = null;
            }
        }
    }
}
