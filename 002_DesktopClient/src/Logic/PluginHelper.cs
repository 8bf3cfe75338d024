/*
 * Manages plugins stored as .auto files in a Macros folder, found under the user's Documents
 * directory and the executable name from App.WhiteLabel. GetAvailablePlugins reads an XML feed.
 * GetInstalledPlugins scans the local files for Python-style metadata assignments. GetPlugins
 * merges the two by name to flag installed entries and updates. InstallPlugin downloads an entry's
 * Url into the folder and can run it in App.Console, and UninstallPlugin deletes the file.
 * Failures are logged through ExceptionManager and turned into empty lists or false rather than
 * thrown.
 */
namespace DesktopClient.Logic
{
  using System;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.IO;
  using System.Linq;
  using System.Xml.Linq;
  using DesktopClient.Model;
  using System.Text.RegularExpressions;

  public class PluginHelper
  {
    /// <summary>
    /// The protected constructor keeps other code on this shared instance, though subclasses can
    /// still create their own.
    /// </summary>
    static public readonly PluginHelper Instance = new PluginHelper();

    /// <summary>
    /// Raises change notifications whenever plugin objects are added or removed.
    /// </summary>
    public ObservableCollection<BasePlugin> ActivePlugins = new ObservableCollection<BasePlugin>();

    protected PluginHelper()
    {
    }
    
    public void ShowManagerWindow()
    {
      View.PluginWindow.Show(null);
    }

    /// <summary>
    /// Returns feed entries compatible with App.Version. A failure in the download, the parse or
    /// the missing plugins root is logged and yields an empty list. A bad single entry is logged
    /// and skipped on its own.
    /// </summary>
    public List<PluginInfo> GetAvailablePlugins()
    {
      var result = new List<PluginInfo>();
      try {
        var client = App.Connection.CreateWebClient();
        var xmlData = client.DownloadString("http://plugins.example/updates/plugins.xml");
        var xml = XDocument.Parse(xmlData);
        var plugins = xml.Element("plugins").Elements("plugin");
        foreach (var node in plugins) {
          try {
            // Every one of these child elements must exist, because a missing one makes .Value
            // throw and the catch below skips the entry. Version.Parse needs at least major.minor,
            // e.g. "1.2".
            var plugin = new PluginInfo {
              Name = node.Element("name").Value,
              Version = Version.Parse(node.Element("version").Value),
              Category = node.Element("category").Value,
              Stability = node.Element("stability").Value,
              Author = node.Element("author").Value,
              Description = node.Element("description").Value,
              Url = node.Element("url").Value,
            };
            var requiredElement = node.Element("required");
            if (requiredElement != null) {
              plugin.RequiredVersion = new Version(requiredElement.Value);
            }
            // With no required element, the constructor's 99999.99999 default stays, so the entry
            // is dropped here unless App.Version is even higher. An entry requiring 2.1 is kept on
            // an app at 2.1 or later.
            if (plugin.RequiredVersion > App.Version) {
              continue;
            }
            result.Add(plugin);
          }
          catch (Exception error) {
            ExceptionManager.Error(error, "PluginHelper", "Error while parsing plugin " + node);
          }
        }
      }
      catch (Exception error) {
        ExceptionManager.Error(error, "PluginHelper", "Error while retreiving list of available plugins");
      }
      return result;
    }


    /// <summary>
    /// Lists the local .auto files in path order. Each file becomes an entry marked Installed with
    /// version 0.0 until its text says otherwise.
    /// </summary>
    public List<PluginInfo> GetInstalledPlugins()
    {
      var result = new List<PluginInfo>();
      try {
        var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        path = Path.Combine(path, App.WhiteLabel.Executable, "Macros");
        if (Directory.Exists(path)) {
          foreach (var filePath in Directory.EnumerateFiles(path, "*.auto").OrderBy(c=>c)) {
            try {
              using (var file = File.OpenText(filePath)) {
                var name = Path.GetFileName(filePath).Replace(".auto", "");
                var plugin = new PluginInfo {
                  Name = name,
                  Installed = true,
                  Version = new Version(0, 0),
                };
                // Added before the text is parsed. A file whose metadata fails to parse, such as
                // an unparsable __version__, is still listed with whatever fields were set before
                // the error.
                result.Add(plugin);
                var content = file.ReadToEnd();
                file.Close();
                // Takes the first line of the form __version__ = '1.2', with single or double
                // quotes; the value itself cannot contain a quote.
                var versionMatch = Regex.Match(content, @".*__version__\s*?=\s*?['""]([^""']*?)['""].*", RegexOptions.Multiline);
                if (versionMatch.Success) {
                  plugin.Version = Version.Parse(versionMatch.Groups[1].Value);
                }
                var authorMatch = Regex.Match(content, @".*__author__\s*?=\s*?['""]([^""']*?)['""].*", RegexOptions.Multiline);
                if (authorMatch.Success) {
                  plugin.Author = authorMatch.Groups[1].Value;
                }
                var categoryMatch = Regex.Match(content, @".*__category__\s*?=\s*?['""]([^""']*?)['""].*", RegexOptions.Multiline);
                if (categoryMatch.Success) {
                  plugin.Category = categoryMatch.Groups[1].Value;
                }
                var requiredMatch = Regex.Match(content, @".*__required__\s*?=\s*?['""]([^""']*?)['""].*", RegexOptions.Multiline);
                if (requiredMatch.Success) {
                  plugin.RequiredVersion = Version.Parse(requiredMatch.Groups[1].Value);
                }
                // Allows one to three quote characters, so triple-quoted docstrings match. The
                // negated class also spans line breaks, so a multi-line docstring is captured
                // whole if it holds no quotes.
                var descMatch = Regex.Match(content, @".*__doc__\s*?=\s*?['""]{1,3}([^""']*?)['""]{1,3}.*", RegexOptions.Multiline);
                if (descMatch.Success) {
                  plugin.Description = descMatch.Groups[1].Value;
                }
                // Set only after every parse above succeeded, so entries that hit an error keep a
                // null FilePath.
                plugin.FilePath = filePath;
              }
            }
            catch (Exception error) {
              ExceptionManager.Error(error, "ConsoleHelper", "Error while parsing plugin information of " + filePath);
            }
          }
        }
      }
      catch (Exception error) {
        ExceptionManager.Error(error, "PluginHelper", "Error while retreiving list of installed plugins");
      }
      return result;
    }


