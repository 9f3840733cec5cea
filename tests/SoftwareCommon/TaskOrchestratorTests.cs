/*
 * Tests the task orchestrator, which runs tasks and their prerequisites on a bounded number of
 * threads in priority and sequence order and keeps each task until its owners release it. Each
 * test task logs its name when it runs, so the shared queue's order is the run order. A gate event
 * keeps one task running while the test arranges the rest. Dispose opens the gate before disposing
 * the orchestrator and then the memory manager.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Diagnostics;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.TaskOrchestrator;

namespace Tests.SoftwareCommon;

public sealed class TaskOrchestratorTests : IDisposable
{
    internal sealed record TaskId(string Name) : BaseUniqueId;

    /// <summary>
    /// Records its start in the log, then gives what run returns; a result with data is kept in
    /// the memory manager, as a task's result has to be.
    /// </summary>
    internal sealed class TestTask(string name, ConcurrentQueue<string> log, Func<IImmutableList<DetailedTaskResult>, TaskResult>? run = null,
        params ITask[] prerequisites) : ITask
    {
        /// <summary>
        /// Id and SequenceId both default to a TaskId of the name, so each task is its own sequence
        /// unless SequenceId is set.
        /// </summary>
        public BaseUniqueId Id { get; } = new TaskId(name);
        public IImmutableList<ITask> Prerequisites { get; } = prerequisites.ToImmutableList();
        public BaseUniqueId SequenceId { get; init; } = new TaskId(name);
        public int SequenceIndex { get; init; }
        public Func<bool> CanRun { get; init; } = () => true;

        public bool CanExecute() => CanRun();

        public TaskResult Execute(IImmutableList<DetailedTaskResult> prerequisitesResults, int threadCount, MemoryManager memoryManager,
            CancellationToken cancellationToken)
        {
            log.Enqueue(name);
            // Without a run function the task just succeeds.
            var result = run?.Invoke(prerequisitesResults) ?? TaskResult.Success();
            if (result.Data != null)
            {
                // AllocateData alone leaves HasData false, as the memory manager tests show. The
                // later HasData check therefore depends on the orchestrator storing the returned
                // data under this id.
                memoryManager.AllocateData(Id, 8);
            }

            return result;
        }
    }

    /// <summary>
    /// A 1 GiB budget keeps eviction out of these tests.
    /// </summary>
    internal static MemoryManager CreateMemoryManager() => new(new NLogManager(TestEnvironment.NewDirectory()), 1L << 30, 0, 0);

    private readonly ConcurrentQueue<string> _log = new();
    private readonly MemoryManager _memoryManager = CreateMemoryManager();
    private readonly ManualResetEventSlim _gate = new();
    private TaskOrchestrator? _orchestrator;

    private TaskOrchestrator Orchestrator(int maxThreadCount) => _orchestrator = new TaskOrchestrator(_memoryManager, maxThreadCount);

    /// <summary>
    /// Keeps the orchestrator's thread busy until the gate opens.
    /// </summary>
    private TestTask GateTask() => new("gate", _log, _ => { _gate.Wait(5000); return TaskResult.Success(); });

    private TestTask Task(string name, Func<IImmutableList<DetailedTaskResult>, TaskResult>? run = null, params ITask[] prerequisites) =>
        new(name, _log, run, prerequisites);

    public void Dispose()
    {
        // Opening the gate first makes any gate task still waiting end at once, not after its
        // five-second timeout.
        _gate.Set();
        _orchestrator?.Dispose();
        _memoryManager.Dispose();
    }

    [Fact]
    public void PrerequisiteRunsFirstAndItsResultIsHandedOn()
    {
        var orchestrator = Orchestrator(2);
        var source = Task("source", _ => TaskResult.Success(41));
        // results[0] is the source's result: prerequisite results arrive in the order the
        // prerequisites were given.
        var sum = Task("sum", results => TaskResult.Success((int)results[0].Data! + 1), source);

        // Only sum is added; its prerequisite is found and run first.
        orchestrator.AddPendingTask(sum, "viewer", TaskPriority.High);

        var result = orchestrator.WaitForTask(sum.Id, 5000);
        Assert.NotNull(result);
        Assert.True(result.IsSuccessful);
        Assert.Equal(42, result.Data);
        Assert.Equal(["source", "sum"], _log);
    }

    [Fact]
    public void WithOneThreadHigherPriorityRunsFirst_AndUpdatePriorityMovesATask()
    {
        var orchestrator = Orchestrator(1);
        var tasks = new[] { GateTask(), Task("low1"), Task("low2"), Task("high") };

        orchestrator.AddPendingTask(tasks[0], "viewer", TaskPriority.High);
        orchestrator.AddPendingTask(tasks[1], "viewer", TaskPriority.Low);
        orchestrator.AddPendingTask(tasks[2], "viewer", TaskPriority.Low);
        orchestrator.AddPendingTask(tasks[3], "viewer", TaskPriority.High);
        // The gate task holds the single thread while the rest queue. High then runs, low2 raised
        // to Display runs next, and low1 runs last, so Display ranks below High and above Low.
        orchestrator.UpdatePriority(tasks[2].Id, "viewer", TaskPriority.Display);
        _gate.Set();

        Assert.All(tasks, task => Assert.NotNull(orchestrator.WaitForTask(task.Id, 5000)));
        Assert.Equal(["gate", "high", "low2", "low1"], _log);
    }

    [Fact]
    public void FailingTasksErrorIsInItsResultAndInItsParents()
    {
        var orchestrator = Orchestrator(2);
        var broken = Task("broken", _ => TaskResult.Failure("file missing"));
        var parent = Task("parent", null, broken);

        orchestrator.AddPendingTask(parent, "viewer", TaskPriority.High);

        var result = orchestrator.WaitForTask(parent.Id, 5000);
        Assert.NotNull(result);
        Assert.False(result.IsSuccessful);
        // The parent never runs, and its message ends with the child's text after "failed.".
        Assert.EndsWith("failed. file missing", result.ErrorMessage);
        Assert.Equal(["broken"], _log);

        // A task that throws fails the same way.
        var throwing = Task("throwing", _ => throw new IOException("disk gone"));
        orchestrator.AddPendingTask(throwing, "viewer", TaskPriority.High);
        // A thrown exception's message becomes the error message unchanged.
        Assert.Equal("disk gone", orchestrator.WaitForTask(throwing.Id, 5000)?.ErrorMessage);
    }

    [Fact]
    public void WaiterOfAReleasedTaskWakesWithoutAResult()
    {
        var orchestrator = Orchestrator(2);
        var gate = GateTask();
        orchestrator.AddPendingTask(gate, "viewer", TaskPriority.High);
        // The release comes from another thread after 200 ms, and the waiter must wake with null
        // well before its 5-second timeout.
        new Thread(() => { Thread.Sleep(200); orchestrator.ReleaseTask(gate.Id, "viewer"); }).Start();
        var waited = Stopwatch.StartNew();

        Assert.Null(orchestrator.WaitForTask(gate.Id, 5000));
        Assert.True(waited.ElapsedMilliseconds < 4000);
    }

    [Fact]
    public void PrerequisiteGetsAnOwnerOfItsOwnThroughUpdatePriority()
    {
        var orchestrator = Orchestrator(2);
        var source = Task("source", _ => { _gate.Wait(5000); return TaskResult.Success(41); });
        var sum = Task("sum", null, source);
        orchestrator.AddPendingTask(sum, "viewer", TaskPriority.Low);

        // The viewer owns only sum. Naming exporter here gives source an owner of its own, so its
        // result of 41 is still there after sum completes.
        orchestrator.UpdatePriority(source.Id, "exporter", TaskPriority.High);
        _gate.Set();

        Assert.NotNull(orchestrator.WaitForTask(sum.Id, 5000));
        Assert.Equal(41, orchestrator.WaitForTask(source.Id, 5000)?.Data);
    }

    [Fact]
    public void WaitForAnyTasksReturnsTheOwnersCompletedTasks_AndReleaseTaskDropsTaskAndData()
    {
        var orchestrator = Orchestrator(2);
        var load = Task("load", _ => { _gate.Wait(5000); return TaskResult.Success("pixels"); });
        orchestrator.AddPendingTask(load, "viewer", TaskPriority.High);

        // While the gate is closed nothing is complete, so a 100 ms wait returns false.
        Assert.False(orchestrator.WaitForAnyTasks("viewer", out _, 100));
        _gate.Set();
        Assert.True(orchestrator.WaitForAnyTasks("viewer", out var completed, 5000));
        // The completed ids belong to this owner's tasks, and the returned data is stored under
        // the task's id.
        Assert.Equal([load.Id], completed!);
        Assert.True(_memoryManager.HasData(load.Id));

        // Releasing the only owner removes both the result and the stored data. Waiting on the now
        // unknown id throws instead of returning null.
        orchestrator.ReleaseTask(load.Id, "viewer");

        Assert.Null(orchestrator.GetTaskResult(load.Id));
        Assert.False(_memoryManager.HasData(load.Id));
        Assert.Throws<InvalidOperationException>(() => orchestrator.WaitForTask(load.Id, 0));
    }

    [Fact]
    public void SequenceWaitsBehindItsFirstTaskAndRunsInIndexOrderOnceItCanExecute()
    {
        var orchestrator = Orchestrator(1);
        var canStart = false;
        var sequence = new TaskId("frames");
        // The three tasks share one sequence. Only frame0 is held by CanRun until canStart; the
        // others can always run.
        var frames = Enumerable.Range(0, 3)
            .Select(i => new TestTask($"frame{i}", _log) { SequenceId = sequence, SequenceIndex = i, CanRun = () => i > 0 || canStart })
            .ToArray();

        foreach (var frame in frames)
        {
            orchestrator.AddPendingTask(frame, "viewer", TaskPriority.Display);
        }

        // After 200 ms nothing has run: the later frames wait behind frame0 even though they could
        // execute.
        Thread.Sleep(200);
        Assert.Empty(_log);

        // Once frame0 can start, the frames run in index order on the single thread.
        canStart = true;
        Assert.All(frames, frame => Assert.NotNull(orchestrator.WaitForTask(frame.Id, 5000)));
        Assert.Equal(["frame0", "frame1", "frame2"], _log);
    }
}
