using System;
using System.IO;
using ShepherdExample;
using Xunit;

// The plug-in and its stand-ins share one static world, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ZalraRia.Shepherd.Tests.Runtime;

/// <summary>Starts Shepherd as the example does, in a config folder of its own, and keeps what it logs.</summary>
public sealed class Host : IDisposable
{
    private readonly StringWriter log = new StringWriter();
    private readonly TextWriter console = Console.Out, errors = Console.Error;
    public string ConfigPath { get; } = Path.Combine(Path.GetTempPath(), "shepherd-tests", Guid.NewGuid().ToString("N"));
    public HostWorld World { get; }
    public string Log => log.ToString();

    public Host()
    {
        Console.SetOut(log);
        Console.SetError(log);
        World = HostWorld.Start(ConfigPath);
    }

    public void Dispose()
    {
        World.Stop();
        Console.SetOut(console);
        Console.SetError(errors);
        Directory.Delete(ConfigPath, true);
    }
}
