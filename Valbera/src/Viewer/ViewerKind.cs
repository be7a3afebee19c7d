namespace Valbera.Viewer;

/// <summary>
/// The document family the viewer shows a file as. <see cref="File"/> (the default) is any
/// other file, which is shown through its file type's route; <see cref="Convert"/> is a file
/// shown by converting it with that route's Show skill.
/// </summary>
public enum ViewerKind
{
    File,
    Image,
    Web,
    Video,
    Audio,
    Convert,
}
