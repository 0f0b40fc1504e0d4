// Stand-in for the Revit API's UI, attribute and application classes (Revit is a host program and
// is not available here). TaskDialog writes to the console.

namespace Autodesk.Revit.UI
{
    using Autodesk.Revit.DB;

    public enum Result { Succeeded, Failed, Cancelled }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    public sealed class ExternalCommandData
    {
        public UIApplication Application { get; set; } = new();
    }

    public sealed class UIApplication
    {
        public UIDocument? ActiveUIDocument { get; set; }
    }

    public sealed class UIDocument
    {
        public UIDocument(Document document) { Document = document; }
        public Document Document { get; }
        public View? ActiveView { get; set; }
    }

    public static class TaskDialog
    {
        /// <summary>
        /// Writes the title and instruction to the console and returns nothing, where Revit's
        /// TaskDialog.Show opens a modal dialog and returns the button pressed.
        /// </summary>
        public static void Show(string title, string mainInstruction) => Console.WriteLine($"{title}\n{mainInstruction}");
    }
}

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode { Manual }
    public enum RegenerationOption { Manual }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TransactionAttribute : Attribute
    {
        public TransactionAttribute(TransactionMode mode) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class RegenerationAttribute : Attribute
    {
        public RegenerationAttribute(RegenerationOption option) { }
    }
}

namespace Autodesk.Revit.ApplicationServices
{
    public sealed class Application
    {
        public string VersionNumber { get; set; } = "";
    }
}
