using Autofac;
using Microsoft.Extensions.Logging.Abstractions;
using TordaRen.Lifecycle;
using TordaRen.Lifecycle.Events;
using TordaRen.Lifecycle.Executors;
using Xunit;

namespace TordaRen.Tests.Lifecycle;

public class StepExecutorTests
{
    private sealed class Recorder
    {
        public List<string> Calls { get; } = [];
    }

    private sealed class Step(Recorder recorder, string name, int weight, bool fail = false)
        : IAfterInit, IAfterStartup, IBeforeShutdown
    {
        public int Weight => weight;

        private Task Run()
        {
            lock (recorder) recorder.Calls.Add(name);
            return fail ? Task.FromException(new InvalidOperationException(name)) : Task.CompletedTask;
        }

        public Task OnAfterInit() => Run();
        public Task OnAfterStartup() => Run();
        public Task OnBeforeShutdown() => Run();
    }

    private static IContainer Build(Recorder recorder, params Step[] steps)
    {
        var builder = new ContainerBuilder();
        builder.RegisterModule<LifecycleModule>();
        builder.RegisterInstance(NullLoggerFactory.Instance).As<Microsoft.Extensions.Logging.ILoggerFactory>();
        builder.RegisterGeneric(typeof(NullLogger<>)).As(typeof(Microsoft.Extensions.Logging.ILogger<>));
        foreach (var step in steps)
            builder.RegisterInstance(step).AsImplementedInterfaces();
        return builder.Build();
    }

    [Fact]
    public async Task Executors_resolved_from_the_module_run_handlers_in_descending_weight()
    {
        var recorder = new Recorder();
        using var container = Build(recorder, new Step(recorder, "low", 0), new Step(recorder, "high", 10), new Step(recorder, "mid", 5));

        await container.Resolve<AfterInitExecutor>().Execute();
        await container.Resolve<AfterStartupExecutor>().Execute();
        await container.Resolve<BeforeShutdownExecutor>().Execute();

        Assert.Equal(["high", "mid", "low", "high", "mid", "low", "high", "mid", "low"], recorder.Calls);
    }

    [Fact]
    public async Task A_failing_group_throws_and_skips_lower_weights_then_retries_only_the_failed_handler()
    {
        var recorder = new Recorder();
        using var container = Build(recorder, new Step(recorder, "ok", 10), new Step(recorder, "bad", 10, fail: true), new Step(recorder, "low", 0));
        var executor = container.Resolve<AfterInitExecutor>();

        var error = await Assert.ThrowsAsync<AggregateException>(executor.Execute);
        Assert.Single(error.InnerExceptions);
        Assert.DoesNotContain("low", recorder.Calls);

        recorder.Calls.Clear();
        await Assert.ThrowsAsync<AggregateException>(executor.Execute);
        Assert.Equal(["bad"], recorder.Calls);
    }
}
