/*
 * Export error made from a message, or wrapping another exception and reusing its message.
 */
namespace Lanratra.Media.Contract.Exception
{
    public class ExportException : System.Exception
    {
        public ExportException(string message) : base(message)
        {
        }

        public ExportException(System.Exception innerException) : base(innerException.Message, innerException)
        {
        }
    }
}
