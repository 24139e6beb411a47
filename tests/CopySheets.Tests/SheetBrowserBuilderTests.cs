using Autodesk.Revit.DB;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace CopySheets.Tests
{
    public class SheetBrowserBuilderTests
    {
        /// <summary>
        /// The same two ids serve as the sheets' parameter ids and as the organization's folder and
        /// sorting parameter ids. The organization finds a sheet's values by matching these ids.
        /// </summary>
        private static readonly ElementId Section = new ElementId(5001);
        private static readonly ElementId Order = new ElementId(5002);

        private static ViewSheet Sheet(Document doc, string number, string name, string section, string order = "")
        {
            ViewSheet sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
            sheet.SheetNumber = number;
            sheet.Name = name;
            // A new sheet already holds empty copies of the first sheet's parameters, which here
            // are Раздел and Порядок. Without Clear, the empty copy would be found first by id,
            // and every sheet after the first would land in a folder with an empty name.
            sheet.Parameters.Clear();
            sheet.Parameters.Add(new Parameter(Section, "Раздел", section));
            sheet.Parameters.Add(new Parameter(Order, "Порядок", order));
            return sheet;
        }

        private static object Build(Document doc)
        {
            return Reach.Call(Reach.Nested("SheetBrowserBuilder"), "Build", doc);
        }

        private static string[] Titles(object node)
        {
            return Reach.Get<IEnumerable>(node, "Sheets").Cast<object>().Select(item => Reach.Get<string>(item, "Title")).ToArray();
        }

        private static object[] Children(object node)
        {
            return Reach.Get<IEnumerable>(node, "Children").Cast<object>().ToArray();
        }

        [Fact]
        public void GroupsSheetsIntoBrowserFoldersInNaturalOrder()
        {
            var doc = new Document();
            Sheet(doc, "A10", "Фасад", "AR");
            Sheet(doc, "K1", "Узлы", "KR");
            Sheet(doc, "A2", "План", "AR");
            Sheet(doc, "B1", "Разрез", "ar");
            // The section "ar" differs from "AR" only by case, and " " is blank. The assertions
            // expect B1 inside the AR folder and O1 at the root, not in a folder of its own.
            Sheet(doc, "O1", "Общие данные", " ");
            doc.SheetBrowserOrganization = new BrowserOrganization(doc, new List<ElementId> { Section }, ElementId.InvalidElementId, SortingOrder.Ascending);

            object root = Build(doc);

            object[] folders = Children(root);
            Assert.Equal(new[] { "AR", "KR" }, folders.Select(folder => Reach.Get<string>(folder, "Name")));
            // Natural order puts A2 before A10, although A10 was created first. B1 follows them
            // even though its section was spelled "ar".
            Assert.Equal(new[] { "A2 - План", "A10 - Фасад", "B1 - Разрез" }, Titles(folders[0]));
            Assert.Equal(new[] { "O1 - Общие данные" }, Titles(root));
            // The total counts every sheet in the tree, the root-level O1 included: 3 + 1 + 1 = 5.
            Assert.Equal(5, Reach.Get<int>(root, "TotalSheetCount"));
        }

        [Fact]
        public void SortsDescendingBySortingParameterWithNumberAndNameFallback()
        {
            var doc = new Document();
            Sheet(doc, "A1", "Первый", "AR", "3");
            Sheet(doc, "A2", "Второй", "AR", "1");
            // Z9 gets the default order value "", so it has no sorting value.
            Sheet(doc, "Z9", "Без порядка", "AR");
            Sheet(doc, "A3", "Третий", "AR", "2");
            Sheet(doc, "K1", "Узлы", "KR");
            doc.SheetBrowserOrganization = new BrowserOrganization(doc, new List<ElementId> { Section }, Order, SortingOrder.Descending);

            object[] folders = Children(Build(doc));
            // The descending order reverses the folders as well: KR comes before AR.
            Assert.Equal(new[] { "KR", "AR" }, folders.Select(folder => Reach.Get<string>(folder, "Name")));
            // The sheets with order values 3, 2 and 1 follow in descending order. The test expects
            // the sheet without a value to come before all of them.
            Assert.Equal(new[] { "Z9 - Без порядка", "A1 - Первый", "A3 - Третий", "A2 - Второй" }, Titles(folders[1]));
        }

        [Fact]
        public void WithoutOrganizationSheetsLieFlatAscending()
        {
            var doc = new Document();
            // An empty document without an organization must give a tree with zero sheets and must
            // not throw.
            Assert.Equal(0, Reach.Get<int>(Build(doc), "TotalSheetCount"));

            Sheet(doc, "A10", "Фасад", "AR");
            Sheet(doc, "A2", "План", "AR");

            object root = Build(doc);

            Assert.Empty(Children(root));
            // Without an organization there are no folders, and the sheets sit at the root in
            // ascending natural order.
            Assert.Equal(new[] { "A2 - План", "A10 - Фасад" }, Titles(root));
        }

        [Fact]
        public void NaturalComparerOrdersDigitRunsByValue()
        {
            var comparer = (IComparer<string>)Reach.New("ProjectBrowserNameComparer");

            // The digit runs 2 and 10 are compared by value, not character by character.
            Assert.True(comparer.Compare("A2", "A10") < 0);
            // When one name is a prefix of the other, the shorter name comes first.
            Assert.True(comparer.Compare("A", "A1") < 0);
            // 7 and 007 have the same value, and the test expects the run without leading zeros
            // first.
            Assert.True(comparer.Compare("7", "007") < 0);
            // A name starting with a digit sorts before one starting with a letter.
            Assert.True(comparer.Compare("1A", "B") < 0);
            // Null comes before any string.
            Assert.True(comparer.Compare(null, "A") < 0);
            // Letters are compared without case, so "a01" and "A01" are equal.
            Assert.Equal(0, comparer.Compare("a01", "A01"));
        }
    }
}
