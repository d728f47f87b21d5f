namespace DA.IoC.Core.Dialogs;

public class DialogResult
{
    public bool? Result { get; set; }

    public IParameters Parameters { get; set; }

    /// <summary>
    /// A result with Result true and the values as parameters.
    /// </summary>
    public static DialogResult OK(params object[] values)
    {
        var result = new DialogResult { Result = true, Parameters = new DialogParameters() };
        foreach (var value in values)
            result.Parameters.Add(value);
        return result;
    }
}
