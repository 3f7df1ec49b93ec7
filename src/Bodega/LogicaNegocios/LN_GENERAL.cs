/*
 * Backs Service1's operations on two databases: the warehouse database for locations, lots and
 * picking requests, and the ERP for product data by code. Reads return JSON text, either the query
 * rows or a one-element array built by Mensaje when there are no rows or an exception is thrown.
 * Writes run inside BaseDatos.Transaccion, so a request commits completely or is rolled back, and
 * they return "OK" or the exception message. Saving goes through GuardarMovimiento and Grabar,
 * which build parameterized inserts and keyed updates from each DataTable's columns.
 */
using EntidadesPL.MODELO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;

namespace Bodega.LogicaNegocios
{
    /// <summary>
    /// Lógica de negocio sobre la base de datos de la bodega.
    /// </summary>
    public class LN_GENERAL
    {
        /// <summary>
        /// bd handles every write and the lot, location and request queries; erp is only queried,
        /// in InformacionCodigo and solicitudExtraordinariaP.
        /// </summary>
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

        /// <summary>
        /// Runs the SQL text exactly as given on the warehouse database, with no parameters.
        /// </summary>
        public DataTable EjecutarConsulta(String sql) { return bd.Consultar(sql); }

        /// <summary>
        /// The date comes from the database server, not the local clock; select getdate() always
        /// yields one row, so Rows[0] exists.
        /// </summary>
        public DateTime FechaServer() { return Convert.ToDateTime(bd.Consultar("select getdate() as fecha").Rows[0]["fecha"]); }

        /// <summary>
        /// True only when the statement commits. On an exception the transaction is rolled back,
        /// the message is dropped and the result is false. A statement that changes no rows still
        /// gives true.
        /// </summary>
        public bool ejecutarUpdate(String sql) { return bd.Transaccion(cmd => BaseDatos.Ejecutar(cmd, sql)).Equals("OK"); }

        /// <summary>Inserta las filas de cada tabla en la tabla que nombra su TableName, todo o nada: "OK" o el mensaje del fallo.</summary>
        public String GrabarTabla(object[] tablas)
        {
            // The foreach casts each element to DataTable, so an element of another type throws
            // inside the transaction and the whole call rolls back with that message. Tables named
            // in claves are upserted by key.
            return bd.Transaccion(cmd => { foreach (DataTable dt in tablas) { Grabar(cmd, dt.TableName, dt); } });
        }

        /// <summary>El mensaje que escribe Service1.generarMensajeJson.</summary>
        static String Mensaje(String estado, String proceso, String mensaje)
        {
            // Example: Mensaje("error", "obtenerBodegas", "x") gives
            // [{"respuesta":"error","proceso":"obtenerBodegas","mensaje":"x"}].
            return JsonConvert.SerializeObject(new[] { new { respuesta = estado, proceso = proceso, mensaje = mensaje } });
        }

