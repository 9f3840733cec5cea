/*
 * Checks the value types and helpers shared across the program against the exact results they
 * promise: folder paths built from a name and version, the ordering of task execution times, JSON
 * text for vectors, equality and hash codes of collections and keys, and values of a quadratic
 * surface. No test shares state with another.
 */
using System.Collections.Immutable;
using System.Text.Json;
using SoftwareCommon.Models.Core;
using SoftwareCommon.Models.Math;
using SoftwareCommon.Models.Tasks;
using SoftwareCommon.Services.PathManager;
using SoftwareCommon.Services.TaskOrchestrator.Models;

namespace Tests.SoftwareCommon;

public class ModelTests
{
    [Fact]
    public void PathsSitUnderTheCompanyAndVersionedApplicationFolders()
    {
        var paths = new PathManager("Image Viewer", new Version(1, 2, 3, 4));
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Alrinor Microsystems", "Image Viewer 1.2.3");

        Assert.Equal(appData, paths.AppDataDirectory);
        Assert.Equal(Path.Combine(appData, "Logs"), paths.AppLogsDirectory);
        Assert.Equal(Path.Combine(appData, "Settings"), paths.AppSettingsDirectory);
        Assert.EndsWith(Path.Combine("Alrinor Microsystems", "Image Viewer 1.2.3"), paths.LocalAppDataDirectory);
    }

    [Fact]
    public void ExecutionTimesOrderByPriorityThenPath()
    {
        var high = new TaskExecutionTime(TaskPriority.High, 9);
        var lowFirst = new TaskExecutionTime(TaskPriority.Low, 3);
        var lowSecond = new TaskExecutionTime(TaskPriority.Low, 5);
        // A child time keeps its parent's priority and appends its own component to the parent's
        // path, giving 5 then 2.
        var child = new TaskExecutionTime(lowSecond, 2);

        Assert.Equal([5, 2], child.TimeComponents);
        Assert.Equal(TaskPriority.Low, child.Priority);
        // Priority comes first, High before Low; then paths compare component by component. A
        // missing component counts as later than any present one, so 5,2 comes before 5, and a Low
        // time with no path comes last.
        Assert.Equal([high, lowFirst, child, lowSecond, new TaskExecutionTime(TaskPriority.Low)],
            new[] { lowSecond, new TaskExecutionTime(TaskPriority.Low), child, high, lowFirst }.Order());
        // Every time, even at priority None, compares earlier than null.
        Assert.True(new TaskExecutionTime(TaskPriority.None) < null);
        // Siblings under one parent order by their own component, so 5,1 comes before 5,2.
        Assert.True(new TaskExecutionTime(lowSecond, 1) < child);
        // WithPriority keeps the path and changes only the priority, so High at 5 sorts before
        // High at 9.
        Assert.Equal(new TaskExecutionTime(TaskPriority.High, 5), lowSecond.WithPriority(TaskPriority.High));
        Assert.True(lowSecond.WithPriority(TaskPriority.High) < high);
    }

