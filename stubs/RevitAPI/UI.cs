// Stand-in for the Revit API's UI: add-in interfaces, the ribbon, and TaskDialog and
// FileSaveDialog as plain WinForms dialogs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace Autodesk.Revit.Attributes
{
    public enum TransactionMode
    {
        Manual,
        ReadOnly,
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
        Cancelled = 1,
    }

    public interface IExternalApplication
    {
        Result OnStartup(UIControlledApplication application);
        Result OnShutdown(UIControlledApplication application);
    }

    public interface IExternalCommand
    {
        Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements);
    }

    /// <summary>
    /// An empty class here, unlike Revit's ElementSet, which is a collection of elements with
    /// members such as Insert and Size.
    /// </summary>
    public class ElementSet { }

    public class UIDocument
    {
        public UIDocument(Document document)
        {
            Document = document;
        }

        public Document Document { get; }
    }

    public class UIApplication
    {
        /// <summary>
        /// Built from a UIDocument here, unlike Revit, where UIApplication is built from an
        /// Application.
        /// </summary>
        public UIApplication(UIDocument activeUIDocument)
        {
            ActiveUIDocument = activeUIDocument;
        }

        public UIDocument ActiveUIDocument { get; }
    }

    public class ExternalCommandData
    {
        public ExternalCommandData(UIApplication application)
        {
            Application = application;
        }

        public UIApplication Application { get; }
    }

    public class PushButtonData
    {
        public PushButtonData(string name, string text, string assemblyName, string className)
        {
            Name = name;
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }

        public string Name { get; }
        public string Text { get; set; }
        public string AssemblyName { get; }
        public string ClassName { get; }
        public string ToolTip { get; set; }
        public object LargeImage { get; set; }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public List<PushButtonData> Buttons { get; } = new List<PushButtonData>();

        /// <summary>
        /// Returns the PushButtonData it was given, unlike Revit, where AddItem returns the ribbon
        /// item it creates.
        /// </summary>
        public PushButtonData AddItem(PushButtonData data)
        {
            Buttons.Add(data);
            return data;
        }
    }

    public class UIControlledApplication
    {
        public List<RibbonPanel> Panels { get; } = new List<RibbonPanel>();

        public RibbonPanel CreateRibbonPanel(string panelName)
        {
            var panel = new RibbonPanel(panelName);
            Panels.Add(panel);
            return panel;
        }
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Yes = 2,
        No = 4,
        Cancel = 8,
        Retry = 16,
        Close = 32,
    }

    public enum TaskDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
        Retry = 4,
        Yes = 6,
        No = 7,
        Close = 8,
    }

    /// <summary>
    /// A modal window titled with the dialog title, showing the text and one button per common
    /// button; closing it otherwise answers Cancel.
    /// </summary>
    public static class TaskDialog
    {
        public static TaskDialogResult Show(string title, string mainInstruction) =>
            Show(title, mainInstruction, TaskDialogCommonButtons.Close);

        public static TaskDialogResult Show(string title, string mainInstruction, TaskDialogCommonButtons buttons)
        {
            using (var form = new Form { Text = title, Width = 420, Height = 220, TopMost = true, StartPosition = FormStartPosition.CenterScreen })
            {
                var result = TaskDialogResult.Cancel;
                var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36, FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft };
                var label = new Label { Name = "text", Text = mainInstruction, Dock = DockStyle.Fill, Padding = new Padding(8) };
                form.Controls.Add(label);
                form.Controls.Add(row);
                foreach (var (button, answer) in new[]
                {
                    (TaskDialogCommonButtons.Close, TaskDialogResult.Close),
                    (TaskDialogCommonButtons.Cancel, TaskDialogResult.Cancel),
                    (TaskDialogCommonButtons.Retry, TaskDialogResult.Retry),
                    (TaskDialogCommonButtons.No, TaskDialogResult.No),
                    (TaskDialogCommonButtons.Yes, TaskDialogResult.Yes),
                    (TaskDialogCommonButtons.Ok, TaskDialogResult.Ok),
                })
                {
                    if ((buttons & button) != 0)
                    {
                        var control = new Button { Text = button.ToString() };
                        control.Click += (s, e) => { result = answer; form.Close(); };
                        row.Controls.Add(control);
                    }
                }
                form.ShowDialog();
                return result;
            }
        }
    }

    public enum ItemSelectionDialogResult
    {
        Canceled,
        Confirmed,
    }

    /// <summary>
    /// A modal window with the path to save to: the current folder and InitialFileName.
    /// </summary>
    public class FileSaveDialog
    {
        readonly string filter;
        string selectedPath;

        public FileSaveDialog(string filter)
        {
            this.filter = filter;
        }

        public string Title { get; set; } = "Save";
        public string InitialFileName { get; set; } = "";

        public ItemSelectionDialogResult Show()
        {
            using (var form = new Form { Text = Title, Width = 520, Height = 130, TopMost = true, StartPosition = FormStartPosition.CenterScreen })
            {
                var path = new TextBox { Name = "path", Text = Path.Combine(Environment.CurrentDirectory, InitialFileName), Location = new Point(8, 8), Width = 490 };
                // Only the filter's first part is used, and only as a label. Any typed path is
                // accepted, unlike Revit's FileSaveDialog, a standard save dialog that filters
                // files by the filter.
                var kind = new Label { Text = filter.Split('|')[0], Location = new Point(8, 36), AutoSize = true };
                var save = new Button { Text = "Save", DialogResult = DialogResult.OK, Location = new Point(340, 60) };
                var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(420, 60) };
                form.Controls.AddRange(new Control[] { path, kind, save, cancel });
                form.AcceptButton = save;
                form.CancelButton = cancel;
                if (form.ShowDialog() != DialogResult.OK || path.Text.Trim() == "")
                {
                    return ItemSelectionDialogResult.Canceled;
                }
                selectedPath = Path.GetFullPath(path.Text.Trim());
                return ItemSelectionDialogResult.Confirmed;
            }
        }

        public ModelPath GetSelectedModelPath() => new ModelPath(selectedPath);
    }
}
