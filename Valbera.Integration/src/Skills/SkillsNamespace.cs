// Namespace of the skill helpers of the SDK; Core names it. Its types stand in the
// Valbera.Integration namespace so far.
namespace Valbera.Integration.Skills;
