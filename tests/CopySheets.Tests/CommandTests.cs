/*
 * Tests two of the command's private static helpers, reached by name through Reach so that the
 * window type is never loaded. GetSelectedSheetKeys should turn the active selection into a set of
 * sheet keys, and BuildResultMessage should turn a private result object into report lines. The
 * result object is built empty, and its counters are set by reflection.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CopySheets.Tests
{
    public class CommandTests
    {
        [Fact]
        public void OnlySelectedSheetsBecomeKeys()
        {
            var doc = new Document();
            ViewSheet sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
            ViewSheet.Create(doc, ElementId.InvalidElementId);
            var plan = new View(doc, ViewType.FloorPlan, "План");
            var uidoc = new UIDocument(doc);
            // The selection mixes a sheet, a floor plan and an id that no element has. The second
            // sheet exists but is left unselected, so only the first sheet's id may come back.
            uidoc.Selection.SetElementIds(new[] { sheet.Id, plan.Id, new ElementId(999999) });

            var keys = (HashSet<long>)Reach.Call(typeof(CopySheetsCommand), "GetSelectedSheetKeys", uidoc);

            Assert.Equal(new[] { sheet.Id.Value }, keys.ToArray());
            // The argument is wrapped in an object array so that the null reaches the method as
            // its single argument rather than as a null params array; no UI document should give
            // an empty set.
            Assert.Empty((HashSet<long>)Reach.Call(typeof(CopySheetsCommand), "GetSelectedSheetKeys", new object[] { null }));
        }

        [Fact]
        public void ReportListsCountersAndCutsWarningsAfterTwelve()
        {
            object result = Reach.New("CopySheetsResult");
            Reach.Set(result, "CreatedSheets", 4);
            Reach.Set(result, "CreatedPlacements", 10);
            Reach.Set(result, "CopiedGenericAnnotations", 2);
            // The Warnings list is read once and filled later, so the second BuildResultMessage
            // call sees the fifteen warnings that the first call did not.
            List<string> warnings = Reach.Get<List<string>>(result, "Warnings");

            // This message is built before any warning exists, so it must carry no warnings
            // heading.
            string quiet = (string)Reach.Call(typeof(CopySheetsCommand), "BuildResultMessage", result);
            warnings.AddRange(Enumerable.Range(1, 15).Select(index => "w" + index));
            string[] lines = ((string)Reach.Call(typeof(CopySheetsCommand), "BuildResultMessage", result)).Split('\n').Select(line => line.TrimEnd('\r')).ToArray();

            Assert.DoesNotContain("Предупреждения:", quiet);
            Assert.Contains("Листов создано: 4", lines);
            Assert.Contains("Видов создано: 0", lines);
            Assert.Contains("Размещений видов и спецификаций: 10", lines);
            Assert.Contains("Типовых аннотаций скопировано: 2", lines);
            Assert.Contains("- w12", lines);
            Assert.DoesNotContain("- w13", lines);
            // With 15 warnings, w1 to w12 are listed and the tail counts the rest: 15 − 12 = 3.
            // Only non-empty lines are looked at, so a trailing line break doesn't hide the tail.
            Assert.Equal("- ...и ещё 3", lines.Last(line => line.Length > 0));
        }
    }
}
