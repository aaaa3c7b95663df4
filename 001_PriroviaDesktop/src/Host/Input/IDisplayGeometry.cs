using System.Text.Json.Nodes;

namespace Prirovia.Desktop.Host.Input;

// Geometry boundary for the input core.
public interface IDisplayGeometry
{
    string PrimaryDisplayId { get; }

    // Map a normalized [0,1] point to a host screen point in whole pixels.
    DisplayPoint MapScreenPoint(string displayId, double normalizedX, double normalizedY);
}
