/*
 * Entry point: with no arguments it runs HddGuard under the service control manager. With any
 * arguments it returns without doing anything.
 */
using System.ServiceProcess;

namespace HDD_Guard_Service {
    static class Program {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main(string[] args) {
            if (args.Length == 0) {
                ServiceBase[] ServiceToRun;
                ServiceToRun = new ServiceBase[] { new HddGuard() };
                ServiceBase.Run(ServiceToRun);
            } else if (args.Length == 1) {

            }
        }
    }
}
