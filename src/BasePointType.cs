namespace TorbeRel;

/// <summary>
/// Тип опорного объекта.
/// </summary>
public enum BasePointType
{
    /// <summary>
    /// Kinds of reference objects in planned-versus-actual survey checks.
    /// </summary>
    Block,
    Point,
    Polyline,
    Circle,
}
