using ServiceMonitor.Core;

// ConfigStore.DataDirectory is process-wide, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ServiceMonitor.Tests;

/// <summary>Points ConfigStore at a new empty folder for the length of one test.</summary>
public abstract class TempDataFolder : IDisposable
{
    protected TempDataFolder()
    {
        ConfigStore.DataDirectory = Directory.CreateTempSubdirectory("service-monitor-").FullName;
    }

    protected static string Data => ConfigStore.DataDirectory;

    public virtual void Dispose() => Directory.Delete(Data, recursive: true);
}
