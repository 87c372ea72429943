using System.Configuration.Install;
using System.ServiceProcess;

namespace ElviZa
{
    internal static class Program
    {
        private static void Main()
        {
            // Blocks until stopped; only works when launched by the service manager.
            ServiceBase.Run(new ServiceBase[] { new ElviZa() });
        }
    }
}
