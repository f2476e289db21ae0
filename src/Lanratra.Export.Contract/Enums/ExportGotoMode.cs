/*
 * Direction of RequestArchiveFrame's search for the recorded frame nearest a timestamp.
 */
namespace Lanratra.Export.Contract.Enums
{
    public enum ExportGotoMode
    {
        CloseBefore,
        CloseAfter
    }
}
