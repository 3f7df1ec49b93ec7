using MySqlConnector;
using Newtonsoft.Json.Linq;
using System;
using System.Configuration;
using System.Data;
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
    /// Arranca una vez la base de datos (stubs/sqlserver/start.sh) y el servicio real (mono Wcf_PelsaTixMovilApi.exe),
    /// lo llama por HTTP como la app y escribe y lee filas en la base de datos de la bodega.
    /// </summary>
    public static class Servicio
    {
        static readonly HttpClient cliente = new HttpClient();
        static readonly String direccion, cadena;

        static Servicio()
        {
            String exe = typeof(Service1).Assembly.Location;
            Configuration config = ConfigurationManager.OpenExeConfiguration(exe);
            direccion = config.AppSettings.Settings["direccionBase"].Value;
            cadena = config.ConnectionStrings.ConnectionStrings["BODEGA"].ConnectionString;
            String raiz = Path.GetDirectoryName(exe);
            while (!File.Exists(Path.Combine(raiz, "stubs/sqlserver/start.sh"))) { raiz = Path.GetDirectoryName(raiz); }
            Process.Start(new ProcessStartInfo("bash", "\"" + Path.Combine(raiz, "stubs/sqlserver/start.sh") + "\"") { UseShellExecute = false }).WaitForExit();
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

        public static JArray PostJson(String operacion, String json)
        {
            return JArray.Parse(Post(operacion, json));
        }

        /// <summary>Las sentencias (MariaDB) sobre la base de la bodega; la del ERP se nombra EASYGESTIONEMPRESARIAL.</summary>
        public static void Sql(String sql)
        {
            Consultar(sql);
        }

        public static DataTable Consultar(String sql)
        {
            using (MySqlConnection cn = new MySqlConnection(cadena))
            {
                DataTable dt = new DataTable();
                new MySqlDataAdapter(sql, cn).Fill(dt);
                return dt;
            }
        }
    }
}
