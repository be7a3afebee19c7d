// Namespace of the cloud side of the SDK; IJobResult names it. Its types (cloud skill results)
// stand in the Valbera.Integration namespace so far.
namespace Valbera.Integration.Cloud;
