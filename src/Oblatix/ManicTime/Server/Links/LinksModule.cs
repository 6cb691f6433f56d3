/*
 * Registers Uris with Autofac so that components asking for IUris receive it.
 */
using Autofac;

namespace Oblatix.ManicTime.Server.Links;

public class LinksModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<Uris>().As<IUris>();
    }
}
