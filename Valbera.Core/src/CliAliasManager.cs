/*
 * Manages command aliases as .cmd scripts in an aliases folder under the app data directory, each
 * one running lordaza.exe with a stored recipe on the files passed to it. The file name without
 * its extension is the alias, so listing, checking and removing all work from the folder's
 * contents. Adding and removing share one lock, so within this process a check-then-create cannot
 * interleave with another add or a removal. Reserved shell names are refused in the same way as
 * existing aliases.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Valbera.Core
{
    public static class CliAliasManager
    {
        private static readonly object fileLock = new object();
        
        public static void AddAlias(CreateAliasParams parameters)
        {
            // The existence check and the file creation sit under the same lock, so two adds of
            // one alias in this process cannot both pass the check.
            lock (fileLock)
            {
                // An alias that is already taken or reserved is skipped silently, and the caller
                // gets no signal that nothing was written.
                if (AliasExists(parameters.Alias)) return;

                if (!Directory.Exists(GetAliasDirectory()))
                    Directory.CreateDirectory(GetAliasDirectory());

                // CreateNew throws IOException if the file exists at this point, for example when
                // another process created it after the check.
                using (var file = new FileStream(GetAliasPath(parameters.Alias), FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    using (var sw = new StreamWriter(file))
                    {
                        sw.WriteLine("@echo off");
                        // %* forwards the alias's own arguments as the input files. With alias
                        // "resize" and recipe C:\r.xml, "resize a.png" runs lordaza.exe
                        // --recipe "C:\r.xml" -i a.png.
                        sw.WriteLine("lordaza.exe --recipe \"" + parameters.RecipePath + "\" -i %*");
                    }
                }
            }
        }

        public static void RemoveAlias(string alias)
        {
            // Removing an alias that has no file does nothing.
            lock (fileLock)
            {
                var aliasPath = GetAliasPath(alias);
                if (File.Exists(aliasPath))
                {
                    File.Delete(aliasPath);
                }
            }
        }

        /// <summary>
        /// Shell built-ins and system tool names that an alias must not take. Lookups use the
        /// ordinal comparer that ignores letter case.
        /// </summary>
        private static HashSet<string> _reserved = new HashSet<string>(new[] { "append", "arp", "assign", "assoc", "at", "atmadm", "attrib", "batch", "bcdedit", "bootcfg", "break", "cacls", "call", "cd", "chcp", "chdir", "chkdsk", "chkntfs", "choice", "clip", "cls", "cmd", "color", "command", "comp", "compact", "control", "convert", "copy", "ctty", "date", "debug", "defrag", "del", "delete", "deltree", "dir", "disable", "diskcomp", "diskcopy", "doskey", "dosshell", "driverquery", "drivparm", "echo", "edit", "edlin", "emm386", "enable", "endlocal", "erase", "exit", "expand", "extract", "fasthelp", "fc", "fdisk", "find", "findstr", "fixboot", "fixmbr", "for", "format", "ftp", "fType", "goto", "graftabl", "help", "if", "ifshlp.sys", "ipconfig", "keyb", "label", "lh", "listsvc", "loadfix", "loadhigh", "lock", "logoff", "logon", "map", "md", "mem", "mkdir", "mklink", "mode", "more", "move", "msav", "msd", "mscdex", "nbtstat", "net", "netsh", "netstat", "nlsfunc", "nslookup", "path", "pathping", "pause", "ping", "popd", "power", "print", "prompt", "pushd", "qbasic", "rd", "ren", "rename", "rmdir", "robocopy", "route", "runas", "sc", "scandisk", "scanreg", "set", "setlocal", "setver", "share", "shift", "shutdown", "smartdrv", "sort", "start", "subst", "switches", "sys", "telnet", "time", "title", "tracert", "tree", "type", "undelete", "unformat", "unlock", "ver", "verify", "vol", "xcopy" });

        /// <summary>
        /// Because the comparison ignores case, a mixed-case entry such as fType still blocks the
        /// alias ftype.
        /// </summary>
        public static bool AliasExists(string alias)
        {
            // Compares against the existing file names using ordinal, case-insensitive equality.
            return
                GetAliases().Any(a => string.Equals(alias, a, StringComparison.OrdinalIgnoreCase)) ||
                _reserved.Contains(alias, StringComparer.OrdinalIgnoreCase);
        }

        public static List<string> GetAliases()
        {
            var aliasDirectory = GetAliasDirectory();

            if (Directory.Exists(aliasDirectory))
            {
                // Only *.cmd files count, and names are returned without the extension, so a file
                // resize.cmd is listed as resize.
                return Directory.GetFiles(aliasDirectory, "*.cmd").Select(Path.GetFileNameWithoutExtension).ToList();
            }

            return new List<string>();
        }

        private static string GetAliasDirectory()
        {
            return Path.Combine(CoreUtils.GetAppDataDirectory().FullName, "aliases");
        }

        /// <summary>
        /// The alias is used unchanged as the file name, so resize becomes &lt;app
        /// data&gt;\aliases\resize.cmd.
        /// </summary>
        private static string GetAliasPath(string alias)
        {
            return Path.Combine(GetAliasDirectory(), alias + ".cmd");
        }

        /// <summary>
        /// Alias is both the command typed in the shell and the script's file name; RecipePath is
        /// written inside double quotes in the script.
        /// </summary>
        public class CreateAliasParams
        {
            public string Alias { get; set; }
            public string RecipePath { get; set; }
        }
    }
}
