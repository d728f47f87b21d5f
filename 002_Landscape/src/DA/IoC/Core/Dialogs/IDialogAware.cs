namespace DA.IoC.Core.Dialogs;

/// <summary>
/// A view model that a dialog shown by ShowModal talks to.
/// </summary>
public interface IDialogAware
{
    /// <summary>
    /// Asked when the window is about to close; false keeps it open.
    /// </summary>
    bool CanCloseDialog();

    /// <summary>
    /// The dialog's answer, handed to ShowModal's caller; may be null.
    /// </summary>
    DialogResult OnDialogClosed();

    void OnDialogOpened(IParameters parameters);
}