    /// <summary>
    /// Names are matched exactly and case-sensitively. A local file with no feed entry is appended
    /// as it is, and a feed entry with a local copy is marked Installed.
    /// </summary>
    public List<PluginInfo> GetPlugins()
    {
      var available = GetAvailablePlugins();
      var installed = GetInstalledPlugins();
      foreach (var plugin in installed) {
        var availablePlugin = available.FirstOrDefault(c => c.Name == plugin.Name);
        if (availablePlugin == null) {
          available.Add(plugin);
        }
        else {
          availablePlugin.Installed = true;
          // Compares feed and local versions before Version is overwritten with the local one. For
          // example, feed 1.3 and local 1.2 give HasUpdate true and Version 1.2, while Url still
          // points at the feed download.
          availablePlugin.HasUpdate = availablePlugin.Version > plugin.Version;
          availablePlugin.Version = plugin.Version;
        }
      }
      return available;
    }

    /// <summary>
    /// Hands the work to App.Miscalenious.Async under the name "Plugin updater". Local-only entries
    /// never get HasUpdate, so every entry updated here has a feed Url, and each is saved without
    /// being executed.
    /// </summary>
    public void InstallUpdates()
    {
      App.Miscalenious.Async(() => {
        var plugins = GetPlugins();
        foreach (var plugin in plugins.Where(plugin => plugin.HasUpdate)) {
          this.UpdatePlugin(plugin, executeAfterUpdate: false);
        }
      }, null, 0, "Plugin updater");
    }


    /// <summary>
    /// Updating is a plain reinstall: the file is downloaded again over the existing copy.
    /// </summary>
    public bool UpdatePlugin(PluginInfo plugin, bool executeAfterUpdate = true)
    {
      return InstallPlugin(plugin, executeAfterUpdate);
    }


    /// <summary>
    /// Returns false for null or on any failure, which is logged. A name that would resolve outside
    /// the Macros folder fails in GetPluginFilePath and ends the same way.
    /// </summary>
    public bool InstallPlugin(PluginInfo plugin, bool executeAfterInstall = true)
    {
      if (plugin == null) {
        return false;
      }
      try {
        var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        path = Path.Combine(path, App.WhiteLabel.Executable);
        if (!Directory.Exists(path)) {
          Directory.CreateDirectory(path);
        }
        path = Path.Combine(path, "Macros");
        if (!Directory.Exists(path)) {
          Directory.CreateDirectory(path);
        }
        path = GetPluginFilePath(path, plugin.Name);
        var client = App.Connection.CreateWebClient();
        // Replaces any existing file of the same name with the download from plugin.Url.
        client.DownloadFile(plugin.Url, path);
        using (var file = File.OpenText(path)) {
          var content = file.ReadToEnd();
          // The saved text is read back and, when requested, run through App.Console with a
          // separator. If that run throws, the method returns false although the file is already
          // saved.
          if (executeAfterInstall) {
            App.Console.Execute(content, addSepartor: true);
          }
          file.Close();
        }
      }
      catch (Exception error) {
        ExceptionManager.Error(error, "PluginManagerControl", "Error while installling plugin");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Deletes only the .auto file; plugin objects already in ActivePlugins are left as they are.
    /// File.Delete does not throw when the file is absent, so a missing file still returns true.
    /// </summary>
    public bool UninstallPlugin(PluginInfo plugin)
    {
      if (plugin == null) {
        return false;
      }

      try
      {
        var path = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        path = Path.Combine(path, App.WhiteLabel.Executable, "Macros");
        path = GetPluginFilePath(path, plugin.Name);
        File.Delete(path);
      }
      catch (Exception error)
      {
        ExceptionManager.Error(error, "PluginManagerControl", "Error while uninstallling plugin");
        return false;
      }
      return true;
    }

    /// <summary>
    /// Builds folder\name.auto and rejects any name whose full path leaves the folder. The folder
    /// gets exactly one trailing separator so the prefix test compares whole directory names. With
    /// base C:\Docs\App\Macros\, the name "..\x" resolves to C:\Docs\App\x.auto and throws
    /// ArgumentException, and a sibling folder Macros2 cannot pass. Case is ignored, as in Windows
    /// paths.
    /// </summary>
    private static string GetPluginFilePath(string folder, string name)
    {
      var baseFolder = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
      var filePath = Path.GetFullPath(Path.Combine(baseFolder, string.Format("{0}.auto", name)));
      if (!filePath.StartsWith(baseFolder, StringComparison.OrdinalIgnoreCase)) {
        throw new ArgumentException("Invalid plugin name: " + name);
      }
      return filePath;
    }
  }
}
