using Autofac;

namespace Oblatix.ManicTime.Server.Context;

/// <summary>
/// The running program's container, for code that is not built by it.
/// </summary>
public class Session
{
    private readonly ILifetimeScope _scope;

    public Session(ILifetimeScope scope)
    {
        _scope = scope;
    }

    public static Session Current { get; set; } = null!;

    public T GetResolver<T>() where T : notnull => _scope.Resolve<T>();
}
