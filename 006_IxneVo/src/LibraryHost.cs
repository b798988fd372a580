/*
 * Loads a plugin assembly, creates one UI element from a named class in it and shows that element
 * as the grid's child. The HostParams constructor tries three file locations in order and finds
 * the type by ClassName. When the class has a string constructor, it passes the parameters as a
 * JSON string. An early return leaves the grid without a child. CallDLLOnLoad, called from
 * HostedItem, invokes an OnLoad method that is looked up for one particular class only.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace IxneVo
{
    class LibraryHost : Grid
    {
        MethodInfo _onLoadInfo;

        internal void CallDLLOnLoad()
        {
            // Does nothing unless OnLoad was found and a child element exists; the method is
            // called with no arguments.
            if (_onLoadInfo != null && Children.Count > 0 && Children[0] != null)
            {
                _onLoadInfo.Invoke(Children[0], null);
            }
        }

        public LibraryHost(object Obj)
        {
            this.Children.Add((UIElement)Obj);
        }

        private string InitalizeApplicationParameters(HostParams myParams)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            // Null or empty values are left out, so Background "blue", empty ProgramFileParams,
            // AutoOpenSearch false and no DefaultViewType give
            // {"Background":"blue","AutoOpenSearch":"False"}.
            var addIfNotEmpty = new Action<string, string>((key, value) => { if (!value.IsNullOrEmpty()) parameters.Add(key, value); });
            
            addIfNotEmpty("Background", myParams.ApplicationBackground);
            addIfNotEmpty("NavAddress", myParams.ProgramFileParams);
            addIfNotEmpty("AutoOpenSearch", myParams.AutoOpenSearch.ToString());
            addIfNotEmpty("DefaultViewType", myParams.DefaultViewType);

            return parameters.ToJSON();
        }

        private Assembly LoadHostedLibrary(string[] pathsToCheck)
        {
            try
            {
                Assembly plugin = null;
                // Tries the path as given, then relative to the executable's folder, then its
                // ServiceManager subfolder. The first file that exists is loaded, and a load
                // failure returns null rather than trying the next path.
                foreach (var path in pathsToCheck)
                {
                    if (File.Exists(path))
                    {
                        plugin = Assembly.LoadFrom(path);
                        break;
                    }
                }
                return plugin;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public LibraryHost(HostParams myParams)
        {
            Assembly plugin = null;
            string ExecutionPath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            plugin = LoadHostedLibrary(new[]{
                myParams.ProgramFileFullPath,
                ExecutionPath + "\\" + myParams.ProgramFileFullPath,
                ExecutionPath + "\\ServiceManager\\" +  myParams.ProgramFileFullPath
            });

            if (null == plugin)
                return;

            Type t = plugin.GetType(myParams.ClassName);
            UIElement pluginElement = null;
            // A class the library does not hold leaves the host empty too.
            if (null == t)
                return;

            var constructor = t.GetConstructor(new Type[] { typeof(String) });
            if (null != constructor )
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                var jsonSettings = InitalizeApplicationParameters(myParams);
                pluginElement = Activator.CreateInstance(t, flags, null, new object[] { jsonSettings }, null) as UIElement;
            }
            else
            {
                pluginElement = Activator.CreateInstance(t) as UIElement;
            }

            if (t.FullName == "CyviViaTaskHistoryDLL.MainGrid")
                _onLoadInfo = t.GetMethod("OnLoad");
            
            this.Children.Add(pluginElement);
        }

        public void ShowWindow()
        {
            this.Visibility = Visibility.Visible;
            this.Focus();
        }

        public void HideWindow()
        {
            this.Visibility = Visibility.Hidden;
        }
    }
}
