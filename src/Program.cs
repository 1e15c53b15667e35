/*
 * Runs Service1 under the Windows service control manager. When launched from an interactive
 * session, it instead runs as a console program that calls the service's start and stop handlers
 * itself and waits for a key between them.
 */
using System.ServiceProcess;
using System.Threading;
using System;
using System.Reflection;

namespace Service
{
  static class Program
  {
    /// <summary>
    /// Punto di ingresso dell'applicazione.
    /// </summary>
    static void Main()
    {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };

            // False when the service control manager starts the process, which then takes the
            // ServiceBase.Run branch.
            if (Environment.UserInteractive)
            {
                RunInteractive(ServicesToRun);
            }
            else
            {
                ServiceBase.Run(ServicesToRun);
            }
        }

    static void RunInteractive(ServiceBase[] ServicesToRun)
    {
      Console.WriteLine("Services running in interactive mode.");
      Console.WriteLine();

      // OnStart and OnStop are protected, hence reflection. Invoking the base-class MethodInfo
      // still runs Service1's overrides, and the empty array means no start arguments.
      var onStartMethod = typeof(ServiceBase).GetMethod("OnStart", BindingFlags.Instance | BindingFlags.NonPublic);
      foreach (ServiceBase service in ServicesToRun)
      {
        Console.WriteLine("Starting " + service.ServiceName + " ...");
        onStartMethod.Invoke(service, new object[] { new string[] { } });
        Console.WriteLine("Started");
      }

      Console.WriteLine("Press any key to stop service...");
      try
      {
        // With redirected input, ReadKey throws. The process then waits on an event that nothing
        // sets, so the stop handlers never run.
        Console.ReadKey();
      }
      catch (InvalidOperationException)
      {
        new ManualResetEvent(false).WaitOne();
      }

      var onStopMethod = typeof(ServiceBase).GetMethod("OnStop", BindingFlags.Instance | BindingFlags.NonPublic);
      foreach (ServiceBase service in ServicesToRun)
      {
        Console.WriteLine("Stopping " + service.ServiceName + " ...");
        onStopMethod.Invoke(service, null);
        Console.WriteLine("Stopped");
      }

      Console.WriteLine("All service stopped");
      // Keeps the final messages on screen for a second before the process exits.
      Thread.Sleep(1000);
    }
  }
}