        /// <summary>Las filas de la consulta en JSON o, sin datos o ante un fallo, el mensaje de error.</summary>
        String Leer(String proceso, String sinDatos, String sql, params object[] valores)
        {
            try
            {
                DataTable dt = bd.Consultar(sql, valores);
                // Newtonsoft writes a DataTable as an array of objects, one per row, keyed by
                // column name. Zero rows are reported as an error carrying sinDatos.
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
            // ap_estado holds 'impreso ' (8 characters) followed by the warehouse, so substring
            // from position 9 returns the name: 'impreso B1' gives 'B1', up to 50 characters.
            // solicitudExtraordinariaP filters on the same form.
            return Leer("obtenerBodegas", "No existen bodegas con abastecimientos impresos.",
                "select distinct substring(ap_estado, 9, 50) as bodega from PL_AprovisionamientoPicking (nolock) where ap_estado like 'impreso %' order by bodega");
        }

        /// <summary>
        /// Las filas del ERP, una por lote, del producto del código leído, leído como lo lee Service1.guardarUnificacionDirectoList:
        /// un número por EAN y luego como código unificado; terminado en SA, el código sin SA; si no, el unificado con / como -.
        /// </summary>
        DataTable InformacionCodigo(String barras)
        {
            // Examples: '7861234567890' parses as a positive long and goes to the EAN procedure,
            // falling through to the unified lookup if that returns no rows. 'P2SA' is not numeric
            // and ends in SA, so the non-unified procedure gets 'P2' and its result is returned
            // even when empty. 'P1/L2' reaches the unified procedure as 'P1-L2'. '0' and negative
            // numbers skip the EAN lookup. A null code throws at EndsWith, which every caller
            // catches.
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
                // Only the first ERP row is used: its codigo selects the lots, and its
                // descripcion, upa and codigo_barra are copied onto every lot row.
                DataTable info = InformacionCodigo(obj.codBarra);
                if (info.Rows.Count == 0) { return Mensaje("error", "lecturaArticuloUnificacion", "No existe información del código leído."); }
                DataRow articulo = info.Rows[0];
                DataTable lotes = bd.Consultar("select * from PL_Lote_Ub (nolock) where lu_ubicacion_bap=@p0 and lu_codigo=@p1 and lu_stock>0 order by lu_lote_bap", obj.ubOrigen, articulo["codigo"]);
                if (lotes.Rows.Count == 0) { return Mensaje("error", "lecturaArticuloUnificacion", "La ubicación " + obj.ubOrigen + " no tiene stock del código leído."); }
                foreach (String columna in new[] { "descripcion", "upa", "codigo_barra" })
                {
                    // Each added column takes the ERP column's type so the copied values fit. An
                    // ERP result lacking one of the three columns leaves info.Columns[columna]
                    // null, and the call ends in the catch.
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
                // Returns every ERP row for the code, with no stock check in the warehouse.
                DataTable dt = InformacionCodigo(obj.codBarra);
                return dt.Rows.Count > 0 ? JsonConvert.SerializeObject(dt) : Mensaje("error", "lecturaArticuloEntradaBap", "No existe información del código leído.");
            }
            catch (Exception e) { return Mensaje("error", "lecturaArticuloEntradaBap", e.Message); }
        }

        /// <summary>
        /// Las líneas liberadas y no guardadas de las solicitudes extraordinarias de la bodega obj.bodega, con la forma que
        /// responde Service1.CargarInformacionSalidasBapList: cada línea con los lotes con stock en BAP de su producto.
        /// </summary>
        public String solicitudExtraordinariaP(ModeloGeneral obj)
        {
            try
            {
                // pendiente is what is still to send: ap_cantidad_bap 10 with ap_cantidad_enviada
                // 4 gives 6, and with null gives 10. Only lines in state 'liberado' are listed;
                // LiberarSolicitudesExtraordinarias sets that state and
                // GuardarProcesoAbastecimientoSwitch moves lines to 'guardado'.
                DataTable lineas = bd.Consultar("select *, ap_cantidad_bap - isnull(ap_cantidad_enviada, 0) as pendiente from PL_AprovisionamientoPicking (nolock) " +
                    "where ap_estado=@p0 and ap_observacion_aprovisionamiento='extraordinaria' and ap_estado_abast='liberado' order by ap_mov_cab, ap_codigo", "impreso " + obj.bodega);
                if (lineas.Rows.Count == 0) { return Mensaje("error", "SolicitudesExtraordinariasPendientes", "No existen solicitudes extraordinarias pendientes de la bodega " + obj.bodega + "."); }
                List<ExtraordinariasPendientesDetalle> lista = new List<ExtraordinariasPendientesDetalle>();
                foreach (DataRow linea in lineas.Rows)
                {
                    String codigo = linea["ap_codigo"].ToString();
                    DataTable info = erp.Consultar("exec PA_RM_InformacioNoUnificada @p0", codigo);
                    // The inner join drops lots whose location has no UBICACION_BAP row. Lots come
                    // with the earliest expiry first, then ordered by location.
                    DataTable lotes = bd.Consultar("select l.*, u.UB_ID from PL_Lote_Ub l (nolock) inner join UBICACION_BAP u (nolock) on u.nombre=l.lu_ubicacion_bap " +
                        "where l.lu_codigo=@p0 and l.lu_stock>0 order by l.lu_fecha_cad, l.lu_ubicacion_bap", codigo);
                    // cantidad is the line's pending amount. A line with no stocked lot still
                    // appears, with an empty SolicitudDetalles.
                    ExtraordinariasPendientesDetalle data = new ExtraordinariasPendientesDetalle
                    {
                        usuario = obj.usuario, solicitud = linea["ap_mov_cab"].ToString(), producto = codigo,
                        cantidad = Convert.ToInt32(linea["pendiente"]), SolicitudDetalles = new List<SolicitudDetalle>()
                    };
                    foreach (DataRow lote in lotes.Rows)
                    {
                        // Equals on the boxed values matches only when both hold the same value of
                        // the same type. With no match the lot gets an empty lote_producto and
                        // codunif codigo+"SA", the form that InformacionCodigo sends to the
                        // non-unified procedure.
                        DataRow erpLote = info.Rows.Cast<DataRow>().FirstOrDefault(r => r["lote_asignado"].Equals(lote["lu_lote_bap"]));
                        // actual and cantidad start at 0. ean comes from the first ERP row
                        // whatever the lot. fecha is the application server's local time as
                        // culture-dependent text.
                        data.SolicitudDetalles.Add(new SolicitudDetalle
                        {
                            lote = lote["lu_lote_bap"].ToString(), actual = 0, cantidad = 0, stock = Convert.ToInt32(lote["lu_stock"]),
                            lote_producto = erpLote == null ? "" : erpLote["lote"].ToString(),
                            codunif = erpLote == null ? codigo + "SA" : erpLote["codigo_unificado"].ToString(),
                            ean = info.Rows.Count == 0 ? "" : info.Rows[0]["codigo_barra"].ToString(),
                            fecha_caducidad = String.Format("{0:yyyy-MM-dd}", lote["lu_fecha_cad"]), fecha_elaboracion = String.Format("{0:yyyy-MM-dd}", lote["lu_fecha_elab"]),
                            fecha = DateTime.Now.ToString(), estado = linea["ap_estado_abast"].ToString(), descripcion = linea["ap_descripcion"].ToString(),
                            codigo = codigo, valor_proveedor = Convert.ToInt32(linea["ap_convertibilidad"]), ub_bap = lote["lu_ubicacion_bap"].ToString(),
                            ub_picking = linea["ap_ubicacion_pk"].ToString(), bodega = obj.bodega, ub_id = Convert.ToInt32(lote["UB_ID"])
                        });
                    }
                    lista.Add(data);
                }
                return JsonConvert.SerializeObject(lista);
            }
            catch (Exception e) { return Mensaje("error", "SolicitudesExtraordinariasPendientes", e.Message); }
        }

        /// <summary>Libera la solicitud extraordinaria: sus líneas pasan a 'liberado'.</summary>
        public String LiberarSolicitudesExtraordinarias(String aprovisionamiento)
        {
            // lineas is assigned inside the lambda, which Transaccion runs before it returns, so
            // once the call comes back lineas holds the number of updated lines.
            int lineas = 0;
            // The update matches every extraordinary line of the request whatever its current
            // ap_estado_abast, so lines already 'guardado' go back to 'liberado'.
            String resultado = bd.Transaccion(cmd => lineas = BaseDatos.Ejecutar(cmd, "update PL_AprovisionamientoPicking set ap_estado_abast='liberado' " +
                "where ap_mov_cab=@p0 and ap_observacion_aprovisionamiento='extraordinaria'", aprovisionamiento));
            if (!resultado.Equals("OK")) { return Mensaje("error", "LiberarSolicitudesExtraordinarias", resultado); }
            // Zero updated lines is reported as not found, even though the empty transaction
            // committed.
            if (lineas == 0) { return Mensaje("error", "LiberarSolicitudesExtraordinarias", "No existe la solicitud extraordinaria " + aprovisionamiento + "."); }
            return Mensaje("ok", "LiberarSolicitudesExtraordinarias", "La solicitud extraordinaria " + aprovisionamiento + " ha sido liberada.");
        }

        public String GuardarEntradaSwitch(object[] vector) { return bd.Transaccion(cmd => GuardarMovimiento(cmd, vector)); }

        public String GuardarEntradaSalidaSwitch(object[] salida, object[] entrada)
        {
            // Both movements share one transaction and one command, so if the entry fails the exit
            // is rolled back too. Each movement gets its own header id.
            return bd.Transaccion(cmd => { GuardarMovimiento(cmd, salida); GuardarMovimiento(cmd, entrada); });
        }

        /// <summary>
        /// Guarda la salida a picking: el movimiento de vector[0..6], [7] las filas lap_* de los lotes enviados, [8] las líneas guardadas y
        /// [9] las reservas de PL_AsignaListaSalida_tmp que se consumen. Con solicitud, sus líneas extraordinarias quedan 'guardado' con lo enviado.
        /// </summary>
        public String GuardarProcesoAbastecimientoSwitch(object[] vector, String solicitud, String movimiento)
        {
            return bd.Transaccion(cmd =>
            {
                // The movement is written first; the deletions and request updates follow in the
                // same transaction, so a failure in any step undoes all of them.
                GuardarMovimiento(cmd, vector);
                // PL_LotesAsignadosPicking is not in claves, so its rows are always inserted,
                // under that name whatever vector[7]'s TableName is.
                Grabar(cmd, "PL_LotesAsignadosPicking", (DataTable)vector[7]);
                foreach (DataRow dr in ((DataTable)vector[9]).Rows)
                {
                    // Each reservation row deletes every tmp row with the same code, location and
                    // asl_godega.
                    BaseDatos.Ejecutar(cmd, "delete from PL_AsignaListaSalida_tmp where asl_codigo=@p0 and asl_ubicacion=@p1 and asl_godega=@p2", dr["asl_codigo"], dr["asl_ubicacion"], dr["asl_godega"]);
                }
                // This return leaves only the lambda, so the work done so far still commits.
                if (String.IsNullOrEmpty(solicitud)) { return; }
                foreach (DataRow dr in ((DataTable)vector[8]).Rows)
                {
                    // Sent quantities accumulate: a null ap_cantidad_enviada plus 4 gives 4, and a
                    // later 2 gives 6, which lowers pendiente in solicitudExtraordinariaP. Two
                    // rows with the same codigo both add.
                    BaseDatos.Ejecutar(cmd, "update PL_AprovisionamientoPicking set ap_estado_abast='guardado', ap_cantidad_enviada=isnull(ap_cantidad_enviada, 0)+@p0 " +
                        "where ap_mov_cab=@p1 and ap_codigo=@p2 and ap_observacion_aprovisionamiento='extraordinaria'", dr["cantidad"], solicitud, dr["codigo"]);
                }
            });
        }

        /// <summary>
        /// Guarda un movimiento v = {ABASTESIMIENTO_UBICACION, PL_BODEGA, UBICACION, ABASTECIMIENTO_DET o null,
        /// ABASTESIMIENTO_UBICACION_CAB, PL_PerchadoMovil, PL_Lote_Ub}: la cabecera toma el id que da la base y sus líneas lo llevan.
        /// </summary>
        void GuardarMovimiento(DbCommand cmd, object[] v)
        {
            DataTable lineas = (DataTable)v[0];
            foreach (DataRow cab in ((DataTable)v[4]).Rows)
            {
                // Clearing id_movimiento makes SqlInsertar leave the column out, so the database
                // assigns the identity.
                cab["id_movimiento"] = DBNull.Value;
                List<object> valores = new List<object>();
                // scope_identity() runs in the same batch as the insert, so it returns this
                // header's id.
                String sql = SqlInsertar("ABASTESIMIENTO_UBICACION_CAB", cab, valores) + "; select scope_identity() as id";
                cab["id_movimiento"] = bd.Consultar(cmd, sql, valores.ToArray()).Rows[0]["id"];
                // With several header rows, every line ends up with the id of the last header.
                foreach (DataRow linea in lineas.Rows) { linea["id_movimiento"] = cab["id_movimiento"]; }
            }
            // v[4] is skipped because its headers were just inserted above. The other tables are
            // written in index order.
            foreach (int i in new[] { 0, 1, 2, 3, 5, 6 })
            {
                DataTable dt = (DataTable)v[i];
                // Any null entry is skipped. Each table is written under its own TableName, which
                // must name the database table and, for upserts, match a claves entry.
                if (dt != null) { Grabar(cmd, dt.TableName, dt); }
            }
        }

        /// <summary>Escribe las filas nuevas o cambiadas: en una tabla de saldos actualiza la fila de su clave o la inserta; en las demás las inserta.</summary>
        static void Grabar(DbCommand cmd, String tabla, DataTable dt)
        {
            String[] clave;
            // For tables not in claves, clave stays null and their rows are only inserted; the
            // lookup ignores case.
            claves.TryGetValue(tabla, out clave);
            foreach (DataRow dr in dt.Rows)
            {
                // Only Added and Modified rows are written; Deleted rows are not removed from the
                // database here.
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
                    // When no row has that key, the update affects 0 rows and the row is inserted.
                    // A null key value never matches with =, so such a row is always inserted.
                    if (BaseDatos.Ejecutar(cmd, sql, valores.ToArray()) > 0) { continue; }
                    // Cleared so that SqlInsertar numbers its parameters from @p0 again instead of
                    // after the update's.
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
                // Null columns are left out so the database fills them. Example: id null, a=1, b
                // null, c='x' give insert into T (a,c) values (@p0,@p1).
                if (dr.IsNull(c)) { continue; }
                columnas.Add(c.ColumnName);
                parametros.Add("@p" + valores.Count);
                valores.Add(dr[c]);
            }
            return "insert into " + tabla + " (" + String.Join(",", columnas) + ") values (" + String.Join(",", parametros) + ")";
        }
    }
}
