/*
 * Sound effect kinds for hits, kills and projectile firing.
 */
namespace MelvaRex
{
    public enum SoundType
    {
        Ship_Hit,
        Ship_Kill,
        Asteroid_Hit,
        Asteroid_Kill,
        Projectile_Hit,
        Projectile_Fire,
    }
}
