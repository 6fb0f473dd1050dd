/*
 * Answers module activation checks, module lookups and the organization name for the service layer
 * by forwarding to API.Common.Activation, holding no state beyond the logger.
 */
using Mimerex.ActivationKey.Modules;
using Mimerex.Global;
using Microsoft.Extensions.Logging;

namespace Mimerex.Service.Services.Implementation
{
    public class ActivationService : ServiceBase, IActivationService
    {
        public ActivationService(ILogger<ActivationService> logger)
            : base(logger)
        {
        }

        public bool IsModuleActivated(ModuleInfo.ModuleId moduleId)
        {
            return API.Common.Activation.IsModuleActivated(moduleId);
        }

        /// <summary>
        /// Evaluated on every access rather than cached in this service.
        /// </summary>
        public string OrganizationName => API.Common.Activation.OrganizationName;

        public LicenseModule GetModule(ModuleInfo.ModuleId moduleId)
        {
            return API.Common.Activation.GetModule(moduleId);
        }
    }
}
