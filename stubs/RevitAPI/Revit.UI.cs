/*
 * Stand-in for Revit's API (RevitAPIUI.dll and the attributes of RevitAPI.dll), not Revit itself:
 * the members the add-in calls, written from its calls. There is no Revit window: MainWindowHandle
 * is zero and TaskDialog.Show writes its title and text to the console. The public constructors are
 * here only so that a host example or test can do Revit's part.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode)
        {
            Mode = mode;
        }

        public TransactionMode Mode { get; }
    }
}

namespace Autodesk.Revit.UI
{
    public enum Result
    {
        Failed = -1,
        Succeeded = 0,
        Cancelled = 1
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class UIApplication
    {
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        /// <summary>
        /// Null when no document is open.
        /// </summary>
        public UIDocument ActiveUIDocument { get; }

        public IntPtr MainWindowHandle => IntPtr.Zero;
    }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
        public Selection.Selection Selection { get; } = new Selection.Selection();
    }

    public static class TaskDialog
    {
        public static void Show(string title, string mainInstruction)
        {
            Console.WriteLine("[" + title + "]");
            Console.WriteLine(mainInstruction);
        }
    }
}

namespace Autodesk.Revit.UI.Selection
{
    public class Selection
    {
        private List<ElementId> _ids = new List<ElementId>();

        public ICollection<ElementId> GetElementIds()
        {
            return new List<ElementId>(_ids);
        }

        public void SetElementIds(ICollection<ElementId> elementIds)
        {
            _ids = new List<ElementId>(elementIds);
        }
    }
}
