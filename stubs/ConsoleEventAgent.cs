// Stand-in for the client's event agent: prints each announced export.
using System;
using System.IO;
using Lanratra.Export.Contract.Interfaces;
using Lanratra.Media.Contract.DataClasses;

namespace Lanratra.Export.Stubs
{
    public class ConsoleEventAgent : IExportEventAgent
    {
        private readonly TextWriter _output;

        public ConsoleEventAgent(TextWriter output = null)
        {
            _output = output ?? Console.Out;
        }

        public void AnnounceExport(ExportEvent exportEvent)
        {
            _output.WriteLine($"Export of {exportEvent.Camera.CameraName} from {exportEvent.StartTime:O} to {exportEvent.StopTime:O} into {exportEvent.FileName}");
        }
    }
}
