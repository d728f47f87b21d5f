using DA.Common.SavedSettings;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using Landscape.Contours.IUpdaters;
using Landscape.Contours.Services;
using Landscape.DrapeFamily.Models;
using Landscape.DrapeFamily.ViewModels;
using Landscape.DrapeFamily.Views;
using Landscape.SubElement.InfillSlab.Models;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape;

/// <summary>
/// The add-in's app for the Revit session: the services that the start and the commands resolve.
/// </summary>
public class SMPApp : RevitAppBase
{
    protected override void ConfigureServices(IServiceCollection services)
    {
        // Transient: a converter reads the active document's units when it is made.
        services.AddTransient<IUnitConverter>(sp => new UnitConverter(sp.GetRequiredService<UIApplication>()));
        services.AddTransient<ContourService>();
        services.AddTransient<ContourLabelService>();
        // One updater per updater id for the session.
        services.AddSingleton<ContourLabelUpdater>();
        services.AddTransient(_ => new SavedSettingsFile<InfillSlabCreationSettings>(Landscape.Common.Constants.AppName));
        services.AddTransient(_ => new SavedSettingsFile<InfillSlabUpdateSettings>(Landscape.Common.Constants.AppName));
        services.AddTransient(_ => new SavedSettingsFile<DrapeFamilySettings>(Landscape.Common.Constants.AppName));
    }

    protected override void RegisterViews(IServiceCollection services)
    {
        services.AddDialog<DrapeFamilyView, DrapeFamilyViewModel>();
        services.AddDialog<UpdateDrapedFamilyView, UpdateDrapedFamilyViewModel>();
    }
}
