/*
 * Tests UnitConverter against documents whose length and area display units are set through
 * FormatOptions, with an accuracy of 0.001 for lengths and 0.01 for areas. OpenDocument returns a
 * UI application with that document active.
 */
using System;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Xunit;

namespace Landscape.Tests.SharedCode
{
    public class UnitConverterTests
    {
        private static UIApplication OpenDocument(ForgeTypeId lengthUnit, ForgeTypeId areaUnit)
        {
            var application = new Application();
            var document = application.NewDocument();
            document.GetUnits().SetFormatOptions(SpecTypeId.Length, new FormatOptions(lengthUnit, 0.001));
            document.GetUnits().SetFormatOptions(SpecTypeId.Area, new FormatOptions(areaUnit, 0.01));
            return new UIApplication(application) { ActiveUIDocument = new UIDocument(document) };
        }

        [Fact]
        public void Lengths_and_areas_convert_between_internal_feet_and_the_display_units()
        {
            var converter = new UnitConverter(OpenDocument(UnitTypeId.Meters, UnitTypeId.SquareMeters));

            // One internal foot is 0.3048 m, and one square foot is 0.3048² = 0.09290304 m².
            Assert.Equal(0.3048, converter.LengthFromInternal(1), 9);
            Assert.Equal(1, converter.LengthToInternal(0.3048), 9);
            Assert.Equal(0.09290304, converter.AreaFromInternal(1), 9);
            Assert.Equal("m", converter.LengthUnitSymbol);
            Assert.Equal("m²", converter.AreaUnitSymbol);
            // LengthAccuracy comes back as the accuracy set in OpenDocument.
            Assert.Equal(0.001, converter.LengthAccuracy);
        }

        [Fact]
        public void An_unknown_display_unit_or_no_open_document_is_refused()
        {
            // General is not a length unit the converter handles, so the constructor throws a
            // plain Exception.
            var error = Assert.Throws<Exception>(() => new UnitConverter(OpenDocument(UnitTypeId.General, UnitTypeId.SquareMeters)));
            Assert.Contains("is not supported", error.Message);

            // Building the converter with no active document succeeds; only ReassignDocument
            // fails, with ArgumentNullException.
            var noDocument = new UnitConverter(new UIApplication(new Application()));
            Assert.Throws<ArgumentNullException>(() => noDocument.ReassignDocument());
        }
    }
}
