/*
 * Creates the renderer for an export's settings and reports renderer errors through StatusChanged.
 */
using System;
using Lanratra.Export.Contract.Enums;

namespace Lanratra.Export.Contract.Interfaces
{
    public interface IExportRenderFacadeFactory
    {
        event EventHandler<RenderFacadeStatus> StatusChanged;

        IExportRenderFacade Create(IExportSettings settings);
    }
}
