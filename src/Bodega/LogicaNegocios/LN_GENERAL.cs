using EntidadesPL.MODELO;
using Newtonsoft.Json;
using System;
using System.Data;

namespace Bodega.LogicaNegocios
{
    /// <summary>
    /// Lógica de negocio sobre la base de datos de la bodega.
    /// </summary>
    public class LN_GENERAL
    {
        readonly BaseDatos bd = new BaseDatos("BODEGA");

        public DataTable EjecutarConsulta(String sql) { return bd.Consultar(sql); }

        public DateTime FechaServer() { return Convert.ToDateTime(bd.Consultar("select getdate() as fecha").Rows[0]["fecha"]); }

        public bool ejecutarUpdate(String sql) { return bd.Transaccion(cmd => BaseDatos.Ejecutar(cmd, sql)).Equals("OK"); }

        public String GrabarTabla(object[] tablas) { throw new NotImplementedException(); }

        /// <summary>El mensaje que escribe Service1.generarMensajeJson.</summary>
        static String Mensaje(String estado, String proceso, String mensaje)
        {
            return JsonConvert.SerializeObject(new[] { new { respuesta = estado, proceso = proceso, mensaje = mensaje } });
        }

        /// <summary>Las filas de la consulta en JSON o, sin datos o ante un fallo, el mensaje de error.</summary>
        String Leer(String proceso, String sinDatos, String sql, params object[] valores)
        {
            try
            {
                DataTable dt = bd.Consultar(sql, valores);
                return dt.Rows.Count > 0 ? JsonConvert.SerializeObject(dt) : Mensaje("error", proceso, sinDatos);
            }
            catch (Exception e) { return Mensaje("error", proceso, e.Message); }
        }

        public String obtenerUbicacionesBap()
        {
            return Leer("obtenerUbicacionesBap", "No existen ubicaciones BAP.", "select * from UBICACION_BAP (nolock) order by nombre");
        }

        public String obtenerUbicacionBapCodigo(ModeloGeneral obj)
        {
            return Leer("obtenerUbicacionBapCodigo", "No existe la ubicación BAP " + obj.ubOrigen + ".", "select * from UBICACION_BAP (nolock) where nombre=@p0", obj.ubOrigen);
        }

        public String obtenerBodegas()
        {
            return Leer("obtenerBodegas", "No existen bodegas con abastecimientos impresos.",
                "select distinct substring(ap_estado, 9, 50) as bodega from PL_AprovisionamientoPicking (nolock) where ap_estado like 'impreso %' order by bodega");
        }

        public String lecturaUbicacionUnificacion(ModeloGeneral obj) { throw new NotImplementedException(); }

        public String lecturaArticuloUnificacion(ModeloGeneral obj) { throw new NotImplementedException(); }

        public String lecturaArticuloEntradaBap(ModeloGeneral obj) { throw new NotImplementedException(); }

        public String solicitudExtraordinariaP(ModeloGeneral obj) { throw new NotImplementedException(); }

        public String LiberarSolicitudesExtraordinarias(String aprovisionamiento) { throw new NotImplementedException(); }

        public String GuardarEntradaSwitch(object[] vector) { throw new NotImplementedException(); }

        public String GuardarEntradaSalidaSwitch(object[] salida, object[] entrada) { throw new NotImplementedException(); }

        public String GuardarProcesoAbastecimientoSwitch(object[] vector, String solicitud, String movimiento) { throw new NotImplementedException(); }
    }
}