    [Fact]
    public void VectorsAreStoredAsNumberArraysAndOtherArraysAreRejected()
    {
        // Vectors become bare JSON number arrays, so -2.0 is written as -2. Vector3ND writes its
        // empty components as null.
        Assert.Equal("[1.5,-2]", JsonSerializer.Serialize(new Vector2D(1.5, -2)));
        Assert.Equal(new Vector2D(1.5, -2), JsonSerializer.Deserialize<Vector2D>("[1.5,-2]"));
        Assert.Equal("[3,-4]", JsonSerializer.Serialize(new Vector2I(3, -4)));
        Assert.Equal(new Vector2I(3, -4), JsonSerializer.Deserialize<Vector2I>("[3,-4]"));
        Assert.Equal("[1,null,3]", JsonSerializer.Serialize(new Vector3ND(1, null, 3)));
        Assert.Equal(new Vector3ND(null, 2, null), JsonSerializer.Deserialize<Vector3ND>("[null,2,null]"));

        // Reading is strict. The array length must match the dimension, the null literal is
        // refused, and the integer vector refuses a fractional number.
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Vector2D>("[1,2,3]"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Vector2D>("null"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Vector2I>("[1]"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Vector2I>("[1.5,2]"));
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<Vector3ND>("[1,2]"));
    }

    [Fact]
    public void ImmutableEquatableCollectionsCompareByContents()
    {
        // Implicit conversions let an ordinary immutable list or dictionary be assigned directly.
        ImmutableEquatableList<int> list = ImmutableList.Create(1, 2, 3);
        // Lists compare element by element in order, so 3,2,1 differs, and equal lists give equal
        // hash codes.
        Assert.True(list == new ImmutableEquatableList<int>([1, 2, 3]));
        Assert.Equal(list.GetHashCode(), new ImmutableEquatableList<int>([1, 2, 3]).GetHashCode());
        Assert.True(list != new ImmutableEquatableList<int>([3, 2, 1]));
        Assert.False(list.Equals(null));

        ImmutableEquatableDictionary<string, int> dictionary = new Dictionary<string, int> { ["a"] = 1, ["b"] = 2 };
        // Dictionaries compare as sets of pairs whatever the insertion order. A changed value, a
        // changed key or a missing entry each make them unequal.
        var reordered = new ImmutableEquatableDictionary<string, int>([new("b", 2), new("a", 1)]);
        Assert.True(dictionary == reordered);
        Assert.Equal(dictionary.GetHashCode(), reordered.GetHashCode());
        Assert.True(dictionary != new ImmutableEquatableDictionary<string, int>([new("a", 1), new("b", 3)]));
        Assert.True(dictionary != new ImmutableEquatableDictionary<string, int>([new("a", 1), new("c", 2)]));
        Assert.True(dictionary != new ImmutableEquatableDictionary<string, int>([new("a", 1)]));
        // A dictionary built from null is accepted and hashes to 0, and two null references are
        // equal under the operator.
        Assert.Equal(0, new ImmutableEquatableDictionary<string, int>(null).GetHashCode());
        Assert.True((ImmutableEquatableDictionary<string, int>?)null == null);
    }

    [Fact]
    public void NullableKeyLetsNullBeADictionaryKey()
    {
        // Dictionary rejects a null key outright, so the wrapper carries null instead. Implicit
        // conversion from the raw value lets the indexer take plain strings and null.
        var owners = new Dictionary<NullableKey<string>, int> { [null!] = 1, ["task"] = 2 };

        Assert.Equal(1, owners[new NullableKey<string>(null!)]);
        Assert.Equal(2, owners["task"]);
        // A null key hashes to 0 while a wrapped int 0 does not, which keeps null apart from a
        // zero value.
        Assert.Equal(0, new NullableKey<string>(null!).GetHashCode());
        Assert.NotEqual(0, new NullableKey<int>(0).GetHashCode());
        // Equals accepts the raw value: a null key equals null, and a wrapped string equals the
        // same string. A value of another type is unequal.
        Assert.True(new NullableKey<string>(null!).Equals(null));
        Assert.False(new NullableKey<string>("task").Equals(null));
        Assert.True(new NullableKey<string>("task").Equals("task"));
        Assert.False(new NullableKey<string>("task").Equals(5));
        Assert.Equal("NULL", new NullableKey<string>(null!).ToString());
    }

    [Fact]
    public void QuadSurfaceEvaluatesAndScales()
    {
        var surface = new Quad2D(1, 2, 3, 4, 5, 6);

        // The coefficients multiply 1, x, y, xy, x squared and y squared. At x 2, y 3 the terms
        // are 1, 2, 3, 6, 4 and 9, so the value is 1+4+9+24+20+54 = 112.
        Assert.Equal(1 + 2 * 2 + 3 * 3 + 4 * 6 + 5 * 4 + 6 * 9, surface.Evaluate(2, 3));
        // Scaling by (0.5, 4) gives a surface whose value at (2, 3) equals the original's at (1,
        // 12).
        Assert.Equal(surface.Evaluate(2 * 0.5, 3 * 4), surface.Scale(new Vector2D(0.5, 4)).Evaluate(2, 3));
        // A surface with only a constant term is flat; one with the other terms nonzero is not.
        Assert.False(surface.IsFlat());
        Assert.True(new Quad2D(7, 0, 0, 0, 0, 0).IsFlat());
    }
}
