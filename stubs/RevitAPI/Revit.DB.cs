/*
 * Stand-in for Revit's API (RevitAPI.dll, namespace Autodesk.Revit.DB), not Revit itself: a plain
 * in-memory model with the members the add-in calls, written from its calls. A Document holds
 * elements with ids, categories, owner views, types and parameters. Creating a sheet, duplicating a
 * view, placing a viewport or schedule and copying annotations add real elements, so what the
 * add-in makes can be read back. Only a duplicate with detailing gets copies of the elements that
 * the source view owns. Its rules, kept small: sheet numbers are unique, view names are
 * unique within a view type (sheets aside), a view other than a legend sits on one sheet at most,
 * and placeholder sheets hold no views. A new sheet gets, empty, the parameters of the first sheet,
 * as project parameters bound to sheets would give it. Elements have no geometry, so Regenerate
 * has nothing to recompute and get_BoundingBox gives null. RollBack removes the elements made since
 * Start but does not undo edits of older ones. Public constructors and setters that Revit lacks
 * are here only to build a document.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// These numbers are not Revit's own. In Revit, built-in categories and built-in parameters
    /// have other negative values.
    /// </summary>
    public enum BuiltInCategory
    {
        OST_TitleBlocks = -2001,
        OST_TextNotes = -2002,
        OST_GenericAnnotation = -2003
    }

    public enum BuiltInParameter
    {
        SHEET_NAME = -1001,
        SHEET_NUMBER = -1002,
        VIEW_NAME = -1003
    }

    public enum StorageType
    {
        None,
        Integer,
        Double,
        String,
        ElementId
    }

    public enum ViewType
    {
        FloorPlan,
        Section,
        DraftingView,
        Legend,
        Rendering,
        Schedule,
        DrawingSheet
    }

    public enum ViewDuplicateOption
    {
        Duplicate,
        WithDetailing
    }

    public enum ViewportRotation
    {
        None,
        Clockwise,
        Counterclockwise
    }

    public enum TransactionStatus
    {
        Uninitialized,
        Started,
        RolledBack,
        Committed
    }

    public enum SortingOrder
    {
        Ascending,
        Descending
    }

    public class ElementId
    {
        public static readonly ElementId InvalidElementId = new ElementId(-1);

        public ElementId(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public override bool Equals(object obj) => obj is ElementId other && other.Value == Value;
        public override int GetHashCode() => Value.GetHashCode();
        public override string ToString() => Value.ToString(CultureInfo.InvariantCulture);
    }

    public class ElementSet
    {
    }

    public class Document
    {
        private readonly List<Element> _elements = new List<Element>();
        private long _nextId = 1000;

        /// <summary>
        /// What BrowserOrganization.GetCurrentBrowserOrganizationForSheets gives; null means none.
        /// </summary>
        public BrowserOrganization SheetBrowserOrganization { get; set; }

        internal IEnumerable<Element> Elements => _elements;
        internal int ElementCount => _elements.Count;

        public Element GetElement(ElementId id)
        {
            return id == null ? null : _elements.FirstOrDefault(element => element.Id.Equals(id));
        }

        public void Regenerate()
        {
        }

        internal ElementId Add(Element element)
        {
            _elements.Add(element);
            return new ElementId(_nextId++);
        }

        internal void RemoveElementsFrom(int count)
        {
            _elements.RemoveRange(count, _elements.Count - count);
        }
    }

    public class Category
    {
        internal Category(BuiltInCategory builtInCategory)
        {
            Id = new ElementId((long)builtInCategory);
        }

        public ElementId Id { get; }
    }

    public class Definition
    {
        internal Definition(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// The storage type follows the first value: double, int, ElementId, else string. A set of
    /// another type, or of a read-only parameter, throws.
    /// </summary>
    public class Parameter
    {
        private object _value;

        public Parameter(ElementId id, string name, object value)
        {
            Id = id;
            Definition = new Definition(name);
            StorageType = value is double ? StorageType.Double
                : value is int ? StorageType.Integer
                : value is ElementId ? StorageType.ElementId
                : StorageType.String;
            _value = value;
        }

        public ElementId Id { get; }
        public Definition Definition { get; }
        public StorageType StorageType { get; }
        public bool IsReadOnly { get; set; }

        public double AsDouble() => _value is double value ? value : 0;
        public int AsInteger() => _value is int value ? value : 0;
        public string AsString() => _value as string;
        public ElementId AsElementId() => _value as ElementId ?? ElementId.InvalidElementId;
        /// <summary>
        /// This gives the raw stored value in the invariant culture. Revit's AsValueString formats
        /// the value with the project's units, and for an ElementId it gives the element's name.
        /// </summary>
        public string AsValueString() => Convert.ToString(_value, CultureInfo.InvariantCulture);

        public bool Set(double value) => SetValue(value, StorageType.Double);
        public bool Set(int value) => SetValue(value, StorageType.Integer);
        public bool Set(string value) => SetValue(value, StorageType.String);
        public bool Set(ElementId value) => SetValue(value, StorageType.ElementId);

        internal Parameter Copy() => new Parameter(Id, Definition.Name, _value) { IsReadOnly = IsReadOnly };

        internal Parameter CopyEmpty()
        {
            object empty = StorageType == StorageType.Double ? 0.0
                : StorageType == StorageType.Integer ? 0
                : StorageType == StorageType.ElementId ? ElementId.InvalidElementId
                : (object)null;
            return new Parameter(Id, Definition.Name, empty) { IsReadOnly = IsReadOnly };
        }

        private bool SetValue(object value, StorageType storageType)
        {
            // Revit also throws for a read-only parameter. For a value of the wrong storage type,
            // though, Revit's Set returns false instead of throwing.
            if (IsReadOnly || storageType != StorageType)
            {
                throw new InvalidOperationException("Параметр " + Definition.Name + " нельзя изменить.");
            }

            _value = value;
            return true;
        }
    }

    public class Element
    {
        public Element(Document document, BuiltInCategory? category = null, ElementId ownerViewId = null)
        {
            Document = document;
            Category = category.HasValue ? new Category(category.Value) : null;
            OwnerViewId = ownerViewId ?? ElementId.InvalidElementId;
            Id = document.Add(this);
        }

        public Document Document { get; }
        public ElementId Id { get; private set; }
        public Category Category { get; private set; }
        public ElementId OwnerViewId { get; private set; }
        public List<Parameter> Parameters { get; private set; } = new List<Parameter>();
        private ElementId TypeId { get; set; } = ElementId.InvalidElementId;

        public Parameter LookupParameter(string name)
        {
            return Parameters.FirstOrDefault(parameter => parameter.Definition.Name == name);
        }

        public ElementId GetTypeId() => TypeId;

        public ElementId ChangeTypeId(ElementId typeId)
        {
            TypeId = typeId;
            return Id;
        }

        public BoundingBoxXYZ get_BoundingBox(View view) => null;

        /// <summary>
        /// Adds a copy of this element, of the same class, with copies of its parameters, owned by
        /// the given view.
        /// </summary>
        internal Element CopyTo(ElementId ownerViewId)
        {
            var copy = (Element)MemberwiseClone();
            copy.Parameters = Parameters.Select(parameter => parameter.Copy()).ToList();
            copy.OwnerViewId = ownerViewId;
            copy.Id = Document.Add(copy);
            return copy;
        }
    }

    /// <summary>
    /// A family type. Its parameters are the values its new instances start with.
    /// </summary>
    public class ElementType : Element
    {
        public ElementType(Document document, BuiltInCategory category) : base(document, category)
        {
        }
    }

    public class FamilyInstance : Element
    {
        public FamilyInstance(ElementType type, ElementId ownerViewId)
            : base(type.Document, (BuiltInCategory)type.Category.Id.Value, ownerViewId)
        {
            ChangeTypeId(type.Id);
            Parameters.AddRange(type.Parameters.Select(parameter => parameter.Copy()));
        }
    }

    public class View : Element
    {
        private string _name;

        public View(Document document, ViewType viewType, string name) : base(document)
        {
            ViewType = viewType;
            Name = name;
        }

        public ViewType ViewType { get; }
        public bool IsTemplate { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                if (string.IsNullOrWhiteSpace(value)
                    || (ViewType != ViewType.DrawingSheet && Document.Elements.OfType<View>().Any(view => view != this && view.ViewType == ViewType && view.Name == value)))
                {
                    throw new ArgumentException("Имя вида «" + value + "» пустое или уже занято.");
                }

                _name = value;
            }
        }

        /// <summary>
        /// Sheets and rendering views can't be duplicated, in either way.
        /// </summary>
        public bool CanViewBeDuplicated(ViewDuplicateOption duplicateOption)
        {
            // The option is ignored here. In Revit the answer can depend on which duplicate option
            // is asked for.
            return ViewType != ViewType.DrawingSheet && ViewType != ViewType.Rendering;
        }

        public ElementId Duplicate(ViewDuplicateOption duplicateOption)
        {
            if (!CanViewBeDuplicated(duplicateOption))
            {
                throw new InvalidOperationException("Вид «" + Name + "» нельзя продублировать так.");
            }

            var copy = (View)CopyTo(ElementId.InvalidElementId);
            // The new name ends with the element id of the copy. Revit names a duplicate "Name
            // Copy 1", "Copy 2" and so on.
            copy._name = Name + " Copy " + copy.Id;
            if (duplicateOption == ViewDuplicateOption.WithDetailing)
            {
                foreach (Element element in new FilteredElementCollector(Document, Id).ToElements())
                {
                    element.CopyTo(copy.Id);
                }
            }

            return copy.Id;
        }
    }

    public class ViewSchedule : View
    {
        public ViewSchedule(Document document, string name) : base(document, ViewType.Schedule, name)
        {
        }
    }

    public class ViewSheet : View
    {
        private string _sheetNumber;

        private ViewSheet(Document document, bool isPlaceholder) : base(document, ViewType.DrawingSheet, "Unnamed")
        {
            IsPlaceholder = isPlaceholder;
            int number = 1;
            while (IsSheetNumberTaken(number.ToString(CultureInfo.InvariantCulture)))
            {
                number++;
            }

            _sheetNumber = number.ToString(CultureInfo.InvariantCulture);
            ViewSheet firstSheet = document.Elements.OfType<ViewSheet>().FirstOrDefault(sheet => sheet != this);
            if (firstSheet != null)
            {
                Parameters.AddRange(firstSheet.Parameters.Select(parameter => parameter.CopyEmpty()));
            }
        }

        public bool IsPlaceholder { get; }

        public string SheetNumber
        {
            get => _sheetNumber;
            set
            {
                if (string.IsNullOrWhiteSpace(value) || IsSheetNumberTaken(value))
                {
                    throw new ArgumentException("Номер листа «" + value + "» пустой или уже занят.");
                }

                _sheetNumber = value;
            }
        }

        /// <summary>
        /// An invalid type id gives a sheet with no title block; any other id must name a title
        /// block type, and an instance of it is placed on the new sheet.
        /// </summary>
        public static ViewSheet Create(Document document, ElementId titleBlockTypeId)
        {
            ElementType titleBlockType = null;
            if (!titleBlockTypeId.Equals(ElementId.InvalidElementId))
            {
                titleBlockType = document.GetElement(titleBlockTypeId) as ElementType;
                if (titleBlockType?.Category?.Id.Value != (long)BuiltInCategory.OST_TitleBlocks)
                {
                    throw new ArgumentException("Элемент " + titleBlockTypeId + " не является типом основной надписи.");
                }
            }

            var sheet = new ViewSheet(document, false);
            if (titleBlockType != null)
            {
                new FamilyInstance(titleBlockType, sheet.Id);
            }

            return sheet;
        }

        public static ViewSheet CreatePlaceholder(Document document)
        {
            return new ViewSheet(document, true);
        }

        private bool IsSheetNumberTaken(string number)
        {
            return Document.Elements.OfType<ViewSheet>().Any(sheet => sheet != this && string.Equals(sheet.SheetNumber, number, StringComparison.OrdinalIgnoreCase));
        }
    }

    public class Viewport : Element
    {
        private readonly XYZ _boxCenter;

        private Viewport(Document document, ElementId viewSheetId, ElementId viewId, XYZ boxCenter) : base(document, null, viewSheetId)
        {
            ViewId = viewId;
            _boxCenter = boxCenter;
        }

        public ElementId ViewId { get; }
        public ViewportRotation Rotation { get; set; }
        public XYZ LabelOffset { get; set; } = XYZ.Zero;
        public double LabelLineLength { get; set; }

        public XYZ GetBoxCenter() => _boxCenter;

        public static bool CanAddViewToSheet(Document document, ElementId viewSheetId, ElementId viewId)
        {
            var sheet = document.GetElement(viewSheetId) as ViewSheet;
            var view = document.GetElement(viewId) as View;
            return sheet != null && !sheet.IsPlaceholder
                && view != null && !view.IsTemplate && !(view is ViewSheet) && !(view is ViewSchedule)
                && (view.ViewType == ViewType.Legend || !document.Elements.OfType<Viewport>().Any(viewport => viewport.ViewId.Equals(viewId)));
        }

        public static Viewport Create(Document document, ElementId viewSheetId, ElementId viewId, XYZ point)
        {
            if (!CanAddViewToSheet(document, viewSheetId, viewId))
            {
                throw new ArgumentException("Вид " + viewId + " нельзя разместить на листе " + viewSheetId + ".");
            }

            return new Viewport(document, viewSheetId, viewId, point);
        }
    }

    public class ScheduleSheetInstance : Element
    {
        private ScheduleSheetInstance(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin) : base(document, null, viewSheetId)
        {
            ScheduleId = scheduleId;
            Point = origin;
        }

        public ElementId ScheduleId { get; }
        public XYZ Point { get; set; }
        public bool IsTitleblockRevisionSchedule { get; set; }

        public static ScheduleSheetInstance Create(Document document, ElementId viewSheetId, ElementId scheduleId, XYZ origin)
        {
            if (!(document.GetElement(viewSheetId) is ViewSheet) || !(document.GetElement(scheduleId) is ViewSchedule))
            {
                throw new ArgumentException("Спецификацию " + scheduleId + " нельзя разместить на листе " + viewSheetId + ".");
            }

            return new ScheduleSheetInstance(document, viewSheetId, scheduleId, origin);
        }
    }

    public class FilteredElementCollector : IEnumerable<Element>
    {
        private IEnumerable<Element> _elements;

        public FilteredElementCollector(Document document)
        {
            _elements = document.Elements;
        }

        /// <summary>
        /// Only the elements that the view owns.
        /// </summary>
        public FilteredElementCollector(Document document, ElementId viewId)
        {
            // Revit's view-scoped collector gives the elements visible in the view, including
            // model elements that no view owns, and it requires a valid view id. This stub checks
            // the id against nothing.
            _elements = document.Elements.Where(element => element.OwnerViewId.Equals(viewId));
        }

        public FilteredElementCollector OfCategory(BuiltInCategory category)
        {
            _elements = _elements.Where(element => element.Category?.Id.Value == (long)category);
            return this;
        }

        public FilteredElementCollector OfClass(Type type)
        {
            _elements = _elements.Where(type.IsInstanceOfType);
            return this;
        }

        public FilteredElementCollector WhereElementIsNotElementType()
        {
            _elements = _elements.Where(element => !(element is ElementType));
            return this;
        }

        /// <summary>
        /// Revit throws if a collector is read before any filter has been applied. This stub
        /// returns every element of the document.
        /// </summary>
        public IList<Element> ToElements() => _elements.ToList();

        public IEnumerator<Element> GetEnumerator() => ToElements().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class XYZ
    {
        public static readonly XYZ Zero = new XYZ(0, 0, 0);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    /// <summary>
    /// Only the identity exists here, and elements have no location, so a copy keeps its place.
    /// </summary>
    public class Transform
    {
        public static Transform Identity { get; } = new Transform();
    }

    public class CopyPasteOptions
    {
    }

    public static class ElementTransformUtils
    {
        /// <summary>
        /// Copies the elements that the source view owns into the destination view, all or none.
        /// </summary>
        public static ICollection<ElementId> CopyElements(View sourceView, ICollection<ElementId> elementsToCopy, View destinationView, Transform additionalTransform, CopyPasteOptions options)
        {
            List<Element> elements = elementsToCopy.Select(id => sourceView.Document.GetElement(id)).ToList();
            if (elements.Any(element => element == null || !element.OwnerViewId.Equals(sourceView.Id)))
            {
                throw new ArgumentException("Не все элементы принадлежат исходному виду.");
            }

            return elements.Select(element => element.CopyTo(destinationView.Id).Id).ToList();
        }
    }

    public class Transaction
    {
        private readonly Document _document;
        private TransactionStatus _status = TransactionStatus.Uninitialized;
        private int _elementCountAtStart;

        public Transaction(Document document, string name)
        {
            _document = document;
        }

        public TransactionStatus Start()
        {
            // Revit also refuses to start a transaction while another one is open on the same
            // document. This stub only checks this one transaction's own status.
            if (_status != TransactionStatus.Uninitialized)
            {
                throw new InvalidOperationException("Транзакция уже начата.");
            }

            _elementCountAtStart = _document.ElementCount;
            return _status = TransactionStatus.Started;
        }

        public TransactionStatus Commit()
        {
            RequireStarted();
            return _status = TransactionStatus.Committed;
        }

        public TransactionStatus RollBack()
        {
            RequireStarted();
            _document.RemoveElementsFrom(_elementCountAtStart);
            return _status = TransactionStatus.RolledBack;
        }

        public bool HasStarted() => _status != TransactionStatus.Uninitialized;

        public TransactionStatus GetStatus() => _status;

        private void RequireStarted()
        {
            if (_status != TransactionStatus.Started)
            {
                throw new InvalidOperationException("Транзакция не открыта.");
            }
        }
    }

    public class FolderItemInfo
    {
        internal FolderItemInfo(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    /// <summary>
    /// Groups sheets by the values of the folder parameters, outermost first, and sorts them by the
    /// sorting parameter in the sorting order.
    /// </summary>
    public class BrowserOrganization
    {
        private readonly Document _document;
        private readonly IList<ElementId> _folderParameterIds;

        public BrowserOrganization(Document document, IList<ElementId> folderParameterIds, ElementId sortingParameterId, SortingOrder sortingOrder)
        {
            _document = document;
            _folderParameterIds = folderParameterIds;
            SortingParameterId = sortingParameterId;
            SortingOrder = sortingOrder;
        }

        public ElementId SortingParameterId { get; }
        public SortingOrder SortingOrder { get; }

        public static BrowserOrganization GetCurrentBrowserOrganizationForSheets(Document document)
        {
            return document.SheetBrowserOrganization;
        }

        /// <summary>
        /// A sheet without a folder parameter gets an empty folder name at that level.
        /// </summary>
        public IList<FolderItemInfo> GetFolderItems(ElementId elementId)
        {
            Element element = _document.GetElement(elementId);
            return _folderParameterIds
                .Select(id => element.Parameters.FirstOrDefault(parameter => parameter.Id.Equals(id))?.AsValueString() ?? string.Empty)
                .Select(name => new FolderItemInfo(name))
                .ToList();
        }
    }
}
