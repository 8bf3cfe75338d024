/*
 * BasePlugin is the base for plugin classes written in Python. Install replaces any active plugin
 * with the same Python class name, runs Execute, and records the new instance in
 * App.Plugins.ActivePlugins. Uninstall is the hook called on each replaced instance. PluginInfo
 * carries the metadata for a feed entry or a local script file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DesktopClient.Model;
using DesktopClient.View;
using IronPython.Runtime.Types;

namespace DesktopClient.Logic
{
  public class BasePlugin
  {
    public virtual void Execute()
    {
    }

    public virtual bool Install()
    {
      // delete all previous instances of the plugin; the Python classes of all plugins share one
      // CLR type, so a plugin is known by its class name
      foreach (var oldPlugin in App.Plugins.ActivePlugins.Where(c => PythonType.Get__name__(DynamicHelpers.GetPythonType(c)) == PythonType.Get__name__(DynamicHelpers.GetPythonType(this))).ToList()) {
        // The old instance leaves the list before its Uninstall runs.
        App.Plugins.ActivePlugins.Remove(oldPlugin);
        oldPlugin.Uninstall();
      }

      // If Execute throws, the error is logged and false returned. The new instance is then not
      // added, and the instances replaced above stay removed.
      try {
        this.Execute();
        App.Plugins.ActivePlugins.Add(this);
        return true;
      }
      catch (Exception error) {
        Log.Information(error, "Error while installing plugin " + this.GetType().Name);
        return false;
      }
    }

    public virtual void Uninstall()
    {
    }
  }


  public class PluginInfo
  {
    public PluginInfo()
    {
      // Stays unless the feed or script sets a required version; see the version check in
      // GetAvailablePlugins.
      RequiredVersion = new Version(99999, 99999);
    }

    public string Name { get; set; }

    public string Description { get; set; }

    public Version Version { get; set; }

    public Version RequiredVersion { get; set; }

    public string Author { get; set; }

    public string Url { get; set; }

    public string Category { get; set; }

    public string Stability { get; set; }

    public bool Installed { get; set; }

    public bool HasUpdate { get; set; }

    public string FilePath { get; set; }
  }
}
