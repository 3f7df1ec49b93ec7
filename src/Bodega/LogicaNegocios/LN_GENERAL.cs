using EntidadesPL.MODELO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Bodega.LogicaNegocios
{
    /// <summary>
    /// Lógica de negocio sobre la base de datos de la bodega.
    /// </summary>
    public class LN_GENERAL
    {
        readonly BaseDatos bd = new BaseDatos("BODEGA");
        readonly BaseDatos erp = new BaseDatos("EASYGESTIONEMPRESARIAL");

        /// <summary>Las tablas cuyas filas guardan un saldo: se actualiza la fila que está con esa clave, o se inserta.</summary>
        static readonly Dictionary<String, String[]> claves = new Dictionary<String, String[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "PL_Lote_Ub", new[] { "lu_codigo", "lu_ubicacion_bap", "lu_lote_bap", "lu_fecha_cad" } },
            { "PL_BODEGA", new[] { "PR_COD", "ub_id" } },
            { "UBICACION", new[] { "UB_ID" } },
            { "ABASTECIMIENTO_DET", new[] { "ID" } }
        };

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


        /// <summary>
        /// Las filas del ERP, una por lote, del producto del código leído, leído como lo lee Service1.guardarUnificacionDirectoList:
        /// un número por EAN y luego como código unificado; terminado en SA, el código sin SA; si no, el unificado con / como -.
        /// </summary>
        DataTable InformacionCodigo(String barras)
        {
            long numero;
            if (long.TryParse(barras, out numero) && numero > 0)
            {
                DataTable dt = erp.Consultar("exec PA_RM_InformacioNEan @p0", barras);
                if (dt.Rows.Count > 0) { return dt; }
            }
            else if (barras.EndsWith("SA")) { return erp.Consultar("exec PA_RM_InformacioNoUnificada @p0", barras.Substring(0, barras.Length - 2)); }
            return erp.Consultar("exec PA_RM_InformacionUnificada @p0", barras.Replace('/', '-'));
        }

        public String lecturaUbicacionUnificacion(ModeloGeneral obj)
        {
            return Leer("lecturaUbicacionUnificacion", "La ubicación " + obj.ubOrigen + " no existe o no tiene stock.",
                "select * from PL_Lote_Ub (nolock) where lu_ubicacion_bap=@p0 and lu_stock>0 order by lu_codigo, lu_lote_bap", obj.ubOrigen);
        }

        /// <summary>Los lotes con stock en obj.ubOrigen del producto del código leído, con su descripción, upa y código de barras.</summary>
        public String lecturaArticuloUnificacion(ModeloGeneral obj)
        {
            try
            {
                DataTable info = InformacionCodigo(obj.codBarra);
                if (info.Rows.Count == 0) { return Mensaje("error", "lecturaArticuloUnificacion", "No existe información del código leído."); }
                DataRow articulo = info.Rows[0];
                DataTable lotes = bd.Consultar("select * from PL_Lote_Ub (nolock) where lu_ubicacion_bap=@p0 and lu_codigo=@p1 and lu_stock>0 order by lu_lote_bap", obj.ubOrigen, articulo["codigo"]);
                if (lotes.Rows.Count == 0) { return Mensaje("error", "lecturaArticuloUnificacion", "La ubicación " + obj.ubOrigen + " no tiene stock del código leído."); }
                foreach (String columna in new[] { "descripcion", "upa", "codigo_barra" })
                {
                    lotes.Columns.Add(columna, info.Columns[columna].DataType);
                    foreach (DataRow dr in lotes.Rows) { dr[columna] = articulo[columna]; }
                }
                return JsonConvert.SerializeObject(lotes);
            }
            catch (Exception e) { return Mensaje("error", "lecturaArticuloUnificacion", e.Message); }
        }

        public String lecturaArticuloEntradaBap(ModeloGeneral obj)
        {
            try
            {
                DataTable dt = InformacionCodigo(obj.codBarra);
                return dt.Rows.Count > 0 ? JsonConvert.SerializeObject(dt) : Mensaje("error", "lecturaArticuloEntradaBap", "No existe información del código leído.");
            }
            catch (Exception e) { return Mensaje("error", "lecturaArticuloEntradaBap", e.Message); }
        }

        public String solicitudExtraordinariaP(ModeloGeneral obj) { throw new NotImplementedException(); }

        public String LiberarSolicitudesExtraordinarias(String aprovisionamiento) { throw new NotImplementedException(); }

        public String GuardarEntradaSwitch(object[] vector) { return bd.Transaccion(cmd => GuardarMovimiento(cmd, vector)); }

        public String GuardarEntradaSalidaSwitch(object[] salida, object[] entrada)
        {
            return bd.Transaccion(cmd => { GuardarMovimiento(cmd, salida); GuardarMovimiento(cmd, entrada); });
        }

        public String GuardarProcesoAbastecimientoSwitch(object[] vector, String solicitud, String movimiento) { throw new NotImplementedException(); }
   
        /// <summary>
        /// Guarda un movimiento v = {ABASTESIMIENTO_UBICACION, PL_BODEGA, UBICACION, ABASTECIMIENTO_DET o null,
        /// ABASTESIMIENTO_UBICACION_CAB, PL_PerchadoMovil, PL_Lote_Ub}: la cabecera toma el id que da la base y sus líneas lo llevan.
        /// </summary>
        void GuardarMovimiento(DbCommand cmd, object[] v)
        {
            DataTable lineas = (DataTable)v[0];
            foreach (DataRow cab in ((DataTable)v[4]).Rows)
            {
                cab["id_movimiento"] = DBNull.Value;
                List<object> valores = new List<object>();
                String sql = SqlInsertar("ABASTESIMIENTO_UBICACION_CAB", cab, valores) + "; select scope_identity() as id";
                cab["id_movimiento"] = bd.Consultar(cmd, sql, valores.ToArray()).Rows[0]["id"];
                foreach (DataRow linea in lineas.Rows) { linea["id_movimiento"] = cab["id_movimiento"]; }
            }
            foreach (int i in new[] { 0, 1, 2, 3, 5, 6 })
            {
                DataTable dt = (DataTable)v[i];
                if (dt != null) { Grabar(cmd, dt.TableName, dt); }
            }
        }

        /// <summary>Escribe las filas nuevas o cambiadas: en una tabla de saldos actualiza la fila de su clave o la inserta; en las demás las inserta.</summary>
        static void Grabar(DbCommand cmd, String tabla, DataTable dt)
        {
            String[] clave;
            claves.TryGetValue(tabla, out clave);
            foreach (DataRow dr in dt.Rows)
            {
                if (dr.RowState == DataRowState.Unchanged || dr.RowState == DataRowState.Deleted) { continue; }
                List<object> valores = new List<object>();
                if (clave != null)
                {
                    List<String> asignaciones = new List<String>(), condiciones = new List<String>();
                    foreach (DataColumn c in dt.Columns)
                    {
                        (Array.Exists(clave, k => k.Equals(c.ColumnName, StringComparison.OrdinalIgnoreCase)) ? condiciones : asignaciones).Add(c.ColumnName + "=@p" + valores.Count);
                        valores.Add(dr[c]);
                    }
                    String sql = "update " + tabla + " set " + String.Join(",", asignaciones) + " where " + String.Join(" and ", condiciones);
                    if (BaseDatos.Ejecutar(cmd, sql, valores.ToArray()) > 0) { continue; }
                    valores.Clear();
                }
                BaseDatos.Ejecutar(cmd, SqlInsertar(tabla, dr, valores), valores.ToArray());
            }
        }

        /// <summary>El insert de la fila con sus columnas no nulas; deja sus valores en valores.</summary>
        static String SqlInsertar(String tabla, DataRow dr, List<object> valores)
        {
            List<String> columnas = new List<String>(), parametros = new List<String>();
            foreach (DataColumn c in dr.Table.Columns)
            {
                if (dr.IsNull(c)) { continue; }
                columnas.Add(c.ColumnName);
                parametros.Add("@p" + valores.Count);
                valores.Add(dr[c]);
            }
            return "insert into " + tabla + " (" + String.Join(",", columnas) + ") values (" + String.Join(",", parametros) + ")";
        }
    }
}
