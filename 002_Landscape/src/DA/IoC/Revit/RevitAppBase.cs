using System;
using System.Collections.Generic;
using Autodesk.Revit.UI;
using Microsoft.Extensions.DependencyInjection;

namespace DA.IoC.Revit;

/// <summary>
/// The add-in's app for one Revit session: one service container, built by <see cref="RevitAppBootStrapper{TApp}"/>,
/// and the scopes the commands open on it.
/// </summary>
public abstract class RevitAppBase
{
    private readonly List<IServiceScope> scopes = new List<IServiceScope>();
    private ServiceProvider root;

    public UIApplication UIApplication { get; private set; }

    /// <summary>
    /// The provider of the innermost open scope, else the root provider.
    /// </summary>
    public IServiceProvider ActiveServiceProvider => scopes.Count > 0 ? scopes[scopes.Count - 1].ServiceProvider : root;

    /// <summary>
    /// Opens a scope and makes it active; disposing it closes the scope and makes the previous provider active again.
    /// </summary>
    public IDisposable NewScope()
    {
        var scope = root.CreateScope();
        scopes.Add(scope);
        return new ScopeCloser(this, scope);
    }

    /// <summary>
    /// Registers the UIApplication as a singleton, then the app's services, then its views.
    /// </summary>
    internal void Init(UIApplication uiApplication)
    {
        UIApplication = uiApplication;
        var services = new ServiceCollection();
        services.AddSingleton(uiApplication);
        ConfigureServices(services);
        RegisterViews(services);
        root = services.BuildServiceProvider();
    }

    protected abstract void ConfigureServices(IServiceCollection services);

    /// <summary>
    /// Registrations that name WPF types, kept apart because WPF can't load everywhere (e.g. under Mono).
    /// </summary>
    protected virtual void RegisterViews(IServiceCollection services) { }

    private sealed class ScopeCloser(RevitAppBase app, IServiceScope scope) : IDisposable
    {
        public void Dispose()
        {
            if (app.scopes.Remove(scope))
                scope.Dispose();
        }
    }
}
