// Stand-in for the settings that the client's export dialog fills.
using System.Collections.Generic;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Media.Contract.DataClasses;

namespace Lanratra.Export.Stubs
{
    public class ExportSettings : IExportSettings
    {
        public string ExportFileName { get; set; }

        public IList<IExportSequence> ExportSequences { get; set; } = new List<IExportSequence>();

        public bool IncludeAudio { get; set; }

        public bool OnlyIFrames { get; set; }

        public AviEncoder Encoder { get; set; }

        public IEnumerable<IExportImageProcessor> ImageProcessors { get; set; } = new List<IExportImageProcessor>();

        public VideoDefinition VideoDefinition { get; set; }

        public bool ScaleExport { get; set; }

        public int NewWidth { get; set; }

        public int NewHeight { get; set; }
    }
}
