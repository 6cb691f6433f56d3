using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.JobManagement;

public static class StopWatchService
{
    /// <summary>Times the work done until it is disposed, as a profiler task.</summary>
    public sealed class Context(string name) : IDisposable
    {
        private readonly IDisposable _task = Profiler.Task(name);

        public void Dispose() => _task.Dispose();
    }
}
