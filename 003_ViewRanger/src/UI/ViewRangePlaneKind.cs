/*
 * The four planes of a plan view range.
 */
namespace ViewRanger.UI
{
    public enum ViewRangePlaneKind
    {
        Top,
        Cut,
        Bottom,
        ViewDepth
    }
}
