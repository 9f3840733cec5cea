/*
 * Exposes the tasks that an implementer offers as an immutable list.
 */
using System.Collections.Immutable;
using SoftwareCommon.Models.Tasks;

namespace SoftwareCommon.Services.TaskOrchestrator;

public interface ITaskProvider
{
    IImmutableList<ITask> Tasks{ get; }
}
