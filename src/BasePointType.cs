/*
 * Enumerates four base point kinds; the default value, zero, is Block.
 */
namespace TorbeRel;

public enum BasePointType
{
    Block,
    Point,
    Polyline,
    Circle,
}
