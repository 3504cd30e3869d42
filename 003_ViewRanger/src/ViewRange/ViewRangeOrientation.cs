/*
 * Which way a plan view looks: floor plans look down, reflected ceiling plans look up.
 */
namespace ViewRanger.ViewRange
{
    public enum ViewRangeOrientation
    {
        LookingDown,
        LookingUp
    }
}
