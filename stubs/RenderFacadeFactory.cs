// Stand-in for the AVI renderer's factory. The renderer is not rebuilt here: no AVI file is written.
using System;
using Lanratra.Export.Contract.Enums;
using Lanratra.Export.Contract.Interfaces;

namespace Lanratra.Export.Stubs
{
    public class RenderFacadeFactory : IExportRenderFacadeFactory
    {
        // The stand-in renderer has no encoding error to report.
        public event EventHandler<RenderFacadeStatus> StatusChanged
        {
            add { }
            remove { }
        }

        public IExportRenderFacade Create(IExportSettings settings)
        {
            return new RenderFacade();
        }
    }
}
