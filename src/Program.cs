using System;

namespace Lanrator.Security.RBAC.Services
{
    /// <summary>
    /// Console start of the security server; Ctrl+C stops it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            SecurityServiceRunner runner = new SecurityServiceRunner();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                runner.Stop("Lanrator Security Server stopped from the console.", false);
            };
            return runner.Run(false) ? 0 : 1;
        }
    }
}
