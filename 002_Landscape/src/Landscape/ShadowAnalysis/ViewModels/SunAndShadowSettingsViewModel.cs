/*
 * Holds a display copy of the Revit sun settings. The constructor reads the type, a study-method
 * label and the sun angles in degrees, and for non-Lighting types it also reads the location and
 * the active frame time. Setting SunAndShadowType updates two Visibility properties, so the
 * Lighting fields and the other fields show in turn.
 */
using System;
using System.Windows;
using Autodesk.Revit.DB;
using CommunityToolkit.Mvvm.ComponentModel;
using Visibility = System.Windows.Visibility;

namespace Landscape.ShadowAnalysis.ViewModels;

internal class SunAndShadowSettingsViewModel : ObservableObject
{
	private SunAndShadowType _SunAndShadowType;
	private Visibility _LightingVisibility;
	private Visibility _NonLightingVisibility;
	private string _SolarStudyMethod;
	private string _Location;
	private DateTime? _Time;
	private double _Altitude;
	private double _Azimuth;

	public SunAndShadowType SunAndShadowType
	{
		get => _SunAndShadowType;
		set
		{
			// Both visibilities are recomputed on every set and are always opposite: Lighting
			// gives Visible and Collapsed, and any other type gives the reverse.
			SetProperty(ref _SunAndShadowType, value);
			LightingVisibility = ((value == SunAndShadowType.Lighting) ? Visibility.Visible : Visibility.Collapsed);
			NonLightingVisibility = ((value == SunAndShadowType.Lighting) ? Visibility.Collapsed : Visibility.Visible);
		}
	}

	public Visibility LightingVisibility
	{
		get => _LightingVisibility;
		private set
		{
			SetProperty(ref _LightingVisibility, value);
		}
	}

	public Visibility NonLightingVisibility
	{
		get => _NonLightingVisibility;
		private set
		{
			SetProperty(ref _NonLightingVisibility, value);
		}
	}

	public string SolarStudyMethod
	{
		get => _SolarStudyMethod;
		set
		{
			SetProperty(ref _SolarStudyMethod, value);
		}
	}

	public string Location
	{
		get => _Location;
		set
		{
			SetProperty(ref _Location, value);
		}
	}

	public DateTime? Time
	{
		get => _Time;
		set
		{
			SetProperty(ref _Time, value);
		}
	}

	public double Altitude
	{
		get => _Altitude;
		set
		{
			SetProperty(ref _Altitude, value);
		}
	}

	public double Azimuth
	{
		get => _Azimuth;
		set
		{
			SetProperty(ref _Azimuth, value);
		}
	}

	public SunAndShadowSettingsViewModel(SunAndShadowSettings sunAndShadowSettings)
	{
		SunAndShadowType = sunAndShadowSettings.SunAndShadowType;
		// A type outside these four cases leaves SolarStudyMethod null.
		switch (sunAndShadowSettings.SunAndShadowType)
		{
		case SunAndShadowType.StillImage:
			SolarStudyMethod = "Still Image";
			break;
		case SunAndShadowType.OneDayStudy:
			SolarStudyMethod = "Single Day";
			break;
		case SunAndShadowType.Lighting:
			SolarStudyMethod = "Lighting";
			break;
		case SunAndShadowType.MultiDayStudy:
			SolarStudyMethod = "Multi-Day";
			break;
		}
		// Lighting has fixed angles, while other types read them at the active frame. Radians
		// become degrees, so π/4 gives 45. Location and Time stay null for Lighting.
		if (sunAndShadowSettings.SunAndShadowType == SunAndShadowType.Lighting)
		{
			Azimuth = sunAndShadowSettings.Azimuth * 180.0 / Math.PI;
			Altitude = sunAndShadowSettings.Altitude * 180.0 / Math.PI;
		}
		else
		{
			Location = sunAndShadowSettings.ProjectLocationName;
			// ToLocalTime treats an Unspecified Kind as UTC.
			Time = sunAndShadowSettings.ActiveFrameTime.ToLocalTime();
			Azimuth = sunAndShadowSettings.GetFrameAzimuth(sunAndShadowSettings.ActiveFrame) * 180.0 / Math.PI;
			Altitude = sunAndShadowSettings.GetFrameAltitude(sunAndShadowSettings.ActiveFrame) * 180.0 / Math.PI;
		}
	}
}
