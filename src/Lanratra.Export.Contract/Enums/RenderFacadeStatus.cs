/*
 * Status that a renderer factory raises through its StatusChanged event.
 */
namespace Lanratra.Export.Contract.Enums
{
    public enum RenderFacadeStatus
    {
        Ok,
        Error
    }
}
