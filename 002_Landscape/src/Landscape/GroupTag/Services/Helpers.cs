/*
 * Extension helpers on a Revit document for listing and finding line styles, collecting writable
 * plant parameters and testing whether a view looks straight down or up. Every line-style helper
 * reads the subcategories of the built-in Lines category. The parameter helper works inside a
 * transaction opened through NewTransaction and matches one sample plant's parameters against the
 * fields a temporary schedule offers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;

namespace Landscape.GroupTag.Services
{
    internal static class Helpers
    {
        /// <summary>
        /// Built-in subcategory ids let through by GetDetailLineLinestyles on top of the
        /// user-defined styles; they are compared against ElementId values.
        /// </summary>
        static long[] validCatagories = new long[] { -2000287,
            -2000288,
            -2000285,
            -2009504,
            -2000286,
            -2000078,
            -2000043,
            -2000042,
            -2000044,
            -2000284,
            -2000833,
        };
        public static List<Category> GetAllLinestyles(this Document doc)
        {
            return doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories.Cast<Category>().ToList();
        }

        public static List<Category> GetDetailLineLinestyles(this Document doc)
        {
            // Built-in elements have negative ids, so a positive id marks a user-defined style,
            // and a negative id passes only when it is listed above.
            return doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories.Cast<Category>()
                .Where(x => x.Id.GetValue() > 0 || validCatagories.Contains<long>(x.Id.GetValue()))
                .ToList();
        }
        public static GraphicsStyle GetLineStyle(this Document doc, long lineStyleId)
        {
            // Returns null when no subcategory has this id.
            return doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories
                .Cast<Category>().FirstOrDefault(x => x.Id.GetValue() == lineStyleId)?.GetGraphicsStyle(GraphicsStyleType.Projection); ;
        }
        public static GraphicsStyle GetLineStyle(this Document doc, string lineStyleName)
        {
            // The name must match exactly, and the first match wins; returns null when none
            // matches.
            return doc.Settings.Categories.get_Item(BuiltInCategory.OST_Lines).SubCategories
                .Cast<Category>().FirstOrDefault(x => x.Name == lineStyleName)?.GetGraphicsStyle(GraphicsStyleType.Projection); ;
        }

        public static List<Parameter> GetWritableTreeParameters(this Document document)
        {
            List<Parameter> retVal = new();
            document.NewTransaction("GetParams", false, () =>
            {
                // The first generic model instance found supplies the parameter set, so an empty
                // project throws here.
                var plantInstance = new FilteredElementCollector(document)
                .OfCategory(BuiltInCategory.OST_GenericModel)
                .OfClass(typeof(FamilyInstance))
                .OfType<FamilyInstance>()
                    .FirstOrDefault() ?? throw new Exception("There is no plant in this project. Please add at least one plant to start using this command");


                //get instance parameters
                Dictionary<long, Parameter> elementParameters = plantInstance.Parameters.Cast<Parameter>().ToDictionary(x => x.Id.GetValue());

                // The schedule is created only to read its schedulable fields, and the document is
                // regenerated before they are read.
                var scheduleInstance = ViewSchedule.CreateSchedule(document, new ElementId(BuiltInCategory.OST_GenericModel));
                document.Regenerate();
                // Keeps instance fields that the sample plant also has, then only writable ones
                // storing a string, double or integer.
                retVal = scheduleInstance.Definition.GetSchedulableFields()
                    .Where(x => x.FieldType == ScheduleFieldType.Instance)
                    .Where(x => elementParameters.ContainsKey(x.ParameterId.GetValue()))
                    .Select(x => elementParameters[x.ParameterId.GetValue()])
                    .Where(x => !x.IsReadOnly && (x.StorageType == StorageType.String || x.StorageType == StorageType.Double || x.StorageType == StorageType.Integer)).ToList();
            });
            return retVal;
        }

        public static bool IsValidPlanView(View view)
        {
            if (view is ViewPlan) return true;

            // A section passes only when its view direction has X and Y within 0.000001 of zero,
            // so it looks straight down or up.
            if (view is ViewSection vs 
                && GeometryUtil.IsAlmostEqual(vs.ViewDirection.X,0,0.000001)
                && GeometryUtil.IsAlmostEqual(vs.ViewDirection.Y,0,0.000001)) return true;
            
            return false;
        }
    }
}
