using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using CopySheets;
using System;

namespace HostExample
{
    /// <summary>
    /// Does Revit's part of running the command, against the stand-in API: a document with a few
    /// sheets, the UI objects that Revit hands in, then Execute and its Result and message.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var doc = new Document();
            foreach (string number in new[] { "A1", "A2", "A10" })
            {
                ViewSheet sheet = ViewSheet.Create(doc, ElementId.InvalidElementId);
                sheet.SheetNumber = number;
                sheet.Name = "Лист " + number;
            }

            var commandData = new ExternalCommandData(new UIApplication(new UIDocument(doc)));
            string message = string.Empty;
            try
            {
                Result result = new CopySheetsCommand().Execute(commandData, ref message, new ElementSet());
                Console.WriteLine("Result: " + result);
                Console.WriteLine("Message: " + message);
            }
            catch (Exception ex)
            {
                // Under Mono, Execute can't be compiled: it creates the WPF window and Mono has no PresentationFramework.
                Console.WriteLine(ex);
            }
        }
    }
}
