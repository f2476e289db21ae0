/*
 * Supplies padding per frame; the tests expect only ApplyOnCanvas processors to widen the export
 * canvas.
 */
using System;
using Lanratra.Media.Contract.DataClasses;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportImageProcessor
    {
        bool ApplyOnCanvas { get; }

        Padding GetPaddingForFrame(IExportSequence sequence, int width, int height, DateTime time);
    }
}
