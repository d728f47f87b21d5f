namespace DA.WPF;

/// <summary>
/// A key and a value that tell bindings when they change; saved as JSON with the settings that hold it.
/// </summary>
public class MyPairWPF<TKey, TValue> : BaseViewModel
{
    private TKey key;
    private TValue value;

    public MyPairWPF() { }

    public MyPairWPF(TKey key, TValue value)
    {
        this.key = key;
        this.value = value;
    }

    public TKey Key { get => key; set { key = value; OnPropertyChanged(); } }

    public TValue Value { get => this.value; set { this.value = value; OnPropertyChanged(); } }
}
