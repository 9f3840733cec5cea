/*
 * Runs small task sets through a TaskRunner built on a real task orchestrator and memory manager,
 * then checks the runner's counters and error. Run builds the services, starts the runner, waits
 * for it to finish and then hands it to each test's check. The tests reuse TestTask and
 * CreateMemoryManager from TaskOrchestratorTests.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Services.TaskOrchestrator;
using TestTask = Tests.SoftwareCommon.TaskOrchestratorTests.TestTask;

namespace Tests.SoftwareCommon;

public class TaskRunnerTests
{
    /// <summary>
    /// The using declarations dispose the runner, orchestrator and memory manager when Run returns,
    /// so check must read everything it needs inside the callback.
    /// </summary>
    private static void Run(IImmutableList<ITask> tasks, Action<TaskRunner> check)
    {
        using var memoryManager = TaskOrchestratorTests.CreateMemoryManager();
        using var orchestrator = new TaskOrchestrator(memoryManager, 2);
        var services = new AppServices(new PathManager("Tests", new Version(1, 0, 0)), new FileSettingsManager(), null!,
            new NLogManager(TestEnvironment.NewDirectory()), new SimplePermissionManager(false), memoryManager, orchestrator);
        using var runner = new TaskRunner("export", tasks, services, TaskPriority.Background);

        runner.Start();

        // Check runs only if the runner reports completion within the 5000 limit, so a hang fails
        // here rather than inside check.
        Assert.True(runner.WaitForCompletion(5000));
        check(runner);
    }

    [Fact]
    public void TaskSetRunsToCompletion()
    {
        var log = new ConcurrentQueue<string>();
        var source = new TestTask("source", log, _ => TaskResult.Success(1));
        // first receives source as an extra argument, while second is built on its own.
        ITask[] tasks = [source, new TestTask("first", log, null, source), new TestTask("second", log)];

        Run([.. tasks], runner =>
        {
            Assert.Equal(3, runner.CompletedTaskCount);
            Assert.Equal(runner.TaskCount, runner.CompletedTaskCount);
            Assert.Null(runner.Error);
            // One log entry per task, so all three ran.
            Assert.Equal(3, log.Count);
        });
    }

    [Fact]
    public void TaskSetStopsAtAFailingTaskWithItsError()
    {
        var log = new ConcurrentQueue<string>();
        var broken = new TestTask("broken", log, _ => TaskResult.Failure("disk full"));

        Run([broken, new TestTask("after", log, null, broken)], runner =>
        {
            Assert.Contains("disk full", runner.Error);
            // after receives broken, and the failure leaves at least one task uncompleted.
            Assert.True(runner.CompletedTaskCount < runner.TaskCount);
        });
    }
}
