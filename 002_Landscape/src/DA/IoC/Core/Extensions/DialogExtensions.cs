using System;
using System.Windows;
using DA.IoC.Core.Dialogs;
using DA.WPF;
using Microsoft.Extensions.DependencyInjection;

namespace DA.IoC.Core.Extensions;

public static class DialogExtensions
{
    /// <summary>
    /// Registers a dialog window and its view model, both transient, paired for ShowModal.
    /// </summary>
    public static IServiceCollection AddDialog<TView, TViewModel>(this IServiceCollection services)
        where TView : Window where TViewModel : class, IDialogAware
        => services.AddTransient<TView>().AddKeyedTransient<IDialogAware, TViewModel>(typeof(TView));

    /// <summary>
    /// Shows the dialog registered by AddDialog as a modal window with its view model as DataContext, and returns
    /// the view model's answer (may be null). With no owner given, assignOwner makes the host's main window the owner.
    /// </summary>
    public static DialogResult ShowModal<TView>(this IServiceProvider provider, IParameters parameters, Window owner = null,
        bool assignOwner = true) where TView : Window
    {
        var view = provider.GetRequiredService<TView>();
        var viewModel = provider.GetRequiredKeyedService<IDialogAware>(typeof(TView));
        view.DataContext = viewModel;
        if (owner != null)
            view.Owner = owner;
        else if (assignOwner)
            view.AssignCurrentProcessAsOwner();
        view.Closing += (s, e) => e.Cancel |= !viewModel.CanCloseDialog();
        viewModel.OnDialogOpened(parameters);
        view.ShowDialog();
        return viewModel.OnDialogClosed();
    }
}
