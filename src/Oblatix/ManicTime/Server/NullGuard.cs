/*
 * Argument check that throws ArgumentNullException named after the caller's argument expression.
 */
namespace Oblatix.ManicTime.Server;

public static class NullGuard
{
    /// <summary>
    /// With Check(user), the exception's parameter name is "user". The NotNull attribute lets the
    /// compiler treat the value as non-null afterwards.
    /// </summary>
    public static void Check<T>([System.Diagnostics.CodeAnalysis.NotNull] T? value, [System.Runtime.CompilerServices.CallerArgumentExpression(nameof(value))] string? name = null)
    {
        if (value == null)
        {
            throw new ArgumentNullException(name);
        }
    }
}
