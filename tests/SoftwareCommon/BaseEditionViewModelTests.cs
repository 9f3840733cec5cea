/*
 * Checks that an edition view model raises PropertyChanged only when its model was modified since
 * the last Update. A small Counter model routes its one property through the base class's
 * GetProperty and SetProperty, and the test collects every announced name.
 */
using SoftwareCommon.Models.Core;
using SoftwareCommon.UI.Core;

namespace Tests.SoftwareCommon;

public class BaseEditionViewModelTests
{
    private sealed class Counter : ModifiableObject
    {
        private int _value;

        public int Value
        {
            get => GetProperty(ref _value);
            set => SetProperty(ref _value, value);
        }
    }

    private sealed class CounterViewModel(Counter model) : BaseEditionViewModel<Counter>(model)
    {
        public int Value => Model.Value;
    }

    [Fact]
    public void UpdateAnnouncesOnlyAfterTheModelChanged()
    {
        var model = new Counter();
        var viewModel = new CounterViewModel(model);
        var announced = new List<string?>();
        viewModel.PropertyChanged += (_, e) => announced.Add(e.PropertyName);

        viewModel.Update();
        Assert.Empty(announced);

        model.Value = 3;
        viewModel.Update();
        viewModel.Update();
        // A single empty name is the usual all-properties announcement. The second Update adds
        // nothing because the model has not changed since the first.
        Assert.Equal([string.Empty], announced);

        // Setting the value it already holds is no modification.
        model.Value = 3;
        viewModel.Update();
        Assert.Single(announced);
        Assert.Equal(1, model.ModifiedVersion);
    }
}
