/*
 * Describes an export job. Read-only members choose the output file, sequences, encoder and
 * processing. The video definition and scaling values have setters, so they can change after the
 * settings are built.
 */
using System.Collections.Generic;
using Lanratra.Export.Contract.Enums;
using Lanratra.Media.Contract.DataClasses;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportSettings
    {
        string ExportFileName { get; }

        IList<IExportSequence> ExportSequences { get; }

        bool IncludeAudio { get; }

        bool OnlyIFrames { get; }

        AviEncoder Encoder { get; }

        IEnumerable<IExportImageProcessor> ImageProcessors { get; }

        VideoDefinition VideoDefinition { get; set; }

        bool ScaleExport { get; set; }

        int NewWidth { get; set; }

        int NewHeight { get; set; }
    }
}
