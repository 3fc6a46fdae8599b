using System;
using System.Linq;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Security;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup;

[Route("ui-api/setup")]
public class SetupController : Controller
{
    private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly IUserDatabase _userDatabase;
    private readonly ILogger<SetupController> _logger;

    public SetupController(
        IAuthorizationTokenAccessor authorizationTokenAccessor,
        GlobalAppSettings globalAppSettings,
        IUserDatabase userDatabase,
        ILogger<SetupController> logger)
    {
        _authorizationTokenAccessor = authorizationTokenAccessor;
        _globalAppSettings = globalAppSettings;
        _userDatabase = userDatabase;
        _logger = logger;
    }

    [Authorize]
    [HttpGet("")]
    public DeploymentFileDto Get()
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AdministerSettings);
        var result = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot());
        DeploymentFileHelper.AssertNotNull(result, true);

        return result;
    }

    [Authorize]
    [HttpPost("checkUser")]
    public async Task<object> CheckUser(string clientUsername, [FromForm] string clientPassword, bool updateClientPassword, CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AdministerSettings);
        try
        {
            // A null or empty name is rejected before any lookup.
            if (string.IsNullOrEmpty(clientUsername))
                return ClientValidStatus.Invalid;

            // Check ManicTime user.
            IGlobalAppSettingsSnapshot appSettingsSnapshot = _globalAppSettings.GetSnapshot();
            if (Oblatix.ManicTime.Shared.AppSettings.SharedGlobalAppSettingsExtensions.AuthenticationType(appSettingsSnapshot) == "ManicTime")
            {
                var users = await _userDatabase.GetAsync(
                    UserDatabaseQuery.All.WithUserTypeAndKey(
                        userType: "ManicTime",
                        key: clientUsername.ToLower()),
                    cancellationToken);
                if (users.Length == 0)
                    return ClientValidStatus.Invalid;
                // Only users with no LockSecret count. If more than one such user exists,
                // SingleOrDefault throws, and the catch below turns that into Invalid.
                var user = users.SingleOrDefault(a => a.LockSecret == null);
                return user == null ? ClientValidStatus.NoUser : ClientValidStatus.Valid;
            }

            // Check Windows user.
            var tokens = clientUsername.Split('\\');
            if (tokens.Length != 2)
                return ClientValidStatus.Invalid;
            if (!updateClientPassword)
            {
                var deploymentInfo = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot());
                DeploymentFileHelper.AssertNotNull(deploymentInfo, false);
                // When the caller is not sending a new password, the password stored in the
                // deployment content is used instead, and it may be null.
                clientPassword = deploymentInfo?.Server?.Password;
            }
            return CheckWindowsUser(tokens[0], tokens[1], clientPassword)
                ? ClientValidStatus.Valid
                : ClientValidStatus.Invalid;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking user {user}", clientUsername);
            return ClientValidStatus.Invalid;
        }
    }

    [Authorize]
    [HttpPost("")]
    public object Post(CancellationToken cancellationToken)
    {
        _authorizationTokenAccessor.Token.AssertAuthorized(Operation.AdministerSettings);
        // These headers make the browser save the response as a file instead of showing it.
        Response.ContentType = MediaTypes.ApplicationJson;
        Response.Headers.Append("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

        var content = GlobalAppSettingsExtensions.GetDeploymentContent(_globalAppSettings.GetSnapshot())
                      ?? new DeploymentFileDto();
        // Missing content or a missing server section is created empty, so the download always has
        // a Server object.
        var server = content.Server ??= new ClientSettingsServerDto();
        if (server.Url is null)
            server.Url = $"{Request.Scheme}://{Request.Host}";

        content._override = "forbid";
        // Null values are left out of the output and property names are written in camelCase.
        return Json(content, serializerSettings: new Newtonsoft.Json.JsonSerializerSettings
        {
            Formatting = Newtonsoft.Json.Formatting.Indented,
            NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore,
            ContractResolver = new Newtonsoft.Json.Serialization.CamelCasePropertyNamesContractResolver()
        });
    }

    [SupportedOSPlatform("windows")]
    private bool CheckWindowsUser(string domain, string username, string? password)
    {
        // The name is compared with the machine name ignoring case. "PC01\alice" on machine PC01
        // is checked against the local machine, and any other prefix against that domain.
        var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
            ? ContextType.Machine
            : ContextType.Domain;
        try
        {
            using var context = new PrincipalContext(contextType, domain);
            // Wrong credentials return false, and errors such as an unreachable domain are logged
            // and also return false.
            return context.ValidateCredentials(username, password);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Error checking Windows user {user}", username);
            return false;
        }
    }
}
