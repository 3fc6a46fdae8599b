/*
 * Creates an AutofacConfigurator, passing the settings, startup arguments and runtime context
 * through unchanged.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Runtime;

namespace Oblatix.ManicTime.Server;

public static class AutofacConfiguratorFactory
{
    public static AutofacConfigurator Create(GlobalAppSettings settings, ServerStartupArguments arguments, ServerRuntimeContext context) =>
        new(settings, arguments, context);
}
