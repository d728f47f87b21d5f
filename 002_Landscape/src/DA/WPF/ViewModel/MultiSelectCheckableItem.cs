namespace DA.WPF.ViewModel;

/// <summary>
/// An item of a list where several rows can be selected and each has a check box.
/// </summary>
public class MultiSelectCheckableItem<T> : BaseViewModel
{
    private bool isChecked;
    private bool isSelected;

    public MultiSelectCheckableItem(T value, string displayName)
    {
        Value = value;
        DisplayName = displayName;
    }

    public T Value { get; }

    public string DisplayName { get; }

    public bool IsChecked { get => isChecked; set { isChecked = value; OnPropertyChanged(); } }

    public bool IsSelected { get => isSelected; set { isSelected = value; OnPropertyChanged(); } }
}
