using Lanratra.Media.Contract.DataClasses;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportSequence
    {
        IExportCamera Camera { get; }

        long StartTime { get; set; }

        long StopTime { get; set; }

        /// <summary>The sequence's own length in milliseconds; a single-frame sequence shows its still this long.</summary>
        long Duration { get; }

        int SequenceId { get; }

        VideoDefinition VideoDefinition { get; set; }

        AudioDefinition AudioDefinition { get; set; }
    }
}
