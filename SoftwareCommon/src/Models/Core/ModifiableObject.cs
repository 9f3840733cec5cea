namespace SoftwareCommon.Models.Core;

/// <summary>
/// Base of models whose properties are read and written under ObjectLock. Every change of a
/// property value raises ModifiedVersion by one; setting the value it already holds does not.
/// </summary>
public abstract class ModifiableObject : ILockableModifiable
{
    private int _modifiedVersion;

    public object ObjectLock { get; } = new();

    public int ModifiedVersion => Volatile.Read(ref _modifiedVersion);

    public ILockableModifiable? Owner { get; init; }

    ILockableModifiable ILockableModifiable.Owner => Owner!;

    ILockable ILockable.Owner => Owner!;

    IModifiable IModifiable.Owner => Owner!;

    protected T GetProperty<T>(ref T field)
    {
        lock (ObjectLock)
        {
            return field;
        }
    }

    protected void SetProperty<T>(ref T field, T value)
    {
        lock (ObjectLock)
        {
            if (EqualityComparer<T>.Default.Equals(field, value))
            {
                return;
            }

            field = value;
            Interlocked.Increment(ref _modifiedVersion);
        }
    }
}
