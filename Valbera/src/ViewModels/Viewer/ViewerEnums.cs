namespace Valbera.ViewModels.Viewer;

/// <summary>The background behind an image in the viewer.</summary>
public enum ViewerBackground
{
    Checkered,
    Fabric,
    Transparent,
    White,
    Black,
}

/// <summary>What the viewer's content area shows for the current item.</summary>
public enum ViewerContent
{
    Loading,
    Image,
    Web,
    Fallback,
}
