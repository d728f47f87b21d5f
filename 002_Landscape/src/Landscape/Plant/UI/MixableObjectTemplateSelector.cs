/*
 * Picks a WPF data template for each item: PlantMix items get PlantMixTemplate, other
 * MixableObject items get PlantFamilySymbolTemplate, and anything else goes to the default
 * selector.
 */
using System.Windows;
using System.Windows.Controls;
using Landscape.Plant.Model;

namespace Landscape.Plant.UI;

internal class MixableObjectTemplateSelector : DataTemplateSelector
{
    public DataTemplate PlantMixTemplate { get; set; }
    public DataTemplate PlantFamilySymbolTemplate { get; set; }
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
    {
        // Null and non-MixableObject items, such as plain strings, go to the base selector.
        if (item is not MixableObject mixableObject) return base.SelectTemplate(item, container);
        if (mixableObject is PlantMix) return PlantMixTemplate;
        else return PlantFamilySymbolTemplate;
    }
}
