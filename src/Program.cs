using System;
using System.Configuration;
using System.ServiceModel.Web;
using System.Threading;

namespace Wcf_PelsaTixMovilApi
{
    /// <summary>
    /// Hace la parte del host (IIS) fuera de él: abre Service1 en la dirección base que da App.config y espera.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            WebServiceHost host = new WebServiceHost(typeof(Service1), new Uri(ConfigurationManager.AppSettings["direccionBase"]));
            host.Open();
            foreach (Uri direccion in host.BaseAddresses) { Console.WriteLine("Service1 escuchando en " + direccion); }
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
