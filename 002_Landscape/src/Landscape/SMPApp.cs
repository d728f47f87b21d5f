/*
 * Sets up the add-in's dependency injection container through two overrides of RevitAppBase:
 * ConfigureServices registers the services and saved settings, and RegisterViews registers the
 * windows, dialogs and their view models. The commands get the SMPApp instance from
 * RevitAppBootStrapper<SMPApp>.TryInit and resolve from its ActiveServiceProvider. Lifetimes carry
 * meaning here. A transient gives a new object on each resolution. A scoped registration is shared
 * by everything resolved within one scope, which is how a single command run shares state.
 * ContourLabelUpdater is the only singleton. Each SavedSettingsFile is built by a factory that
 * passes the shared app name constant.
 */
using DA.Common.SavedSettings;
using DA.IoC.Core.Extensions;
using DA.IoC.Revit;
using FluentValidation;
using Landscape.Contours.IUpdaters;
using Landscape.Contours.Services;
using Landscape.QuickMound.Services;
using Landscape.QuickMound.ViewModels;
using Landscape.QuickMound.Views;
using Landscape.DrapeFamily.Models;
using Landscape.DrapeFamily.ViewModels;
using Landscape.DrapeFamily.Views;
using Landscape.GroupTag.Models;
using Landscape.GroupTag.Services;
using Landscape.GroupTag.ViewModels;
using Landscape.GroupTag.Views;
using Landscape.Interoperability.LandXML.Models;
using Landscape.Interoperability.LandXML.Services;
using Landscape.Interoperability.LandXML.ViewModels;
using Landscape.Interoperability.LandXML.Views;
using Landscape.ShadowAnalysis.Models;
using Landscape.ShadowAnalysis.Services;
using Landscape.ShadowAnalysis.ViewModels;
using Landscape.ShadowAnalysis.Views;
using Landscape.SubElement.InfillSlab.Models;
using Landscape.SubElement.InfillSlab.ViewModels;
using Landscape.SubElement.InfillSlab.Views;
using Landscape.TagArranger.Models;
using Landscape.TagArranger.ViewModels;
using Landscape.WallEditor.SlopeWall.Models;
using Landscape.WallEditor.SlopeWall.Services;
using Landscape.WallEditor.SlopeWall.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using ZENBERA.Revit.ObjectGrips;
using ZENBERA.Revit.TransientGraphics;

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
        // These services have no factory, so the container builds a new instance on each
        // resolution from their public constructor's dependencies.
        services.AddTransient<ContourService>();
        services.AddTransient<ContourLabelService>();
        // One updater per updater id for the session.
        services.AddSingleton<ContourLabelUpdater>();
        // Transient, so two consumers get separate SavedSettingsFile objects; GroupTagOptions
        // below is scoped instead, so its consumers in one scope share one.
        services.AddTransient(_ => new SavedSettingsFile<InfillSlabCreationSettings>(Landscape.Common.Constants.AppName));
        services.AddTransient(_ => new SavedSettingsFile<InfillSlabUpdateSettings>(Landscape.Common.Constants.AppName));
        // Scoped: one quick mound run shares its preview graphics; the scope disposes them.
        services.AddScoped<ActiveUIViewTracker>();
        // The factory pulls the tracker from the same scope, so within one quick mound run the
        // manager and the view tracker belong together and each resolves to a single instance.
        services.AddScoped(sp => new TransientGraphicsManager(sp.GetRequiredService<UIApplication>(), sp.GetRequiredService<ActiveUIViewTracker>()));
        services.AddScoped<QuickMoundViewModel>();
        services.AddTransient(_ => new SavedSettingsFile<DrapeFamilySettings>(Landscape.Common.Constants.AppName));
        // Scoped: a group tag run's dialog and selection service share the options.
        services.AddScoped(_ => new SavedSettingsFile<GroupTagOptions>(Landscape.Common.Constants.AppName));
        services.AddTransient<GroupTagSelectionService>();
        services.AddTransient<GroupTaggingService>();
        services.AddTransient(_ => new SavedSettingsFile<ArrangerSettings>(Landscape.Common.Constants.AppName));
        // Scoped: one slope wall edit shares its walls, profiles and grips.
        services.AddScoped(_ => new List<Wall>());
        // The List<Wall> above is one instance per scope, so any scoped service here whose
        // constructor takes a List<Wall> gets that same list.
        services.AddScoped<GripManager>();
        services.AddScoped<WallProfilesManager>();
        services.AddScoped<SlopeWallEditorViewModel>();
        services.AddScoped<FamilyCreationService>();
        services.AddScoped<ApplyWallProfileService>();
        services.AddTransient(_ => new SavedSettingsFile<SurfaceFromLandXMLSettings>(Landscape.Common.Constants.AppName));
        services.AddTransient(_ => new SavedSettingsFile<ExportLandXMLSettings>(Landscape.Common.Constants.AppName));
        services.AddTransient(_ => new SavedSettingsFile<ShadowAnalysisOptions>(Landscape.Common.Constants.AppName));
        services.AddTransient<ZENBERA.LandXML.Services.LandXMLReaderService>();
        services.AddTransient<SurfaceFromLandXMLService>();
        // Consumers ask for ILandXMLSurfaceExporter and receive the 1.2 exporter; switching
        // exporter means changing only this mapping.
        services.AddTransient<ILandXMLSurfaceExporter, LandXMLSurfaceExporter_V1_2>();
        services.AddTransient<ExportLandXMLService>();
        services.AddTransient<BaseElementsSelectionService>();
        services.AddTransient<ShadowAnalysisService>();
    }

    /// <summary>
    /// AddDialog takes a window type and its view model type; the commands later show these windows
    /// through ShowModal.
    /// </summary>
    protected override void RegisterViews(IServiceCollection services)
    {
        // Scoped like QuickMoundViewModel, so in one scope the view and its view model each
        // resolve to a single instance.
        services.AddScoped<QuickMoundView>();
        services.AddScoped<QuickSurfaceEditingService>();
        services.AddDialog<CreateInfillSlabWindow, CreateInfillSlabViewModel>();
        services.AddDialog<UpdateInfillSlabWindow, UpdateInfillSlabViewModel>();
        services.AddDialog<DrapeFamilyView, DrapeFamilyViewModel>();
        services.AddDialog<UpdateDrapedFamilyView, UpdateDrapedFamilyViewModel>();
        // Registered under FluentValidation's IValidator<GroupTagViewModel>, so anything that asks
        // for that interface receives this validator.
        services.AddTransient<IValidator<GroupTagViewModel>, GroupTagViewModelValidator>();
        services.AddDialog<GroupTagView, GroupTagViewModel>();
        // A plain transient rather than a dialog, because CmdTagArranger resolves it itself and
        // builds the modeless window by hand.
        services.AddTransient<TagArrangerViewModel>();
        services.AddDialog<SurfaceFromLandXMLView, SurfaceFromLandXMLViewModel>();
        services.AddDialog<ExportLandXMLView, ExportLandXMLViewModel>();
        services.AddDialog<ShadowAnalysisView, ShadowAnalysisViewModel>();
    }
}
