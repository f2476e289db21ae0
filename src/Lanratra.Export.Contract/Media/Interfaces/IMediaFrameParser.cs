using Lanratra.Export.Contract.Interfaces;

namespace Lanratra.Media.Contract.Interfaces
{
    public interface IMediaFrameParser
    {
        /// <summary>Reads the frame's header into its size, codec and type; false when the data can't be parsed.</summary>
        bool ParseMediaFrameHeader(ref IExportMediaFrame frame);
    }
}
