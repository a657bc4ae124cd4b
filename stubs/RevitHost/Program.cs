// Stand-in for Revit.exe: reads an add-in manifest, starts the add-in's application class,
// opens a model file as the active document and runs a ribbon button's command when pressed.
// Usage: mono RevitHost.exe <manifest.addin> <model.json>
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace RevitHost
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("Usage: RevitHost.exe <manifest.addin> <model.json>");
                return 2;
            }
            var manifest = Path.GetFullPath(args[0]);
            // Only the first AddIn entry whose Type is Application is started, and First throws
            // when there is none. Revit itself loads every AddIn entry in the manifest, command
            // entries included.
            var addIn = XDocument.Load(manifest).Root.Elements("AddIn").First(e => (string)e.Attribute("Type") == "Application");
            var assemblyPath = Path.Combine(Path.GetDirectoryName(manifest), (string)addIn.Element("Assembly"));
            // As Revit does, assemblies the add-in needs are also looked up in its folder.
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                var candidate = Path.Combine(Path.GetDirectoryName(assemblyPath), new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(candidate) ? Assembly.LoadFrom(candidate) : null;
            };
            var application = (IExternalApplication)Activator.CreateInstance(
                Assembly.LoadFrom(assemblyPath).GetType((string)addIn.Element("FullClassName"), true), true);

            var uiApplication = new UIControlledApplication();
            var started = application.OnStartup(uiApplication);
            Console.WriteLine("OnStartup: " + started);
            if (started != Result.Succeeded)
            {
                return 1;
            }
            var document = ModelFile.Load(args[1]);
            var commandData = new ExternalCommandData(new UIApplication(new UIDocument(document)));

            var window = new Form { Text = "Revit (stand-in) - " + Path.GetFileName(document.PathName), Width = 480, Height = 160 };
            var status = new Label { Name = "status", Dock = DockStyle.Bottom, Height = 24 };
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill };
            foreach (var data in uiApplication.Panels.SelectMany(p => p.Buttons))
            {
                var button = new Button { Name = data.Name, Text = data.Text, AutoSize = true };
                button.Click += (s, e) =>
                {
                    var command = (IExternalCommand)Activator.CreateInstance(
                        Assembly.LoadFrom(data.AssemblyName).GetType(data.ClassName, true), true);
                    var message = "";
                    // The message and element set that the command fills are ignored here, whereas
                    // Revit shows the message when Execute returns Failed.
                    var result = command.Execute(commandData, ref message, new ElementSet());
                    status.Text = data.Text + ": " + result;
                    Console.WriteLine(status.Text);
                };
                buttons.Controls.Add(button);
            }
            window.Controls.Add(buttons);
            window.Controls.Add(status);
            window.FormClosed += (s, e) => Console.WriteLine("OnShutdown: " + application.OnShutdown(uiApplication));
            System.Windows.Forms.Application.Run(window);
            return 0;
        }
    }
}
