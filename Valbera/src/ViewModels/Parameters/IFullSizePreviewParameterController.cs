/*
 * Loadable parameter controller that also reports a full-size preview size.
 */
using Valbera.Integration;
using Valbera.Integration.Preview;
using Valbera.Theme.Helpers;

namespace Valbera.ViewModels.Parameters;

internal interface IFullSizePreviewParameterController : ILoadable
{
    Size GetPreviewSize();
}
