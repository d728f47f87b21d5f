/*
 * A WPF window whose only own behavior is loading its markup and, once closed, disposing its
 * DataContext if that object implements IDisposable.
 */
using System;
using System.Windows;
using DA.Common;
using DA.IoC.Revit;
using ZENBERA.Revit;
using DA.WPF;
using Autodesk.Revit.DB;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Landscape.FloorByTopo.UI
{
    public partial class DrapeSlabToElementUpdateWindow : DA_HC.Controls.Window
    {
        public DrapeSlabToElementUpdateWindow()
        {
            InitializeComponent();
            this.Closed += (o, e) => ((o as System.Windows.Window)?.DataContext as IDisposable)?.Dispose();
        }
    }
}
