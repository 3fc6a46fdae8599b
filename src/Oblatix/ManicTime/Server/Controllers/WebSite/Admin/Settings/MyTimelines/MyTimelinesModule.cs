/*
 * Registers the timelines service with Autofac, sharing one instance within each lifetime scope.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
    public class MyTimelinesModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<MyTimelinesControllerService>().InstancePerLifetimeScope();
        }
    }
}
