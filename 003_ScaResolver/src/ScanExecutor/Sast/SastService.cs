/*
 * Runs a SAST scan through a proxy and keeps a project's exploitable-path setting in step with
 * whether that scan could run. ScanSastScanAsync validates the arguments into a request. When a
 * non-default project id is given, it switches the setting on before a valid scan and off when the
 * arguments are invalid or the scan throws. Failures inside the scan yield an empty string rather
 * than an exception. ToggleExploitablePath is public so callers that reuse earlier SAST results
 * can switch the setting on directly.
 */
using System;
using System.Threading.Tasks;
using Peldera.Logging.Abstractions.Interfaces;
using Peldera.SastCorrelationInfra.Interfaces;
using Peldera.SastCorrelationInfra.Model;
using ScaAppClient;
using Peldera.SourceResolver.Infrastructure.ResolverProviders;
using ScaAppClient.ServiceClients.Settings.DTO;

namespace ScaResolver.ScanExecutor.Sast
{
    public sealed class SastService : ISastService
    {
        private readonly ISastProxyProvider _sastProxy;
        private readonly IScaAppClient _scaAppClient;
        private readonly IClientProxyService _clientProxyService;
        private readonly IExtendedLogger _logger;

        public SastService(ISastProxyProvider sastProxy, IExtendedLogger logger, IClientProxyService clientProxyService, IScaAppClient? scaAppClient = null)
        {
            // The client is optional and is used only by ToggleExploitablePath. A service built
            // without it must only be called with the default project id.
            _scaAppClient = scaAppClient;
            _sastProxy = sastProxy;
            _clientProxyService = clientProxyService;
            _logger = logger;
        }

        /// <summary>
        /// Get the scan path and <see cref="SastScanArguments"/> to scan the project and return sast correlation result.
        /// </summary>
        public async Task<string> ScanSastScanAsync(SastScanArguments arguments, string scanPath, Guid scaProjectId = default)
        {
            try
            {
                if (CreateAndValidateSastScanRequest(arguments, scanPath, out var scanRequest))
                {
                    _logger.Debug("On prem mode enabled, running with local SAST server mode");
                    // The default project id, as passed by the offline executor, skips any
                    // settings change.
                    if(!scaProjectId.Equals(default))
                    {
                        await ToggleExploitablePath(scaProjectId, true);
                    }
                    // A null proxy result becomes an empty string, so callers always receive a
                    // string.
                    return await _sastProxy.RunSastProxyScanAsync(scanRequest).ConfigureAwait(false) ?? string.Empty;
                }
                else
                {
                    _logger.Warning("Invalid SAST settings, sast scan skipped");
                    if (!scaProjectId.Equals(default)) await ToggleExploitablePath(scaProjectId, false);

                    return string.Empty;
                }
            }
            catch (Exception exception)
            {
                _logger.Error("Unable to scan SAST scan", exception);
                // The catch also switches the setting off; an exception thrown by that call itself
                // is not caught here.
                if (!scaProjectId.Equals(default)) await ToggleExploitablePath(scaProjectId, false);

                return string.Empty;
            }
        }

        public async Task ToggleExploitablePath(Guid scaProjectId, bool enableExploitablePath)
        {
            var projectSettings = await _scaAppClient.GetProjectSettings(scaProjectId);

            var currentSetting = projectSettings.EnableExploitablePath;

            // If there's no change is necessary, return
            if (currentSetting == enableExploitablePath)
            {
                return;
            }

            // The whole settings object read above is written back with only this field changed.
            projectSettings.EnableExploitablePath = enableExploitablePath;
            await _scaAppClient.UpsertProjectSettings(scaProjectId, projectSettings);
        }

        /// <summary>
        /// Create and validate the <see cref="SastProxyScanRequest"/> object
        /// </summary>
        private bool CreateAndValidateSastScanRequest(SastScanArguments arguments, string scanPath, out SastProxyScanRequest? scanRequest)
        {
            scanRequest = null;

            // The server address is not checked here. A user name and a password are required,
            // plus a project id or a project name. Either one suffices: an empty id with the name
            // "web" is valid.
            if (string.IsNullOrEmpty(arguments.SastUserName))
            {
                _logger.Warning("Sast user name is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastPassword))
            {
                _logger.Warning("Sast password is empty");
                return false;
            }

            if (string.IsNullOrEmpty(arguments.SastProjectId) && string.IsNullOrEmpty(arguments.SastProjectName))
            {
                _logger.Warning("Sast project Id and project Name are empty");
                return false;
            }

            // The authentication details use the "password" type. Any client proxy comes from the
            // client proxy service, so SAST traffic uses the same proxy setup.
            scanRequest = new SastProxyScanRequest(
                new SastServerSettings(
                    arguments.SastServer,
                    arguments.SastUserName,
                    new SastServerAuthenticationDetails("password", arguments.SastPassword),
                    scanPath,
                    arguments.SastProjectId,
                    arguments.SastProjectName,
                    _clientProxyService.GetClientProxy())
            );

            return true;
        }
    }
}
