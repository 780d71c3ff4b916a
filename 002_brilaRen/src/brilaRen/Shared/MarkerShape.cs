/*
 * Marker shapes with fixed explicit numbers, where Circle is the default zero.
 */
namespace brilaRen.Shared;
public enum MarkerShape
{
    Circle = 0,
    FilledCircle = 1,
    Triangle = 2,
    Diamond = 3,
    MalteseCross = 4,
    Square = 5,
    RunwayIcon = 6,
    RadioNavaid = 7
}
