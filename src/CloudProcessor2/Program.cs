/*
 * Entry point that either runs ProcessService under the Windows service control manager or, given
 * one switch, installs or removes it. "-install" runs the assembly's installers and then starts
 * the service, and "-uninstall" stops it and then removes it. Each helper first checks
 * IsInstalled, which queries the service through a ServiceController by the name field, so a
 * repeated switch returns early. Installer failures roll back and are rethrown to the caller.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.Reflection;
using System.ServiceProcess;

namespace CloudProcessor2
{
    static class Program
    {
        private static string name = "nChannel Cloud Processor 2";

        static void Main(string[] args)
        {
            // The service control manager launches the process with no arguments; more than one
            // argument falls through and does nothing.
            if (args.Length == 0)
            {
                ServiceBase[] ServicesToRun;

                ServicesToRun = new ServiceBase[] 
				{ 
					new ProcessService()
				};
                ServiceBase.Run(ServicesToRun);
            }
            else if (args.Length == 1)
            {
                switch (args[0])
                {
                    case "-install":
                        // Install must come first, since StartService returns at once when the
                        // service is not installed.
                        InstallService();
                        StartService();
                        break;
                    case "-uninstall":
                        // The service is stopped and waited on before it is removed.
                        StopService();
                        UninstallService();
                        break;
                    default:
                        throw new ArgumentException("Unknown argument: " + args[0]);
                }
            }
        }

        /// <summary>
        /// Reading Status throws when no service by that name exists, and that exception serves as
        /// the "not installed" signal.
        /// </summary>
        static bool IsInstalled()
        {
            using (ServiceController controller =
                new ServiceController(name))
            {
                try
                {
                    ServiceControllerStatus status = controller.Status;
                }
                catch
                {
                    return false;
                }
                return true;
            }
        }

        static bool IsRunning()
        {
            using (ServiceController controller =
                new ServiceController(name))
            {
                if (!IsInstalled()) return false;
                return (controller.Status == ServiceControllerStatus.Running);
            }
        }

        /// <summary>
        /// Wraps this assembly so its [RunInstaller(true)] classes, here ProjectInstaller, do the
        /// registration; UseNewContext starts a fresh install context for each run.
        /// </summary>
        static AssemblyInstaller GetInstaller()
        {
            AssemblyInstaller installer = new AssemblyInstaller(
                typeof(ProcessService).Assembly, null);
            installer.UseNewContext = true;
            return installer;
        }

        static void InstallService()
        {
            if (IsInstalled()) return;

            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    IDictionary state = new Hashtable();
                    try
                    {
                        // Install, then Commit; if either throws, Rollback undoes partial work,
                        // its own errors are swallowed, and the original exception is rethrown.
                        installer.Install(state);
                        installer.Commit(state);
                    }
                    catch
                    {
                        try
                        {
                            installer.Rollback(state);
                        }
                        catch { }
                        throw;
                    }
                }

                //add event log subsource
                {
                    try
                    {
                        // Registers an event source in a log named after the service; creating a
                        // source needs admin rights, and any failure here is ignored so
                        // installation still completes.
                        if (!EventLog.SourceExists("nChannel"))
                        {
                            EventLog.CreateEventSource("nChannel", name);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }




            }
            catch
            {
                throw;
            }
        }

        static void UninstallService()
        {
            if (!IsInstalled()) return;
            try
            {
                using (AssemblyInstaller installer = GetInstaller())
                {
                    IDictionary state = new Hashtable();
                    try
                    {
                        installer.Uninstall(state);
                    }
                    catch
                    {
                        throw;
                    }
                }
            }
            catch
            {
                throw;
            }
        }

        static void StartService()
        {
            if (!IsInstalled()) return;

            using (ServiceController controller =
                new ServiceController(name))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Running)
                    {
                        controller.Start();
                        // Waits up to ten seconds; WaitForStatus throws a timeout exception if
                        // Running is not reached, and it propagates to Main.
                        controller.WaitForStatus(ServiceControllerStatus.Running,
                            TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }

        static void StopService()
        {
            if (!IsInstalled()) return;
            using (ServiceController controller =
                new ServiceController(name))
            {
                try
                {
                    if (controller.Status != ServiceControllerStatus.Stopped)
                    {
                        controller.Stop();
                        // Same ten-second wait for Stopped; a timeout exception propagates and the
                        // uninstall step that follows in Main is not reached.
                        controller.WaitForStatus(ServiceControllerStatus.Stopped,
                            TimeSpan.FromSeconds(10));
                    }
                }
                catch
                {
                    throw;
                }
            }
        }
    }
}
