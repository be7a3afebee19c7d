namespace Valbera.Integration.Cloud;
