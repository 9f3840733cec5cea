/*
 * A WPF items control that shows a labelled drop-down of check boxes for picking several entries
 * from ItemsSource, plus extra CustomComboBoxItem entries declared as its content. Clicking a
 * source item's check box builds a new SelectedItems list, ordered as in ItemsSource, and Shift or
 * Ctrl with a click adds or removes the whole range back to the previously clicked item. Custom
 * items are selected through their IsSelected flag, and their SelectionChanged event rebuilds
 * SelectedCustomItems. While the toggle button is checked the control holds mouse capture, so a
 * left press on the control unchecks the toggle.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;

namespace SoftwareCommon.UI.LabelMultiSelectionComboBox;

[ContentProperty("CustomItems")]
public partial class LabelMultiSelectionComboBox : ItemsControl
{
    public static readonly string NoSelectionLabel = "None";
    public static readonly string SelectAllLabel = "All";

    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(LabelMultiSelectionComboBox));

    public static readonly DependencyProperty LabelWidthProperty =
        DependencyProperty.Register(nameof(LabelWidth), typeof(int), typeof(LabelMultiSelectionComboBox));

    public static readonly DependencyProperty InputHeightProperty =
        DependencyProperty.Register(nameof(InputHeight), typeof(int), typeof(LabelMultiSelectionComboBox));

    /// <summary>
    /// Every change goes through a brand-new list. WPF compares the old and new values by
    /// reference, so adding to the existing list in place would neither fire the callback nor
    /// update bindings.
    /// </summary>
    public static readonly DependencyProperty SelectedItemsProperty =
        DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(LabelMultiSelectionComboBox),
            new PropertyMetadata(SelectedItemsChangedCallback));

    public static readonly DependencyProperty SelectAllProperty =
        DependencyProperty.Register(nameof(SelectAll), typeof(bool), typeof(LabelMultiSelectionComboBox));

    public static readonly DependencyProperty SummarySeparatorProperty =
        DependencyProperty.Register(nameof(SummarySeparator), typeof(string), typeof(LabelMultiSelectionComboBox),
            new PropertyMetadata(", "));

    /// <summary>
    /// The default is a third of the primary screen height, read once when the type is initialized.
    /// </summary>
    public static readonly DependencyProperty MaxDropDownHeightProperty =
        DependencyProperty.Register(nameof(MaxDropDownHeight), typeof(double), typeof(LabelMultiSelectionComboBox),
            new PropertyMetadata(SystemParameters.PrimaryScreenHeight / 3));

    public static readonly DependencyProperty CustomItemsProperty =
        DependencyProperty.Register(nameof(CustomItems),
            typeof(ObservableCollection<CustomComboBoxItem>), typeof(LabelMultiSelectionComboBox));

    public static readonly DependencyProperty SelectedCustomItemsProperty =
        DependencyProperty.Register(nameof(SelectedCustomItems),
            typeof(List<CustomComboBoxItem>), typeof(LabelMultiSelectionComboBox));

    private object _dataContext;
    /// <summary>
    /// This is the anchor for Shift and Ctrl range clicks. It is reset to null when the drop-down
    /// opens, so IndexOf gives -1 and the first click after opening never acts on a range.
    /// </summary>
    private object _previousSelected;

    public LabelMultiSelectionComboBox()
    {
        MouseLeftButtonDown += LabelMultiSelectionComboBox_MouseLeftButtonDown;
        // Each instance gets its own empty lists here, not a shared metadata default. Setting
        // CustomItems through its setter also attaches the collection-changed handler that content
        // items rely on.
        SelectedItems = new List<object>();
        CustomItems = new ObservableCollection<CustomComboBoxItem>();
        SelectedCustomItems = new List<CustomComboBoxItem>();
        InitializeComponent();
    }

    public string Label
    {
        get => (string)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }

    public int LabelWidth
    {
        get => (int)GetValue(LabelWidthProperty);
        set => SetValue(LabelWidthProperty, value);
    }

    public int InputHeight
    {
        get => (int)GetValue(InputHeightProperty);
        set => SetValue(InputHeightProperty, value);
    }

    public IList SelectedItems
    {
        get => (IList)GetValue(SelectedItemsProperty);
        set => SetValue(SelectedItemsProperty, value);
    }

    public bool SelectAll
    {
        get => (bool)GetValue(SelectAllProperty);
        set => SetValue(SelectAllProperty, value);
    }

    public string SummarySeparator
    {
        get => (string)GetValue(SummarySeparatorProperty);
        set => SetValue(SummarySeparatorProperty, value);
    }

    public double MaxDropDownHeight
    {
        get => (double)GetValue(MaxDropDownHeightProperty);
        set => SetValue(MaxDropDownHeightProperty, value);
    }

    public ObservableCollection<CustomComboBoxItem> CustomItems
    {
        get => (ObservableCollection<CustomComboBoxItem>)GetValue(CustomItemsProperty);
        set
        {
            // WPF bindings and styles write the dependency property directly and skip this setter.
            // When the setter does run, it moves the handler from the old collection to the new
            // one. It then replays a Replace event with the new collection's items as NewItems and
            // the old ones as OldItems, so each item's binding and subscription is moved too.
            var oldItems = CustomItems ?? new ObservableCollection<CustomComboBoxItem>();
            if (CustomItems != null) CustomItems.CollectionChanged -= CustomItems_CollectionChanged;
            SetValue(CustomItemsProperty, value);
            if (CustomItems != null) CustomItems.CollectionChanged += CustomItems_CollectionChanged;
            var newItems = CustomItems ?? new ObservableCollection<CustomComboBoxItem>();
            CustomItems_CollectionChanged(CustomItems,
                new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Replace, newItems, oldItems));
        }
    }

    public List<CustomComboBoxItem> SelectedCustomItems
    {
        get => (List<CustomComboBoxItem>)GetValue(SelectedCustomItemsProperty);
        private set => SetValue(SelectedCustomItemsProperty, value);
    }

    private void ToggleButton_OnChecked(object sender, RoutedEventArgs e)
    {
        // Capturing the subtree lets presses outside the control still arrive here, while elements
        // inside it keep receiving their own input.
        Mouse.Capture(this, CaptureMode.SubTree);
        _previousSelected = null;
    }

    private void ToggleButton_OnUnchecked(object sender, RoutedEventArgs e)
    {
        if (Mouse.Captured == this) Mouse.Capture(null);
    }

    private void LabelMultiSelectionComboBox_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Every left press that reaches the control is marked handled. Unchecking the toggle then
        // releases the capture in ToggleButton_OnUnchecked.
        e.Handled = true;
        var toggleButton = Template.FindName("ToggleButton", this) as ToggleButton;
        if (Mouse.Captured == this && sender == this) toggleButton.IsChecked = false;
    }

    private static void SelectedItemsChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var itemsControl = d as LabelMultiSelectionComboBox;
        itemsControl.OnSelectedItemsChanged();
    }

    private void OnSelectedItemsChanged()
    {
        _dataContext = DataContext;
    }

    private void ItemCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        // Clicks that bubble up from elements nested in the check box are ignored.
        if (sender != e.OriginalSource) return;
        e.Handled = true;
        var model = (sender as CheckBox).DataContext;
        var itemsSource = ItemsSource.Cast<object>().ToList();
        var copy = SelectedItems.Cast<object>().ToList();
        if (!copy.Contains(model))
            copy.Add(model);
        else
            copy.Remove(model);

        // Example: ItemsSource is [A,B,C,D,E], the previous click was B, and D is clicked. With
        // Shift, D is toggled and then B, C and D are added, with duplicates removed by SortItems.
        // With Ctrl, B, C and D are removed, including D if it was just added. The test checks for
        // an exact match, so pressing Shift and Ctrl together does neither.
        var index = itemsSource.IndexOf(model);
        var previousIndex = itemsSource.IndexOf(_previousSelected);
        if (index != -1 && previousIndex != -1)
        {
            var start = Math.Min(index, previousIndex);
            var end = Math.Max(index, previousIndex);
            var count = end - start + 1;
            if (Keyboard.Modifiers == ModifierKeys.Shift)
                copy.AddRange(itemsSource.GetRange(start, count));
            else if (Keyboard.Modifiers == ModifierKeys.Control)
                for (var i = start; i <= end; i++)
                    copy.Remove(itemsSource[i]);
        }

        SelectedItems = SortItems(copy, itemsSource);
        _previousSelected = model;
    }

    private void CustomItemCheckBox_OnClick(object sender, RoutedEventArgs e)
    {
        if (sender != e.OriginalSource) return;
        e.Handled = true;
        var model = (sender as CheckBox).DataContext as CustomComboBoxItem;
        // Only the flag is flipped here. The list itself is updated in CustomItem_SelectionChanged
        // when the item raises SelectionChanged.
        if (!SelectedCustomItems.ToList().Contains(model))
            model.IsSelected = true;
        else
            model.IsSelected = false;
    }

    private void CustomItem_SelectionChanged(object sender, EventArgs e)
    {
        var item = sender as CustomComboBoxItem;
        var copy = SelectedCustomItems.ToList();
        if (item.IsSelected)
            copy.Add(item);
        else
            copy.Remove(item);
        // A repeated Add can leave a duplicate, which SortItems collapses.
        SelectedCustomItems = SortItems(copy, CustomItems).Cast<CustomComboBoxItem>().ToList();
    }

    private static IList SortItems(IList items, IList itemsSource)
    {
        // The source list is built once, when the IndexOf method group is created. Items missing
        // from the source get -1 and sort first. Distinct keeps the first occurrence of each item.
        // Example: with [C,A,C] over source [A,B,C], the result is [A,C].
        return items.Cast<object>()
            .OrderBy(itemsSource.Cast<object>().ToList().IndexOf)
            .Distinct().ToList();
    }

    private void ClearButton_OnMouseDown(object sender, MouseButtonEventArgs e)
    {
        e.Handled = true;
        SelectedItems = new List<object>();
        // Clearing an item's flag fires CustomItem_SelectionChanged, which replaces
        // SelectedCustomItems rather than changing it. So the list being enumerated here is never
        // modified during the loop.
        foreach (var item in SelectedCustomItems) item.IsSelected = false;
        SelectedCustomItems = new List<CustomComboBoxItem>();
        SelectAll = false;
    }

    private void CustomItems_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.OldItems != null)
            foreach (CustomComboBoxItem item in e.OldItems)
            {
                BindingOperations.ClearBinding(item, DataContextProperty);
                item.SelectionChanged -= CustomItem_SelectionChanged;
            }

        if (e.NewItems != null)
            foreach (CustomComboBoxItem item in e.NewItems)
            {
                // The item's DataContext is bound to the control's, so bindings declared on custom
                // items resolve against the same data as the control. Removed items lose this
                // binding and their handler above.
                item.SetBinding(DataContextProperty, new Binding("DataContext") { Source = this });
                item.SelectionChanged += CustomItem_SelectionChanged;
            }
    }
}
