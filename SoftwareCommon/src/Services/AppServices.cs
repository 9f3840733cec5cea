/*
 * Bundles the app-wide services into one object filled by its primary constructor, so a consumer
 * such as a view model can take a single dependency and reach the path, settings, prompt, log,
 * permission, memory and task services through it.
 */
using SoftwareCommon.Services.LogManager;
using SoftwareCommon.Services.MemoryManager;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.PermissionManager;
using SoftwareCommon.Services.Prompt;
using SoftwareCommon.Services.SettingsManager;
using SoftwareCommon.Services.TaskOrchestrator;

namespace SoftwareCommon.Services;

public class AppServices(IPathManager pathManager, ISettingsManager settingsManager, IPromptService promptService,
    ILogManager logManager, IPermissionManager permissionManager, MemoryManager.MemoryManager memoryManager, TaskOrchestrator.TaskOrchestrator taskOrchestrator)
{
    /// <summary>
    /// Only PathManager has an init accessor, so an object initializer can replace the value passed
    /// to the constructor; the other properties stay fixed once the object is built.
    /// </summary>
    public IPathManager PathManager { get; init; } = pathManager;
    public ISettingsManager SettingsManager { get; } = settingsManager;
    public IPromptService PromptService { get; } = promptService;
    public ILogManager LogManager { get; } = logManager;
    public IPermissionManager PermissionManager { get; } = permissionManager;
    public MemoryManager.MemoryManager MemoryManager { get; } = memoryManager;
    public TaskOrchestrator.TaskOrchestrator TaskOrchestrator { get; } = taskOrchestrator;
}
