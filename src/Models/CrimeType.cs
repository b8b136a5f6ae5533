/*
 * Kinds of crime the mod distinguishes, with None meaning no crime.
 */
namespace GTAVI_DynamicDispatch.Models
{
    public enum CrimeType
    {
        None = 0,
        RecklessCollision,
        MeleeAssault,
        Brandishing,
        Carjacking,
        Gunfire,
        Homicide,
        Explosion,
        MassViolence
    }
}
