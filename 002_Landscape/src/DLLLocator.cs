/*
 * Lets the process load assemblies from one chosen folder when normal binding fails. The
 * constructor picks the folder and hooks AppDomain.AssemblyResolve, and Dispose unhooks it.
 * Between those two calls, each failed lookup tries "<folder>/<simple name>.dll".
 */
using System;
using System.IO;
using System.Reflection;

namespace Landscape;

public class DLLLocator : IDisposable
{
    #region fields
    /// <summary>
    /// Folder that is probed. Set once in the constructor and never changed.
    /// </summary>
    private string _path;
    #endregion

    #region Constractor
    public DLLLocator(string dllPath = null)
    {
        // A caller's path is used only when it is non-blank and names an existing directory.
        // Otherwise the folder holding the executing assembly is used.
        _path = !string.IsNullOrWhiteSpace(dllPath) && Directory.Exists(dllPath) ? dllPath : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        AppDomain.CurrentDomain.AssemblyResolve += AssemblyResolve;
    }
    #endregion

    #region IDisposable methods
    public void Dispose()
    {
        // The handler is removed only when _path is non-empty. After removal, later failed lookups
        // no longer probe this folder.
        if (!string.IsNullOrEmpty(_path))
        {
            try
            {
                AppDomain.CurrentDomain.AssemblyResolve -= AssemblyResolve;
            }
            catch (Exception)
            {
            }
        }
    }
    #endregion

    #region private Method
    /// <summary>
    /// Runs only after the runtime's own binding has failed. Returning null lets the load fail as
    /// it would without this handler.
    /// </summary>
    private Assembly AssemblyResolve(object sender, ResolveEventArgs args)
    {
        int comaIndex = args.Name.IndexOf(",");
        if (comaIndex > -1)
        {
            try
            {
                string assemblyName = args.Name.Substring(0, comaIndex);
                string assemblyPath = string.Empty;
                assemblyPath = $"{_path}{Path.DirectorySeparatorChar}{assemblyName}.dll";
                if (File.Exists(assemblyPath))
                {
                    // The assembly is loaded from a byte array rather than by path, so the file
                    // itself is not held open by the load. Any read or load exception falls
                    // through to null.
                    return Assembly.Load(File.ReadAllBytes(assemblyPath));
                }
            }
            catch (Exception)
            {
            }
        }
        return null;
    }
    #endregion
}
