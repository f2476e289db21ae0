// Stand-in for a camera sequence that the client's export dialog fills.
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Media.Contract.DataClasses;

namespace Lanratra.Export.Stubs
{
    public class ExportSequence : IExportSequence
    {
        public IExportCamera Camera { get; set; }

        public long StartTime { get; set; }

        public long StopTime { get; set; }

        public long Duration { get; set; }

        public int SequenceId { get; set; }

        public VideoDefinition VideoDefinition { get; set; }

        public AudioDefinition AudioDefinition { get; set; }
    }
}
