namespace DA.IoC.Core.Dialogs;

public interface IParameters
{
    /// <summary>
    /// The first value that is a T, else default.
    /// </summary>
    T GetValue<T>();

    /// <summary>
    /// The value added under the key if it is a T, else default.
    /// </summary>
    T GetValue<T>(string key);

    /// <summary>
    /// Adds a value with no key.
    /// </summary>
    void Add(object value);
}
