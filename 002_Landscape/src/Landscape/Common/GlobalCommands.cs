/*
 * Exposes a shared command that opens a non-blank target string through the shell. The command is
 * built on first use and then reused.
 */
using System;
using System.Windows;
using System.Diagnostics;
using System.Windows.Input;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Newtonsoft.Json.Linq;

namespace Landscape.Common
{
    public class GlobalCommands
    {
        static readonly Lazy<RelayCommand<string>> _OpenLink = new Lazy<RelayCommand<string>>(() =>
        {
            return new RelayCommand<string>(
                    p => !string.IsNullOrWhiteSpace(p),
                    p =>
                    {
                        try
                        {
                            // Shell execution lets the string be a web link or a file, not only an
                            // executable; any exception from starting it is discarded, so a bad
                            // target does nothing.
                            Process.Start(new ProcessStartInfo(p) { UseShellExecute = true });
                        }
                        catch { }
                    }
                );
        });

        public static ICommand OpenLink => _OpenLink.Value;

    }
}
