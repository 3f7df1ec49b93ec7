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

        /// <summary>
        /// Vacía las tablas y escribe los datos de partida: la usuaria ana, las ubicaciones BAP A-01 y B-02 y, en el ERP,
        /// los artículos P1 (EAN 7861234567890, lotes L1 y L2) y P2 (lote L3), 24 unidades por caja.
        /// </summary>
        public static void Reiniciar()
        {
            Sql("delete from PL_Usuarios; delete from UBICACION_BAP; delete from PL_Lote_Ub; delete from PL_BODEGA;" +
                "delete from ABASTESIMIENTO_UBICACION_CAB; delete from ABASTESIMIENTO_UBICACION; delete from PL_PerchadoMovil;" +
                "delete from PL_AprovisionamientoPicking; delete from PL_AsignaListaSalida_tmp; delete from PL_LotesAsignadosPicking;" +
                "delete from EASYGESTIONEMPRESARIAL.tbl_articulos; delete from EASYGESTIONEMPRESARIAL.tbl_registro_fecha_lote;" +
                "insert into PL_Usuarios values ('ana', 'clave', 'Ana Pérez');" +
                "insert into UBICACION_BAP (nombre) values ('A-01'), ('B-02');" +
                "insert into EASYGESTIONEMPRESARIAL.tbl_articulos values ('P1', 'PARACETAMOL 500', '7861234567890', 12, 24), ('P2', 'IBUPROFENO 400', '7869999999999', 10, 24);" +
                "insert into EASYGESTIONEMPRESARIAL.tbl_registro_fecha_lote values ('P1', 'L1', 'LP-100', '2026-01-15', '2027-05-01', 'P1-L1')," +
                " ('P1', 'L2', 'LP-200', '2026-03-10', '2027-09-30', 'P1-L2'), ('P2', 'L3', 'LP-300', '2026-02-01', '2028-01-31', 'P2-L3');");
        }

        public static object Valor(String sql)
        {
            return Consultar(sql).Rows[0][0];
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
