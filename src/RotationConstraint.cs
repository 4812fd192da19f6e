/*
 * Two rotation modes, FreeOrthogonal and AxisLockedOnly, with no explicit values.
 */
namespace LaserQuotingApp
{
    public enum RotationConstraint
    {
        FreeOrthogonal,
        AxisLockedOnly
    }
}
