/*
 * Keeps an in-memory list of border templates, loaded from a per-user template folder, and writes
 * that list back to disk only when WriteAll is called. The shared instance reads every file in the
 * folder on first access. Add, Overwrite and Remove change only memory: Remove queues the name for
 * file deletion, and Add or Overwrite take the name off that queue. Names are unique within the
 * list, and the list stores clones rather than the caller's objects.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace FenreRio
{
  class BorderTemplateManager
  {
    /// <summary>
    /// Cached folder path. While it is empty, each call to GetTemplatesDirectory asks for the
    /// folder again.
    /// </summary>
    private static string s_userTemplateFolder = "";

    private static string GetTemplatesDirectory()
    {
      if (string.IsNullOrEmpty(s_userTemplateFolder))
        s_userTemplateFolder = IxdeTo.Utility.AcquireDirFromUserFolder(Path.Combine("templates", "Rhino8"), false);

      return s_userTemplateFolder;
    }

    private static BorderTemplateManager m_instance;
    public static BorderTemplateManager Instance
    {
      get
      {
        if (m_instance == null)
          m_instance = new BorderTemplateManager();

        return m_instance;
      }
    }

    private List<BorderTemplate> m_templates = new List<BorderTemplate>();
    private HashSet<string> m_categories = new HashSet<string>();
    /// <summary>
    /// Names removed since the last WriteAll, whose .brd files WriteAll deletes.
    /// </summary>
    private List<string> m_toDelete = new List<string>();

    public BorderTemplateManager()
    {
      var files = new string[] { };

      // If the folder cannot be listed, the error is logged and the manager starts with no
      // templates.
      try
      {
        files = Directory.GetFiles(GetTemplatesDirectory());

      }
      catch (Exception e)
      {
        IxdeTo.Logger.Error("Error initializing border templates manager");
        return;
      }

      foreach (var file in files)
      {
        // Every file in the folder is tried, whatever its extension. Files that Read returns null
        // for are skipped, and a later file whose name is already loaded is dropped by Add.
        var template = BorderTemplate.Read(file);

        if (template != null)
          Add(template);
      }
    }

    private static string GetTemplateFullPath(string name)
    {
      // For example, the name "Frame" maps to Frame.brd inside the templates folder.
      return Path.Combine(GetTemplatesDirectory(), name + ".brd");
    }
        
    /// <summary>
    /// Import external file as template; Returns new template name
    /// </summary>
    internal string Import(string originPath)
    {
      var fileName = Path.GetFileNameWithoutExtension(originPath);
      var template = BorderTemplate.Read(originPath);

      if (template == null)
        return null;

      // The first try keeps the name Read gave the template. After each clash the name becomes the
      // origin file name plus a counter, e.g. importing "a.brd" gives "a (0)", then "a (1)".
      for (int i = 0; !Add(template); ++i)
        template.Name = fileName + " (" + i + ")";

      return template.Name;
    }

    
    /// <summary>
    /// Must call to write templates into disk
    /// </summary>
    public void WriteAll()
    {
      // All kept templates are written before the pending deletions run. Add and Overwrite take
      // their names off the queue, so the file of a listed template is not deleted here.
      foreach (var item in m_templates)
      {
        var path = GetTemplateFullPath(item.Name);
        item.Write(path);
      }

      foreach (var item in m_toDelete)
      {
        var path = GetTemplateFullPath(item);

        if (File.Exists(path))
        {
          try
          {
            File.Delete(path);
          }
          catch (Exception e)
          {
            IxdeTo.Logger.Error("Unable to delete border template file " + item + ": " + e.Message);
          }
        }
      }
      m_toDelete.Clear();
    }

    public List<string> GetAllNames()
    {
      var names = new List<string>();

      foreach (var item in m_templates)
        names.Add(item.Name);

      return names;
    }

    public List<string> GetAllCategories()
    {
      return new List<string>(m_categories);
    }

    public bool Add(BorderTemplate item)
    {
      // Same name found; false
      if (m_templates.FindIndex(x => x.Name == item.Name) != -1)
        return false;

      // The list holds item.Clone(), not the caller's instance. Re-adding a removed name cancels
      // its pending file deletion.
      m_templates.Add(item.Clone());
      m_toDelete.Remove(item.Name);

      // Categories only grow: no method here removes one, even after its last template is removed.
      if (!string.IsNullOrEmpty(item.Category))
        m_categories.Add(item.Category);

      return true;
    }

    public void Overwrite(BorderTemplate item)
    {
      // Unlike Add, an existing template with the same name is replaced, and the new copy goes to
      // the end of the list.
      int idx = m_templates.FindIndex(x => x.Name == item.Name);

      if (idx != -1)
        m_templates.RemoveAt(idx);

      m_templates.Add(item.Clone());
      m_toDelete.Remove(item.Name);

      if (!string.IsNullOrEmpty(item.Category))
        m_categories.Add(item.Category);
    }

    public BorderTemplate GetCopy(string name)
    {
      var item = m_templates.Find(x => x.Name == name);
      return (item != null) ? item.Clone() : null;
    }

    public bool Remove(string name)
    {
      var item = m_templates.Find(x => x.Name == name);

      if (item != null)
      {
        m_templates.Remove(item);
        m_toDelete.Add(name);

        return true;
      }
      else
      {
        return false;
      }
    }
  }
}
