/*
 * Checks the extensible-storage XData helpers on one document. An ElementOnPathXData object is
 * written on one of two levels inside a transaction. It is then read back and compared, its schema
 * is looked up by type, and the type's storage filter is run over the document.
 */
using System;
using System.Linq;
using Autodesk.Revit.DB;
using ExtensibleStorageExtension.SimpleXData;
using Landscape.ElementOnPath;
using Newtonsoft.Json;
using Xunit;

namespace Landscape.Tests.Storage
{
    public class SimpleXDataTests
    {
        /// <summary>
        /// An XData object written on an element reads back equal, its schema is then found by type, and
        /// the type's storage filter passes that element only.
        /// </summary>
        [Fact]
        public void Stored_data_reads_back_and_only_its_element_passes_the_filter()
        {
            var doc = new Autodesk.Revit.ApplicationServices.Application().NewDocument();
            var filter = typeof(ElementOnPathXData).GetExtensibleStorageFilter();
            var data = new ElementOnPathXData
            {
                GUID = "g1",
                CurveElementIds = [5, 7],
                Options = new ElementOnPathOptions { NumberOfLocations = 4, ObjectIds = [new MyPair<long, long>(-1, 9)] },
            };
            Level tagged, untagged;
            using (var t = new Transaction(doc, "t"))
            {
                t.Start();
                tagged = Level.Create(doc, 0);
                untagged = Level.Create(doc, 10);
                // SetXData must report success while the transaction is open.
                Assert.True(tagged.SetXData(data));
                t.Commit();
            }

            // Both sides go through JSON, so the objects are compared by content, including the
            // nested options and pair list, rather than by reference.
            Assert.Equal(JsonConvert.SerializeObject(data), JsonConvert.SerializeObject(tagged.GetXData<ElementOnPathXData>()));
            Assert.Equal(new Guid("60C2963B-CEF0-4F99-88FD-463F0DC2663A"), SimpleXDataExtension.LookupSchema(typeof(ElementOnPathXData)).GUID);
            // Only the tagged level passes the filter; the untagged level and every other element
            // of the document are excluded.
            Assert.Equal(new[] { tagged.Id }, new FilteredElementCollector(doc).WherePasses(filter).Select(e => e.Id));
            Assert.Null(untagged.GetXData<ElementOnPathXData>());
        }
    }
}
