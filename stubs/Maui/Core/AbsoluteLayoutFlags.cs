// Stand-in for Microsoft.Maui.Layouts.AbsoluteLayoutFlags (no rendering): how AbsoluteLayout.LayoutBounds is read.

namespace Microsoft.Maui.Layouts;

[Flags]
public enum AbsoluteLayoutFlags
{
    None = 0, XProportional = 1, YProportional = 2, WidthProportional = 4, HeightProportional = 8,
    PositionProportional = 3, SizeProportional = 12, All = 15,
}
