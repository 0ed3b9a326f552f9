using System.ServiceProcess;

namespace SpeedTestSvc
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] { new SpeedTestSvc() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
