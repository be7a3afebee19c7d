/*
 * Holds a logo's path markup and fill text, and parses them into a fresh Avalonia geometry and
 * brush on every read.
 */
using Avalonia.Media;

namespace Valbera.ViewModels.Agents;

public sealed class AgentLogo
{
    public AgentLogo(string pathData, string fill)
    {
        PathData = pathData;
        Fill = fill;
    }
    
    public string PathData { get; }

    public string Fill { get; }

    public Geometry Geometry => StreamGeometry.Parse(PathData);

    public IBrush Brush => Avalonia.Media.Brush.Parse(Fill);
}
