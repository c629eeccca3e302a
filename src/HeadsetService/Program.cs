/*
 * Starts the service: reads an optional log path from the command line, sets up NLog file logging,
 * kills earlier-started processes of the same name in the same session, then runs the Windows
 * Forms message loop with a new HeadsetService. Any startup exception is logged by its message
 * only, and Main returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;
using HeadsetService.Controllers;
using HeadsetService.Events;
using HeadsetService.Requests;
using HeadsetService.WebSockets;
using Microsoft.Win32;
using NLog;
using NLog.Config;
using NLog.Targets;

namespace HeadsetService
{
    internal static class Program
    {
        private static readonly Logger logger = LogManager.GetCurrentClassLogger();

        [STAThread]
        static void Main(string[] asArgs)
        {
            try
            {
                // Check command line arguments
                string logPath = null;
                foreach (string arg in asArgs)
                {
                    // The test ignores case. Substring(9) skips the eight-letter switch plus one
                    // separator character, so "-logpath=C:\Logs" yields "C:\Logs". The length test
                    // needs at least one character after the separator.
                    if (arg.ToLowerInvariant().StartsWith("-logpath") && arg.Length > 9)
                    {
                        logPath = arg.Substring(9);
                    }
                }

                // Configure the logger
                ConfigureLogger(logPath);

                // Check if a newer process exists
                List<Process> otherProcesses = new List<Process>();
                Process currentProcess = Process.GetCurrentProcess();
                foreach (Process process in Process.GetProcessesByName(currentProcess.ProcessName))
                {
                    // Only copies in this session that started earlier are collected, so other
                    // sessions are left alone. A newer copy is never listed, so when two run, the
                    // later one survives and kills the older.
                    if (process.SessionId == currentProcess.SessionId && process.Id != currentProcess.Id &&
                        process.StartTime < currentProcess.StartTime)
                    {
                        logger.Debug($"Other process (PID '{process.Id}') was found, add to otherprocesses list.", "EXE");
                        otherProcesses.Add(process);
                    }
                }

                // Close previous process (if it has not exited yet)
                foreach (Process process in otherProcesses)
                {
                    if (!process.HasExited)
                    {
                        logger.Debug($"Another process (PID '{process.Id}') has been found.", "EXE");
                        if (!process.HasExited)
                        {
                            logger.Debug("The other process has not exited. Kill it.", "EXE");
                            // Kill can still throw, for example when the process exits between the
                            // check and the call or access is denied; the empty catch lets startup
                            // continue.
                            try
                            {
                                process.Kill();
                            }
                            catch
                            {
                                // Nothing to do.
                            }
                        }
                    }
                }

                // Start new process
                Application.EnableVisualStyles();
                // Must be called before the first window is created, or Windows Forms throws
                // InvalidOperationException.
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new HeadsetService());
            }
            catch (Exception ex)
            {
                logger.Debug(ex.Message);
            }
        }

        /// <summary>
        /// Resolves the log folder in this order: argument, user registry value, machine registry
        /// value, default. It then installs a rolling file configuration and writes a banner.
        /// </summary>
        private static void ConfigureLogger(string logPath)
        {
            // Look for the log path in the command line arguments
            string pathToLogFile = logPath;
            if (string.IsNullOrEmpty(pathToLogFile))
            {
                // Look for the log path in the Windows registry, in the key:
                // - HKEY_CURRENT_USER\SOFTWARE\Examplesoft\HeadsetService\LogFilePath
                // - HKEY_LOCAL_MACHINE\SOFTWARE\Examplesoft\HeadsetService\LogFilePath
                try
                {
                    // GetValue returns null when the key is missing, and the given default, also
                    // null, when the value is; access errors fall into the empty catch.
                    object value = Registry.GetValue(@"HKEY_CURRENT_USER\SOFTWARE\Examplesoft\HeadsetService",
                        "LogFilePath", null);
                    if (value != null)
                    {
                        // A value of another type, such as a DWORD, becomes null through as and
                        // counts as no path.
                        pathToLogFile = value as string;
                    }
                }
                catch
                {
                    // Nothing to do.
                }
                if (string.IsNullOrEmpty(pathToLogFile))
                {
                    try
                    {
                        object value = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Examplesoft\HeadsetService",
                            "LogFilePath", null);
                        if (value != null)
                        {
                            pathToLogFile = value as string;
                        }
                    }
                    catch
                    {
                        // Nothing to do.
                    }
                }
            }

            // If the path is invalid, revert to the default
            string programData = Environment.GetEnvironmentVariable("ProgramData");
            // A path under ProgramData is also replaced: with ProgramData at C:\ProgramData,
            // "C:\ProgramData\Logs" becomes the default folder under LocalAppData.
            if (string.IsNullOrEmpty(pathToLogFile) || pathToLogFile.StartsWith(programData))
            {
                pathToLogFile = $"{Environment.GetEnvironmentVariable("LocalAppData")}\\Examplesoft\\HeadsetService\\";
            }
            // Guarantees a trailing backslash so file names can be appended: "D:\Logs" becomes
            // "D:\Logs\".
            if (!pathToLogFile.EndsWith(@"\"))
            {
                pathToLogFile += @"\";
            }

            // Configure the logger
            FileTarget fileTarget = new FileTarget("file")
            {
                FileName = pathToLogFile + "HeadsetService.log",
                // Roll over
                ArchiveNumbering = ArchiveNumberingMode.DateAndSequence,
                ArchiveEvery = FileArchivePeriod.Day,
                ArchiveDateFormat = "yyyyMMddHHmmss",
                ArchiveFileName = pathToLogFile + "HeadsetService.{#}.log",
                ArchiveOldFileOnStartup = true,
                ArchiveAboveSize = 10000000L, // 10MB x 15 = 150 MB
                MaxArchiveFiles = 15,
                Layout = new NLog.Layouts.SimpleLayout(
                    "${longdate}|${level:uppercase=true}|${threadid:padding=4:padCharacter=0:fixedLength=true}|${logger}|${message:withexception=true}")
            };

            // The file target above rolls daily, above 10,000,000 bytes and at every start, naming
            // archives by date and sequence. A new configuration replaces whatever NLog loaded
            // before.
            LoggingConfiguration config = new LoggingConfiguration();
            config.AddRule(LogLevel.Debug, LogLevel.Fatal, fileTarget);
            // Takes effect at once, including for loggers created earlier such as the static ones.
            LogManager.Configuration = config;

            // Write first lines
            string line1 = $"*** {Application.ProductName} version {Application.ProductVersion} ***";
            // The asterisk rows match the title's length, so a 40-character title sits between two
            // 40-asterisk lines.
            string line0 = new string('*', line1.Length);
            logger.Debug(line0);
            logger.Debug(line1);
            logger.Debug(line0);
        }
    }
}
