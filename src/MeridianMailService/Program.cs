using System.ServiceProcess;

namespace Meridian_Mail_Service
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // Blocks until the service control manager stops the service.
            ServiceBase.Run(new ServiceBase[]
            {
                new MeridianMailService()
            });
        }
    }
}
