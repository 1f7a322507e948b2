/*
 * Single measuring modes and their combinations; the two enums put shared names in different
 * orders, so casting between them by number mismatches them.
 */
namespace App
{
    public enum MeasuringTypes
    {
        FreeStyle, Horizontal, Vertical
    }

    public enum MeasurementOption
    {
        Vertical,
        Horizontal,
        FreeStyle,
        VerticalPlusHorizontal,
        FreeStylePlusVertical,
        FreeStylePlusHorizontal,
        FreeStylePlusVerticalPlusHorizontal
    }
}
