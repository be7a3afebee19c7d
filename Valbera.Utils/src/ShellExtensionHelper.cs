/*
 * Checks registry entries for an Explorer context-menu handler and, when they are incomplete,
 * starts an elevated cmd.exe that copies and registers the handler DLL. The startup method reads
 * the install directory first, then calls the installed check, which needs a handler class ID, an
 * approval entry for it, and an InprocServer32 codebase naming the installed DLL.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Valbera.Utils
{
    public static class ShellExtensionHelper
    {
        public static void CheckContextMenuOnStartup()
        {
            try
            {
                var installDir = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\WOW6432Node\Valbera\Valbera.Shell")?.GetValue("InstallDir");
                // Without an install directory value there is no path to build from, so nothing is
                // attempted.
                if (installDir == null) return;

                if (IsShellExtensionInstalled()) return;

                var installDirStr = installDir as string;
                var shellInstallName = "Valbera.Shell.Installed.dll";
                var localSrc = Path.Combine(installDirStr, "lib", "Valbera.Shell.dll");
                var localDest = Path.Combine(installDirStr, "lib", shellInstallName);
                // The xcopy copies under a different name, so the registered codebase points at
                // Valbera.Shell.Installed.dll, which CheckClsInsall matches by substring. Piping
                // "f" answers xcopy's file-or-directory prompt. The single "&" runs registration
                // even if the copy fails.
                var shellregCommand = "/c echo f | xcopy /Y \"" + localSrc + "\" \"" + localDest + "\" & \"" + installDirStr + "\\srm.exe\" install \"" + localDest + "\" -codebase";
                // The runas verb asks for elevation and only applies with UseShellExecute true;
                // the process is not awaited, and any exception is swallowed below.
                Process.Start(new ProcessStartInfo()
                {
                    WorkingDirectory = Path.Combine(installDirStr, "lib"),
                    FileName = "cmd.exe",
                    Arguments = shellregCommand,
                    Verb = "runas",
                    UseShellExecute = true,
                });
            }
            catch (Exception)
            {
            }
        }

        public static bool IsShellExtensionInstalled()
        {
            var clsId = GetClassId();
            // Short-circuits, so the approval and codebase lookups run only once a class ID was
            // found.
            return clsId != null && CheckApproved(clsId) && CheckClsInsall(clsId);
        }

        private static readonly string _paramShellExtName = "ContextMenuExtension";
        private static readonly string _shellInstallName = "Valbera.Shell.Installed.dll";

        private static string GetClassId()
        {
             // Reads the key's default value, which holds the handler's class ID.
             return RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64).OpenSubKey($@"*\shellex\ContextMenuHandlers\{_paramShellExtName}")?.GetValue(null) as string;
        }

        private static bool CheckApproved(string clsId)
        {
            // Approval counts only when the value under the class ID equals the handler key name
            // exactly.
            return RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Shell Extensions\Approved")?.GetValue(clsId) as string == _paramShellExtName;
        }

        private static bool CheckClsInsall(string clsId)
        {
            // Both sides are lowercased, so the codebase match ignores case; a missing key or
            // value yields false.
            return (RegistryKey.OpenBaseKey(RegistryHive.ClassesRoot, RegistryView.Registry64).OpenSubKey($@"CLSID\{clsId}\InprocServer32")?.GetValue("Codebase") as string)?.ToLower()?.Contains(_shellInstallName.ToLower()) == true;
        }
    }
}
