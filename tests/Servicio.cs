using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wcf_PelsaTixMovilApi.Tests
{
    /// <summary>
    /// Arranca una vez el servicio real (mono Wcf_PelsaTixMovilApi.exe) y lo llama por HTTP como la app.
    /// </summary>
    public static class Servicio
    {
        static readonly HttpClient cliente = new HttpClient();
        static readonly String direccion;

        static Servicio()
        {
            String exe = typeof(Service1).Assembly.Location;
            direccion = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings["direccionBase"].Value;
            Process proceso = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            AppDomain.CurrentDomain.ProcessExit += (s, e) => { try { proceso.Kill(); } catch { } };
            for (int i = 0; i < 100; i++)
            {
                try { Post("GetData", "1"); return; } catch (AggregateException) { Thread.Sleep(200); }
            }
        }

        public static String Post(String operacion, String json)
        {
            HttpResponseMessage respuesta = cliente.PostAsync(direccion + operacion, new StringContent(json, Encoding.UTF8, "application/json")).Result;
            return respuesta.Content.ReadAsStringAsync().Result;
        }
    }
}
