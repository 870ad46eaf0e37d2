// Stand-in host's own entry point (NOT a RhinoCommon API): starts the headless stand-in of the CAD host and
// loads plug-in assemblies the way the host does (PlugIn subclass made, commands made and registered, OnLoad).
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino.Runtime
{
  /// <summary>Entry point of the stand-in host, used by the start program and the tests.</summary>
  public static class StandInHost
  {
    static bool s_started;

    /// <summary>Gives Eto its headless platform and opens an active headless document.</summary>
    public static void Start()
    {
      if (!s_started)
      {
        s_started = true;
        HeadlessEto.Start();
        AppDomain.CurrentDomain.AssemblyResolve += ResolveFromPlugInFolders;
      }
      // The startup document: like the host, its NewDocument event comes after the plug-ins have loaded
      // (with the first script, just before RhinoApp.Initialized).
      if (RhinoDoc.ActiveDoc == null)
      {
        RhinoDoc.ActiveDoc = RhinoDoc.CreateForHost();
        RhinoApp.PendingStartupDocument = RhinoDoc.ActiveDoc;
      }
    }

    /// <summary>
    /// Loads a plug-in assembly: makes its PlugIn subclass, makes and registers its Command subclasses (by
    /// EnglishName), then calls OnLoad; returns OnLoad's result and message. A plug-in whose OnLoad fails is not held
    /// as loaded (no options pages, no OnShutdown); its commands stay registered, so that they answer as its own code says.
    /// </summary>
    public static LoadReturnCode LoadPlugIn(string assemblyPath, out string errorMessage)
    {
      errorMessage = string.Empty;
      if (!s_started) Start();
      Assembly asm;
      try { asm = Assembly.LoadFrom(Path.GetFullPath(assemblyPath)); }
      catch (Exception ex) { errorMessage = "Cannot load " + assemblyPath + ": " + ex.Message; return LoadReturnCode.ErrorShowDialog; }

      Type[] types;
      try { types = asm.GetTypes(); }
      catch (ReflectionTypeLoadException ex)
      {
        types = ex.Types.Where(t => t != null).ToArray();
        foreach (var le in ex.LoaderExceptions.Take(5)) Console.Error.WriteLine("Loader: " + le.Message);
      }
      var existing = PlugIn.Find(asm);
      if (existing != null) return LoadReturnCode.Success;

      var plugInType = types.FirstOrDefault(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract);
      if (plugInType == null) { errorMessage = "No PlugIn class in " + asm.GetName().Name; return LoadReturnCode.ErrorShowDialog; }
      PlugIn plugIn;
      try { plugIn = (PlugIn)Activator.CreateInstance(plugInType, true); }
      catch (TargetInvocationException ex) { errorMessage = ex.InnerException?.Message ?? ex.Message; return LoadReturnCode.ErrorShowDialog; }
      PlugIn.AddLoaded(plugIn);

      foreach (var t in types.Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && !t.ContainsGenericParameters))
      {
        if (t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) == null) continue;
        try
        {
          var command = (Command)Activator.CreateInstance(t, true);
          command.PlugIn = plugIn;
          Command.Register(command);
        }
        catch (Exception ex)
        {
          var inner = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
          Console.Error.WriteLine("Command " + t.FullName + " not created: " + inner.Message);
        }
      }

      LoadReturnCode result;
      try { result = plugIn.CallOnLoad(ref errorMessage); }
      catch (Exception ex) { errorMessage = ex.Message; result = LoadReturnCode.ErrorShowDialog; }
      if (result != LoadReturnCode.Success) PlugIn.RemoveLoaded(plugIn);
      return result;
    }

    /// <summary>An archive writer over a stream (for tests: what it writes, CreateArchiveReader reads back).</summary>
    public static BinaryArchiveWriter CreateArchiveWriter(Stream stream) => new BinaryArchiveWriter(stream);
    public static BinaryArchiveReader CreateArchiveReader(Stream stream) => new BinaryArchiveReader(stream);

    static Assembly ResolveFromPlugInFolders(object sender, ResolveEventArgs args)
    {
      var name = new AssemblyName(args.Name).Name;
      var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
      if (loaded != null) return loaded;
      foreach (var dir in PlugIn.LoadedPlugIns.Select(p => Path.GetDirectoryName(p.Assembly.Location)).Concat(new[] { AppDomain.CurrentDomain.BaseDirectory }).Distinct())
      {
        if (string.IsNullOrEmpty(dir)) continue;
        var file = Path.Combine(dir, name + ".dll");
        if (File.Exists(file)) return Assembly.LoadFrom(file);
      }
      return null;
    }
  }
}
