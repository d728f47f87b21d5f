/*
 * Dialog values kept in the order added, each with an optional key. Duplicates stay, and every
 * lookup returns the first match.
 */
using System.Collections.Generic;
using System.Linq;

namespace DA.IoC.Core.Dialogs;

public class DialogParameters : IParameters
{
    private readonly List<(string key, object value)> values = new List<(string, object)>();

    public DialogParameters() { }

    public DialogParameters((string key, object value)[] values) => this.values.AddRange(values);

    public T GetValue<T>() => values.Select(x => x.value).OfType<T>().FirstOrDefault();

    /// <summary>
    /// An unknown key yields the default tuple, whose null value fails the T test.
    /// </summary>
    public T GetValue<T>(string key) => values.FirstOrDefault(x => x.key == key).value is T value ? value : default;

    public void Add(object value) => values.Add((null, value));
}
