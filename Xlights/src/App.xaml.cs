using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.IO;
using System.Reflection;

namespace Xlights
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    internal partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            // Hooked before anything else loads so add-on dependencies resolve from the
            // Controllers folder.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            base.OnStartup(e);
            LoadControllers();

            // "-p" as the first argument opens the playlist player instead of the main window.
            if (e.Args.Length > 0 && e.Args[0].ToLower() == "-p")
                StartupUri = new Uri("/Xlights;component/PlaylistPlayer.xaml", UriKind.Relative);
            else
                StartupUri = new Uri("/Xlights;component/MainWindow.xaml", UriKind.Relative);
        }

        /// <summary>
        /// Loads the add-ons of the Controllers folder that hold a controller factory, so the
        /// connection dialog and saved shows find them. Each file is opened through a ProxyDomain
        /// in a child domain first; a file that is no assembly is passed over.
        /// </summary>
        void LoadControllers()
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Controllers");
            if (!Directory.Exists(folder))
                return;

            AppDomain domain = AppDomain.CreateDomain("Controllers");
            try
            {
                var proxy = (Utilities.ProxyDomain)domain.CreateInstanceAndUnwrap(typeof(Utilities.ProxyDomain).Assembly.FullName, typeof(Utilities.ProxyDomain).FullName);
                foreach (string file in Directory.GetFiles(folder, "*.dll"))
                {
                    try
                    {
                        if (proxy.GetAssembly(file).GetTypes().Any(t => t.GetInterface("Xlights.IControllerFactory") != null))
                            Assembly.LoadFrom(file);
                    }
                    catch (Exception ex)
                    {
                        Trace.WriteLine(file + ": " + ex.Message);
                    }
                }
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Exception ex = e.ExceptionObject as Exception;
            if (ex != null)
                Xceed.Wpf.Toolkit.MessageBox.Show(ex.Message, "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Keeps only the simple name of the full assembly name, which may be the simple name alone.
            string name = new AssemblyName(args.Name).Name;
            // Satellite resource lookups return null so the normal fallback to neutral resources
            // applies.
            if (name.EndsWith(".resources"))
                return null;

            // Has this dependency already been loaded?
            foreach (Assembly currAsm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Compare(currAsm.FullName, args.Name) == 0)
                    return currAsm;
            } 

            // Add-ons live in a Controllers folder under the application directory, loaded by
            // simple name plus ".dll".
            string filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Controllers\" + name + ".dll");
            if (File.Exists(filename))
                return Assembly.LoadFrom(filename);

            return null;
        }
    }
}
