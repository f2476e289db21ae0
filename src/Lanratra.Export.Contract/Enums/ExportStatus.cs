/*
 * Export states; only Finished gives the example a zero exit code.
 */
namespace Lanratra.Export.Contract.Enums
{
    public enum ExportStatus
    {
        Running,
        Finished,
        Error,
        Cancelled
    }
}
