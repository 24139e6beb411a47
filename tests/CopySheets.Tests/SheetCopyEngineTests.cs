/*
 * Tests for the sheet copy engine. The constructor builds one document with a full sheet, a sheet
 * that shares a legend, a placeholder and a sheet number that is already taken. The Copy helper
 * builds the options and request objects by type name through Reach and calls the engine's Copy on
 * that document. Each test then reads the result's counters and warnings and searches the document
 * for the new sheets to check names, parameters, placements and content.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CopySheets.Tests
{
    public class SheetCopyEngineTests
    {
        /// <summary>
        /// Each xUnit test gets a fresh instance, so every test starts from the document this
        /// constructor builds.
        /// </summary>
        private readonly Document _doc = new Document();
        private readonly ViewSheet _first;
        private readonly ViewSheet _second;
        private readonly ViewSheet _placeholder;
        private readonly View _plan;

        /// <summary>
        /// A1 holds a plan with a text note, a drafting view, a rendering, a legend with a
        /// component, a schedule, a title block revision schedule, a text note and a generic
        /// annotation; A2 holds the same legend; P1 is a placeholder. The number "A1 копия 1" is
        /// taken already.
        /// </summary>
        public SheetCopyEngineTests()
        {
            var titleBlockType = new ElementType(_doc, BuiltInCategory.OST_TitleBlocks);
            titleBlockType.Parameters.Add(new Parameter(new ElementId(6001), "Разработал", ""));
            titleBlockType.Parameters.Add(new Parameter(new ElementId(6002), "Sheet Name", ""));

            _first = Sheet("A1", "План этажа", titleBlockType.Id);
            _first.Parameters.Add(new Parameter(new ElementId(5001), "Раздел", "АР"));
            _first.Parameters.Add(new Parameter(new ElementId(5002), "Масштаб", 2.5));
            _first.Parameters.Add(new Parameter(new ElementId(5003), "Номер листа", "X"));
            _first.Parameters.Add(new Parameter(new ElementId((long)BuiltInParameter.SHEET_NAME), "Заголовок", "Y"));
            // Single relies on the title block from Sheet being the only FamilyInstance on A1 at
            // this point; the generic annotation instance is only added at the end of the
            // constructor.
            FamilyInstance titleBlock = new FilteredElementCollector(_doc, _first.Id).OfClass(typeof(FamilyInstance)).Cast<FamilyInstance>().Single();
            titleBlock.LookupParameter("Разработал").Set("Иванов");
            titleBlock.LookupParameter("Sheet Name").Set("Z");

            _second = Sheet("A2", "Разрез", titleBlockType.Id);
            _placeholder = ViewSheet.CreatePlaceholder(_doc);
            _placeholder.SheetNumber = "P1";
            // This sheet only occupies the number that round 1 would give A1's copy, so the engine
            // has to pick another one.
            Sheet("A1 копия 1", "Занят", ElementId.InvalidElementId);

            _plan = new View(_doc, ViewType.FloorPlan, "План 1");
            var legend = new View(_doc, ViewType.Legend, "Легенда");
            Viewport.Create(_doc, _first.Id, _plan.Id, new XYZ(1, 2, 0)).Rotation = ViewportRotation.Clockwise;
            Viewport.Create(_doc, _first.Id, new View(_doc, ViewType.DraftingView, "Узел").Id, XYZ.Zero);
            Viewport.Create(_doc, _first.Id, new View(_doc, ViewType.Rendering, "Визуализация").Id, XYZ.Zero);
            Viewport.Create(_doc, _first.Id, legend.Id, XYZ.Zero);
            Viewport.Create(_doc, _second.Id, legend.Id, XYZ.Zero);
            new Element(_doc, BuiltInCategory.OST_TextNotes, _plan.Id);
            new Element(_doc, BuiltInCategory.OST_GenericAnnotation, legend.Id);

            ScheduleSheetInstance.Create(_doc, _first.Id, new ViewSchedule(_doc, "Ведомость").Id, new XYZ(3, 4, 0));
            // A1 ends up with two schedule instances, but the copy assertions expect only one: the
            // title block revision schedule is not carried over.
            ScheduleSheetInstance.Create(_doc, _first.Id, new ViewSchedule(_doc, "Изменения").Id, XYZ.Zero).IsTitleblockRevisionSchedule = true;

            new Element(_doc, BuiltInCategory.OST_TextNotes, _first.Id);
            new FamilyInstance(new ElementType(_doc, BuiltInCategory.OST_GenericAnnotation), _first.Id);
        }

        private ViewSheet Sheet(string number, string name, ElementId titleBlockTypeId)
        {
            ViewSheet sheet = ViewSheet.Create(_doc, titleBlockTypeId);
            sheet.SheetNumber = number;
            sheet.Name = name;
            return sheet;
        }

        private object Copy(bool views, bool schedules, bool legends, bool text, bool annotations)
        {
            object options = Reach.New("CopySheetsOptions", views, schedules, legends, text, annotations);
            // The trailing 2 sets the number of rounds, so every source sheet is copied twice.
            object request = Reach.New("CopySheetsRequest", new List<ElementId> { _first.Id, _second.Id, _placeholder.Id }, options, 2);
            return Reach.Call(Reach.Nested("SheetCopyEngine"), "Copy", _doc, request);
        }

        private ViewSheet Find(string number)
        {
            // Single throws if no sheet, or more than one sheet, has the number, so each lookup
            // also checks that numbers are unique.
            return new FilteredElementCollector(_doc).OfClass(typeof(ViewSheet)).Cast<ViewSheet>().Single(sheet => sheet.SheetNumber == number);
        }

        /// <summary>
        /// The collector is scoped to one view, so it returns only the elements owned by that view
        /// or sheet.
        /// </summary>
        private List<T> On<T>(View view)
        {
            return new FilteredElementCollector(_doc, view.Id).OfClass(typeof(T)).Cast<T>().ToList();
        }

        private View ViewOf(Viewport viewport)
        {
            return (View)_doc.GetElement(viewport.ViewId);
        }

        [Fact]
        public void CopiesSheetsWithTheirContentForEveryRound()
        {
            object result = Copy(true, true, true, true, true);

            // 3 source sheets × 2 rounds = 6. Views are 2 per round (plan and drafting); the
            // rendering cannot be duplicated and adds one warning per round instead.
            Assert.Equal(6, Reach.Get<int>(result, "CreatedSheets"));
            Assert.Equal(4, Reach.Get<int>(result, "CreatedViews"));
            // The legend is duplicated once per round and shared between both sheets of that
            // round, so the count is 2 and not 4.
            Assert.Equal(2, Reach.Get<int>(result, "CreatedLegends"));
            Assert.Equal(2, Reach.Get<int>(result, "PlacedSchedules"));
            // Per round, A1's copy gets 3 viewports and 1 schedule and A2's copy gets 1 legend
            // viewport: 5 × 2 = 10.
            Assert.Equal(10, Reach.Get<int>(result, "CreatedPlacements"));
            Assert.Equal(2, Reach.Get<int>(result, "CopiedTextNotes"));
            Assert.Equal(2, Reach.Get<int>(result, "CopiedGenericAnnotations"));
            Assert.Equal(new[] { "Вид Визуализация нельзя продублировать.", "Вид Визуализация нельзя продублировать." }, Reach.Get<List<string>>(result, "Warnings"));

            // "A1 копия 1" is taken, so round 1 adds " (2)". The sheet name has no such clash and
            // keeps the plain " копия 1" suffix.
            ViewSheet copy = Find("A1 копия 1 (2)");
            Assert.Equal("План этажа копия 1", copy.Name);
            Assert.Equal("Разрез копия 2", Find("A2 копия 2").Name);
            Assert.True(Find("P1 копия 2").IsPlaceholder);
            Assert.Equal("АР", copy.LookupParameter("Раздел").AsString());
            Assert.Equal(2.5, copy.LookupParameter("Масштаб").AsDouble());
            // The parameter named "Номер листа" and the one whose id is SHEET_NAME are not copied,
            // even though the other custom sheet parameters are.
            Assert.Null(copy.LookupParameter("Номер листа").AsString());
            Assert.Null(copy.LookupParameter("Заголовок").AsString());
            // Filtering by category is needed because the generic annotation on the sheet is also
            // a FamilyInstance.
            FamilyInstance titleBlock = On<FamilyInstance>(copy).Single(instance => instance.Category.Id.Value == (long)BuiltInCategory.OST_TitleBlocks);
            Assert.Equal("Иванов", titleBlock.LookupParameter("Разработал").AsString());
            // "Разработал" is copied to the new title block, but "Sheet Name" keeps its empty
            // default and not the source's "Z".
            Assert.Equal("", titleBlock.LookupParameter("Sheet Name").AsString());

            List<Viewport> viewports = On<Viewport>(copy);
            Viewport plan = viewports.Single(viewport => ViewOf(viewport).ViewType == ViewType.FloorPlan);
            Assert.Equal("План 1 копия 1", ViewOf(plan).Name);
            // The duplicated plan brings along its own text note.
            Assert.Single(On<Element>(ViewOf(plan)));
            // Position and rotation come from the source viewport: X = 1 from (1, 2, 0), and
            // Clockwise.
            Assert.Equal(1, plan.GetBoxCenter().X);
            Assert.Equal(ViewportRotation.Clockwise, plan.Rotation);
            Viewport drafting = viewports.Single(viewport => ViewOf(viewport).ViewType == ViewType.DraftingView);
            Assert.Equal("Узел копия 1", ViewOf(drafting).Name);
            Viewport legend = viewports.Single(viewport => ViewOf(viewport).ViewType == ViewType.Legend);
            Assert.Equal("Легенда копия 1", ViewOf(legend).Name);
            // A2's round-1 copy points at the same legend view that A1's round-1 copy uses, not at
            // a second duplicate.
            Assert.Equal(legend.ViewId, On<Viewport>(Find("A2 копия 1")).Single().ViewId);
            Assert.Single(On<Element>(ViewOf(legend)));

            ScheduleSheetInstance schedule = On<ScheduleSheetInstance>(copy).Single();
            Assert.Equal("Ведомость", ((View)_doc.GetElement(schedule.ScheduleId)).Name);
            Assert.Equal(3, schedule.Point.X);
            Assert.Single(On<Element>(copy), element => element.Category?.Id.Value == (long)BuiltInCategory.OST_TextNotes);
            Assert.Single(On<Element>(copy), element => element.Category?.Id.Value == (long)BuiltInCategory.OST_GenericAnnotation);
        }

        [Fact]
        public void OptionsThatAreOffLeaveTheirContentOut()
        {
            // Views, schedules and text are off; legends and annotations are on.
            object result = Copy(false, false, true, false, true);

            // This checks the round-2 copy, named plainly because "A1 копия 2" was free.
            ViewSheet copy = Find("A1 копия 2");
            Assert.Equal(ViewType.Legend, ViewOf(On<Viewport>(copy).Single()).ViewType);
            Assert.Empty(On<ScheduleSheetInstance>(copy));
            Assert.DoesNotContain(On<Element>(copy), element => element.Category?.Id.Value == (long)BuiltInCategory.OST_TextNotes);
            Assert.Single(On<Element>(copy), element => element.Category?.Id.Value == (long)BuiltInCategory.OST_GenericAnnotation);
            Assert.Equal(0, Reach.Get<int>(result, "CreatedViews"));
            // No warning appears because, with views off, the rendering is never attempted.
            Assert.Empty(Reach.Get<List<string>>(result, "Warnings"));
        }
    }
}
