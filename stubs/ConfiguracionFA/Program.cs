// Stand-in for ConfiguracionFA.exe, the program that starts the local signing service.
// "ConfiguracionFA.exe iniciaServicio" serves the stand-in service of Servicio.cs until it is stopped.
using System;
using System.IO;
using System.Threading;

namespace ConfiguracionFA
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length == 0 || args[0] != "iniciaServicio")
            {
                Console.WriteLine("Uso: ConfiguracionFA.exe iniciaServicio");
                return 1;
            }
            // Started as \FAvanzada\ConfiguracionFA.exe, Mono puts that path behind the working folder.
            string exe = typeof(Program).Assembly.Location;
            int barra = exe.IndexOf('\\');
            if (barra > -1)
                exe = exe.Substring(barra).Replace('\\', '/');
            new Servicio(Path.GetDirectoryName(exe)).Iniciar();
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
