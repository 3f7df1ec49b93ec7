using Bodega.LogicaNegocios;
using EntidadesPL.MODELO;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Web;
using System.Text;
using System.Web.Script.Serialization;

namespace Wcf_PelsaTixMovilApi
{
    /// <summary>
    /// Each public Stream method is a thin wrapper around a String-returning worker of similar name
    /// and only encodes that worker's JSON text. The workers can be called directly to get the raw
    /// text, which is how the List variants and the save helpers are composed.
    /// </summary>
    public class Service1 : IService1
    {
        /// <summary>
        /// tblBodegaPL collects every movement row passed through MigrarInfo and is created on
        /// demand as a clone of dtDatos. tblUbap holds the PL_Lote_Ub balance rows that the current
        /// save will carry, and each flow replaces it before use. dtDatos holds the current
        /// movement lines read by dtSalida, dtEntrada, guardar and guardarS. informacion and
        /// dtinfoprod keep the product lookup result of the last unification or entry.
        /// </summary>
        DataTable tblBodegaPL, informacion, tblUbaporigen, dtinfoprod, nuevoStock, tblUbap, dtDatos, respub;
        /// <summary>
        /// ubidorigen and uibdestino receive the UB_ID values resolved for the origin and
        /// destination names during a unification. barras, origen and destino are copied from the
        /// request and read later: dtEntrada reads destino and guardadoEntradaBAP reads origen.
        /// </summary>
        String ubidorigen, uibdestino, barras = "", origen = "", destino = "";
        String codigo = "", descripcion = "", lasignado = "", lote = "", caducidad = "", elaboracion = "", unificado = "";
        /// <summary>
        /// usuario is stamped on header, detail and tracking rows by the builders. tipoMovimiento
        /// selects the movement code (SALIDA, SALIDA BAP or ENTRADA) and decides whether a picking
        /// document row is looked up, so it must be set before a builder runs.
        /// </summary>
        String usuario = "", tipoMovimiento = "", solicitud = "";
        int upa = 0, cantidad = 0, stock = 0;
        /// <summary>
        /// tblReserva holds PL_AsignaListaSalida_tmp rows. cargarDatos adds one per line it hands
        /// out, ReservarInformacionSalidasBap merges them per code before passing them on, and
        /// guardadoSalidas rebuilds them from the request so guardarS can include them in its save.
        /// </summary>
        public DataTable tblReserva;
        DataTable aux, tblista, tblReavastecimiento, tblguardadounitario, tblubicacionunitario, tblReservaunitario, dtDatosProducto,codigoproducto;
        DataTable tblcontrol;
        string ubPicking = "";
        public Boolean carga = true;
        /// <summary>
        /// completados is an SQL IN-list fragment that starts as the empty literal '' so codes can
        /// be appended as ,'X' without a leading-comma check. For example, appending A and then B
        /// gives '','A','B'.
        /// </summary>
        string completados = "''", procesos = "''", ubikSalida = "";
        Boolean nootif = true;
        public Boolean Farmacia = false;
        /// <summary>
        /// movimiento holds the ap_mov_cab value of the replenishment run. cargarDatos filters
        /// PL_AprovisionamientoPicking by it and guardarS copies it into pm_observacion in unitario
        /// mode. The builders declare a local movimiento of the same name for the movement code,
        /// which hides this field inside them.
        /// </summary>
        public string movimiento;
        int Maxcajas = 0;
        /// <summary>
        /// filtroterminados is rebuilt by cargarDatos from the lines whose split quantity ended at
        /// zero, and is then used to drop matching lines from its result.
        /// </summary>
        public DataTable filtroterminados;
        string filauni = "''";
        bool modificar = false;

        /// <summary>
        /// dtDatos2 is filled by guardadoSalidasBAP with the extraordinary exit lines that
        /// guardarSalidaEx then reads. guardarUnificacionDirectoList and several builders declare
        /// locals of the same name that hide this field.
        /// </summary>
        public DataTable dtDatos2;
        /// <summary>
        /// dterror is created afresh by each cargarDatos call with TableName dterror.
        /// ReservarInformacionSalidasBap adds its own error rows to it, so it relies on cargarDatos
        /// having run first in the same call.
        /// </summary>
        DataTable dterror;

        /// <summary>
        /// dtEmpresas receives the company and service rows that GetEmpresas reads.
        /// </summary>
        DataTable dtEmpresas { get; set; }

        /// <summary>
        /// Doubles every single quote so the value can sit inside a '...' SQL literal; for example
        /// a'b becomes a''b. null is returned unchanged and turns into empty text when concatenated
        /// into a query string.
        /// </summary>
        private static String textoSql(String valor)
        {
            return valor == null ? null : valor.Replace("'", "''");
        }

        public string GetData(int value)
        {
            return string.Format("You entered: {0}", value);
        }

        /// <summary>
        /// Returns the same instance it receives, appending Suffix to StringValue only when
        /// BoolValue is true. A null argument throws ArgumentNullException instead of producing a
        /// JSON message.
        /// </summary>
        public CompositeType GetDataUsingDataContract(CompositeType composite)
        {
            if (composite == null)
            {
                throw new ArgumentNullException("composite");
            }
            if (composite.BoolValue)
            {
                composite.StringValue += "Suffix";
            }
            return composite;
        }

        /// <summary>
        /// Builds the one-row message table used for status replies. Json.NET writes a DataTable as
        /// an array of row objects, so the text looks like
        /// [{"respuesta":"ok","proceso":"...","mensaje":"..."}]. The local dterror hides the field
        /// of the same name, so this method leaves the table filled by cargarDatos untouched.
        /// </summary>
        public String generarMensajeJson(String estado, String proceso, String mensaje)
        {
            DataTable dterror = new DataTable();
            dterror.Columns.Add("respuesta", typeof(String));
            dterror.Columns.Add("proceso", typeof(String));
            dterror.Columns.Add("mensaje", typeof(String));
            dterror.TableName = "dterror";
            dterror.Rows.Add(new Object[] { estado, proceso, mensaje });
            return JsonConvert.SerializeObject(dterror);
        }

        /// <summary>
        /// Encodes the JSON text as UTF-8, marks the outgoing web response as application/json, and
        /// returns the bytes as a MemoryStream positioned at zero.
        /// </summary>
        public MemoryStream convertirJSONaMemoryStream(String json)
        {
            try
            {
                // Encoding.UTF8.GetBytes writes no byte-order mark, so the response body starts
                // directly with the JSON text.
                byte[] returnBuffer = System.Text.Encoding.UTF8.GetBytes(json);
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
                return new MemoryStream(returnBuffer);
            }
            catch (Exception e)
            {
                // If encoding fails, for example because json is null, the reply becomes an error
                // message in the same shape as generarMensajeJson, with this method named as the
                // proceso and the exception message as the text.
                DataTable dterror = new DataTable();
                dterror.Columns.Add("respuesta", typeof(String));
                dterror.Columns.Add("proceso", typeof(String));
                dterror.Columns.Add("mensaje", typeof(String));
                dterror.Rows.Add(new Object[] { "error", "convertirJSONaMemoryStream", e.Message });
                String resp = JsonConvert.SerializeObject(dterror);
                byte[] returnBuffer = System.Text.Encoding.UTF8.GetBytes(resp);
                WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
                return new MemoryStream(returnBuffer);
            }
        }


        /// <summary>
        /// Serializes an empty string, so the body is the two-character JSON string "" sent as
        /// application/json.
        /// </summary>
        public Stream Test()
        {
            JavaScriptSerializer js = new JavaScriptSerializer();
            var resp = js.Serialize("");
            byte[] returnBuffer = System.Text.Encoding.UTF8.GetBytes(resp);
            WebOperationContext.Current.OutgoingResponse.ContentType = "application/json";
            return new MemoryStream(returnBuffer);
        }

        /// <summary>
        /// Runs PA_PL_LoginUsuario with the quoted user and password and treats any returned row as
        /// a valid login. The user name is upper-cased only inside the welcome text.
        /// </summary>
        public Stream verificarUsuario(VerificarUsuarioModel obj)
        {
            try
            {
                String usuario = obj.usuario;
                String pass = obj.pass;
                String sql = "exec PA_PL_LoginUsuario '" + textoSql(usuario) + "','" + textoSql(pass) + "'";
                DataTable resultado = new LN_GENERAL().EjecutarConsulta(sql);
                // A null or empty result gives the error message rather than an exception. A null
                // usuario reaches ToUpper only when a row came back; the catch then reports that
                // exception's message.
                if (resultado != null && resultado.Rows.Count > 0)
                {
                    return convertirJSONaMemoryStream(generarMensajeJson("ok", "verificarUsuarioPLMovil", "BIENVENIDO " + usuario.ToUpper() + " AL PLMOVIL"));
                }
                return convertirJSONaMemoryStream(generarMensajeJson("error", "verificarUsuarioPLMovil", "REVISAR LOS DATOS DEL USUARIO, NO EXISTE DATOS SOBRE EL MISMO."));
            }
            catch (Exception e)
            {
                return convertirJSONaMemoryStream(generarMensajeJson("error", "verificarUsuarioPLMovil", e.Message));
            }
        }

        /// <summary>
        /// Passes the JSON text produced by LN_GENERAL straight to the stream encoder. This and the
        /// other lectura, obtener and solicitud wrappers add no checks of their own.
        /// </summary>
        public Stream obtenerUbicacionesBap()
        {
            String resp = new LN_GENERAL().obtenerUbicacionesBap();
            return convertirJSONaMemoryStream(resp);
        }

        public Stream obtenerUbicacionBapCodigo(ModeloGeneral obj)
        {
            String resp = new LN_GENERAL().obtenerUbicacionBapCodigo(obj);
            return convertirJSONaMemoryStream(resp);
        }

        /***********************UNIFICACIÓN DE UBICACIONES  PLMOVIL 1.00 **************************/


        public Stream lecturaUbicacionUnificacion(ModeloGeneral obj)
        {
            String resp = new LN_GENERAL().lecturaUbicacionUnificacion(obj);
            return convertirJSONaMemoryStream(resp);
        }


        public Stream lecturaArticuloUnificacion(ModeloGeneral obj)
        {
            String resp = new LN_GENERAL().lecturaArticuloUnificacion(obj);
            return convertirJSONaMemoryStream(resp);
        }

        /// <summary>
        /// guardarUnificacionDirectoList does all the work and catches its own exceptions, so this
        /// wrapper only encodes the JSON text it returns.
        /// </summary>
        public Stream guardarUnificacionDirecto(UnificacionUbicacionesDetalle lista)
        {
            String resp = guardarUnificacionDirectoList(lista);
            return convertirJSONaMemoryStream(resp);
        }

        /// <summary>
        /// Moves one product's stock from the BAP location origen to destino. It resolves the
        /// scanned code to product data and reads the lot balances at both places. It then works
        /// out what leaves and what stays, merges the moved lots into the destination balances, and
        /// saves an exit and an entry together through guardarSalida.
        /// </summary>
        public String guardarUnificacionDirectoList(UnificacionUbicacionesDetalle lista)
        {
            try
            {
                // The request values go into fields because dtEntrada later reads destino and the
                // builders read usuario, instead of taking them as arguments.
                barras = lista.codunif;
                origen = lista.ubOrigen;
                destino = lista.ubDestino;
                usuario = lista.usuario;
                modificar = lista.modificar;
                // dtDetalle gets one row per requested lot, with the header values repeated on
                // each row. Only the modificar branch reads it, matching rows to origin lots by
                // lote_asignado.
                DataTable dtDetalle = new DataTable();
                dtDetalle.Columns.Add("codigo"); dtDetalle.Columns.Add("descripcion"); dtDetalle.Columns.Add("unificado"); dtDetalle.Columns.Add("barras");//0
                dtDetalle.Columns.Add("cantidad"); dtDetalle.Columns.Add("valor_proveedor"); dtDetalle.Columns.Add("lote_asignado");//3
                dtDetalle.Columns.Add("fecha_caducidad"); dtDetalle.Columns.Add("fecha_elaboracion"); dtDetalle.Columns.Add("origen");//6
                dtDetalle.Columns.Add("destino"); dtDetalle.Columns.Add("stock");
                foreach (UnificacionDetalle item in lista.UnificacionDetalles)
                {
                    DataRow drRow = dtDetalle.NewRow();
                    // codigo, descripcion, codunif, ean, valor_proveedor, origin and destination
                    // come from the request header. Quantity, lot label, dates and stock come from
                    // each detail entry.
                    drRow["codigo"] = lista.codigo; drRow["descripcion"] = lista.descripcion; drRow["unificado"] = lista.codunif; drRow["barras"] = lista.ean;
                    drRow["cantidad"] = item.cantidad; drRow["valor_proveedor"] = lista.valor_proveedor; drRow["lote_asignado"] = item.lote_asignado;
                    drRow["fecha_caducidad"] = item.fecha_caducidad; drRow["fecha_elaboracion"] = item.fecha_elaboracion; drRow["origen"] = lista.ubOrigen;
                    drRow["destino"] = lista.ubDestino; drRow["stock"] = item.stock;
                    dtDetalle.Rows.Add(drRow);
                }
                // dtDatos is rebuilt with the movement-line columns shared by dtSalida, dtEntrada
                // and estructura. The column order must stay aligned with tblBodegaPL, because
                // MigrarInfo copies rows by ItemArray position.
                dtDatos = new DataTable();
                dtDatos.Columns.Add("codigo"); dtDatos.Columns.Add("descripcion");
                dtDatos.Columns.Add("ubicacion"); dtDatos.Columns.Add("bodega");
                dtDatos.Columns.Add("cantidad"); dtDatos.Columns.Add("ub_id");
                dtDatos.Columns.Add("valor_proveedor"); dtDatos.Columns.Add("lote_asignado");
                dtDatos.Columns.Add("lote_producto"); dtDatos.Columns.Add("fecha_caducidad");
                dtDatos.Columns.Add("fecha_elaboracion");
                dtDatos.Columns.Add("cantidad_total");
                dtDatos.Columns.Add("fecha");
                String sql = "";
                Boolean exup = false;
                // A code that parses as a positive Int64 is treated as a numeric barcode. Anything
                // else, including an empty code, leaves exup false because the parse exception is
                // swallowed.
                try { if (Convert.ToInt64(barras) > 0) { exup = true; } } catch { }
                // Lookup order: a numeric code first tries the EAN procedure and falls back to the
                // unified-code procedure when that returns no rows. A code ending in SA has the
                // suffix removed and goes to the non-unified procedure; for example 12345SA is
                // looked up as 12345. Any other code goes to the unified procedure with each /
                // turned into -, so AB/12 becomes AB-12. A non-numeric code shorter than two
                // characters makes Substring throw, and the outer catch reports it.
                if (exup)
                {
                    // The lookups run through LN_EASY against EASYGESTIONEMPRESARIAL. The rows
                    // they return are read below by the columns codigo, descripcion, upa, lote,
                    // lote_asignado, elaboracion and codigo_barra.
                    sql = "exec [EASYGESTIONEMPRESARIAL].dbo.PA_RM_InformacioNEan '" + textoSql(barras) + "'"; informacion = new LN_EASY().EjecutarSQL(sql);
                    if (informacion.Rows.Count == 0) { sql = "exec [EASYGESTIONEMPRESARIAL].dbo.PA_RM_InformacionUnificada '" + textoSql(barras.Replace('/', '-')) + "'"; informacion = new LN_EASY().EjecutarSQL(sql); }
                }
                else if (barras.Substring(barras.Length - 2).Equals("SA")) { sql = "exec [EASYGESTIONEMPRESARIAL].dbo.PA_RM_InformacioNoUnificada '" + textoSql(barras.Substring(0, barras.Length - 2)) + "'"; informacion = new LN_EASY().EjecutarSQL(sql); }
                else { sql = "exec [EASYGESTIONEMPRESARIAL].dbo.PA_RM_InformacionUnificada '" + textoSql(barras.Replace('/', '-')) + "'"; informacion = new LN_EASY().EjecutarSQL(sql); }
                // An empty product lookup stops here with an error message. A null lookup result
                // skips both checks and reaches the else branch further down, which returns the
                // same message.
                if (informacion != null) { if (informacion.Rows.Count <= 0) { return generarMensajeJson("error", "guardarUnificacionUbicaciones", "No existe información del código leído."); } }
                if (informacion != null && informacion.Rows.Count > 0)
                {
                    // dtinfoprod keeps its own copy of the lookup, which later lot-number searches
                    // filter independently of informacion's view.
                    dtinfoprod = informacion.Copy();
                    // Only origin lots with positive stock are read. These rows become the exit
                    // lines, so a product without stock at the origin is refused with an error
                    // below.
                    sql = "select * from PL_Lote_Ub (nolock) where lu_ubicacion_bap='" + textoSql(origen) + "' and lu_codigo='" + textoSql(informacion.Rows[0]["codigo"].ToString()) + "' and lu_stock>0";
                    tblUbaporigen = new LN_GENERAL().EjecutarConsulta(sql);
                    Int32 nuevototal = 0;
                    if (tblUbaporigen != null && tblUbaporigen.Rows.Count > 0)
                    {
                        // An origin lot without an elaboration date takes it from the lookup row
                        // that has the same lote_asignado. When the lookup has no such lot, the
                        // date becomes 364 days before now in yyyy/MM/dd form.
                        if (tblUbaporigen.Rows.Count > 1)
                        {
                            // In this several-lot case, a seven-character lookup value such as
                            // yyyy-MM gets -01 appended so a full date is stored.
                            foreach (DataRow item in tblUbaporigen.Rows)
                            {
                                nuevototal += Int32.Parse(item["lu_stock"].ToString());
                                // RowFilter changes only informacion's default view; its Rows
                                // collection, read later through Rows[0], keeps all lookup rows in
                                // their original order.
                                informacion.DefaultView.RowFilter = "lote_asignado='" + item["lu_lote_bap"].ToString() + "'";
                                DataTable dtX = informacion.DefaultView.ToTable();
                                if (dtX.Rows.Count > 0) { if (item["lu_fecha_elab"].ToString().Length == 0) { if (dtX.Rows[0]["elaboracion"].ToString().Length == 7) item["lu_fecha_elab"] = dtX.Rows[0]["elaboracion"].ToString() + "-01"; else item["lu_fecha_elab"] = dtX.Rows[0]["elaboracion"].ToString(); } }
                                else if (item["lu_fecha_elab"].ToString().Length == 0) item["lu_fecha_elab"] = DateTime.Now.AddDays(-364).ToString("yyyy/MM/dd");
                            }
                        }
                        else
                        {
                            nuevototal += Int32.Parse(tblUbaporigen.Rows[0]["lu_stock"].ToString());
                            informacion.DefaultView.RowFilter = "lote_asignado='" + tblUbaporigen.Rows[0]["lu_lote_bap"].ToString() + "'";
                            DataTable dtX = informacion.DefaultView.ToTable();
                            if (dtX.Rows.Count > 0) { if (tblUbaporigen.Rows[0]["lu_fecha_elab"].ToString().Length == 0) { tblUbaporigen.Rows[0]["lu_fecha_elab"] = dtX.Rows[0]["elaboracion"].ToString(); } }
                            else if (tblUbaporigen.Rows[0]["lu_fecha_elab"].ToString().Length == 0) tblUbaporigen.Rows[0]["lu_fecha_elab"] = DateTime.Now.AddDays(-364).ToString("yyyy/MM/dd");
                        }
                    }
                    else { return generarMensajeJson("error", "guardarUnificacionUbicaciones", "No puede enviar al destino si el origen no posee stock del código"); }
                    // These are the destination balances for the same product with positive stock;
                    // the moved lots are merged into these rows further down.
                    sql = "select * from PL_Lote_Ub (nolock) where lu_ubicacion_bap='" + textoSql(destino) + "' and lu_codigo='" + textoSql(informacion.Rows[0]["codigo"].ToString()) + "' and lu_stock>0";
                    tblUbap = new LN_GENERAL().EjecutarConsulta(sql);
                    // Both location names are resolved in one query and then separated with row
                    // filters. A name with no UBICACION_BAP row leaves its filtered table empty,
                    // Rows[0] throws, and the outer catch turns that into an error message.
                    sql = "select UB_ID,nombre from UBICACION_BAP (nolock) where nombre in('" + textoSql(origen) + "','" + textoSql(destino) + "') ";
                    respub = new LN_GENERAL().EjecutarConsulta(sql);
                    respub.DefaultView.RowFilter = "nombre='" + origen + "'";
                    DataTable dttubic = respub.DefaultView.ToTable(); ubidorigen = dttubic.Rows[0]["UB_ID"].ToString();
                    respub.DefaultView.RowFilter = "nombre='" + destino + "'";
                    dttubic = respub.DefaultView.ToTable(); uibdestino = dttubic.Rows[0]["UB_ID"].ToString();
                    // With modificar set, only the requested quantities move. For each requested
                    // lot found at the origin, scco is the amount that stays behind. A negative
                    // scco stops with an error. A positive scco sets the origin row to the amount
                    // moving and keeps a copy holding the remainder in nuevoStock. Zero just sets
                    // the origin row to the amount moving. Example: an origin lot of 10 with a
                    // request of 4 gives an origin row of 4 (moving) and a nuevoStock row of 6.
                    // Without modificar, every origin balance moves in full.
                    if (modificar)
                    {
                        // The key on lu_lote_bap lets Rows.Find match each requested lot. Two
                        // origin rows with the same lot would make setting the key throw, which
                        // the outer catch reports.
                        tblUbaporigen.PrimaryKey = new DataColumn[] { tblUbaporigen.Columns["lu_lote_bap"] };
                        foreach (DataRow drdata in dtDetalle.Rows)
                        {
                            // nuevoStock is created once with tblUbap's columns. These match
                            // tblUbaporigen because both come from select * on PL_Lote_Ub, so rows
                            // can be copied between them by ItemArray.
                            if (nuevoStock == null) { nuevoStock = tblUbap.Clone(); }
                            DataRow dtrover = tblUbaporigen.Rows.Find(drdata["lote_asignado"]);
                            if (dtrover != null)
                            {
                                int scco = Int32.Parse(dtrover["lu_stock"].ToString()) - Int32.Parse(drdata["cantidad"].ToString());
                                if (scco < 0) { return generarMensajeJson("error", "guardarUnificacionUbicaciones", "El stock no debe quedar en negativo."); }
                                if (scco > 0)
                                {
                                    DataRow dr = dtrover;
                                    // dr and dtrover are the same row, so the ItemArray copied
                                    // into nuevoStock already carries the moving amount; the
                                    // assignment that follows puts the remainder scco into the
                                    // copy at index nr.
                                    dtrover["lu_stock"] = drdata["cantidad"]; int nr = nuevoStock.Rows.Count; nuevoStock.NewRow(); nuevoStock.Rows.Add(dr.ItemArray); nuevoStock.Rows[nr]["lu_stock"] = scco;
                                }
                                else { dtrover["lu_stock"] = drdata["cantidad"]; }
                            }
                        }
                    }
                    // tblBodegaPL is created on first use with dtDatos' columns so MigrarInfo can
                    // append movement rows to it.
                    if (tblBodegaPL == null) { tblBodegaPL = dtDatos.Clone(); }
                    // dtmaster collects one exit line per origin lot, with cantidad equal to the
                    // balance that is moving from that lot.
                    DataTable dtmaster = dtDatos.Clone(), dtHh = dtDatos.Clone();
                    // For each origin lot, this loop writes the exit line, merges the moving
                    // quantity into the destination balances in tblUbap, and finally sets the
                    // origin row to what stays behind. The origin rows therefore end up holding
                    // remaining balances, not moved amounts.
                    foreach (DataRow ubiorigen in tblUbaporigen.Rows)
                    {
                        DataRow dr = dtmaster.NewRow();
                        dr["codigo"] = informacion.Rows[0]["codigo"].ToString(); dr["descripcion"] = informacion.Rows[0]["descripcion"].ToString();
                        // Exit lines carry bodega BAP and the origin UB_ID; valor_proveedor is the
                        // product's upa from the first lookup row.
                        dr["ubicacion"] = origen.ToUpper(); dr["bodega"] = "BAP"; dr["cantidad"] = ubiorigen["lu_stock"]; dr["ub_id"] = ubidorigen;
                        dr["valor_proveedor"] = informacion.Rows[0]["upa"].ToString(); dr["lote_asignado"] = ubiorigen["lu_lote_bap"].ToString();
                        // The product lot number comes from the earlier lookup row with the same
                        // lote_asignado. When that lookup has no such lot, PA_RM_InformacioNEan is
                        // queried again with the product barcode. If that also finds nothing,
                        // lote_producto defaults to 1.
                        DataTable dtmin = dtinfoprod.Copy();
                        dtmin.DefaultView.RowFilter = "lote_asignado='" + ubiorigen["lu_lote_bap"].ToString() + "'";
                        dtmin = dtmin.DefaultView.ToTable();
                        if (dtmin.Rows.Count > 0) { dr["lote_producto"] = dtmin.Rows[0]["lote"]; }
                        else
                        {
                            DataTable dtl = new LN_EASY().EjecutarSQL("exec PA_RM_InformacioNEan '" + textoSql(informacion.Rows[0]["codigo_barra"].ToString()) + "'");
                            if (dtl.Rows.Count > 0) { dtl.DefaultView.RowFilter = "lote_asignado='" + ubiorigen["lu_lote_bap"].ToString() + "'"; dtl = dtl.DefaultView.ToTable(); if (dtl.Rows.Count > 0) { dr["lote_producto"] = dtl.Rows[0]["lote"]; } else { dr["lote_producto"] = 1; } }
                            else { dr["lote_producto"] = 1; }
                        }
                        // cantidad_total starts at 0 and fecha records when the line was built.
                        // The tracking rows later subtract this time of day from the save time to
                        // fill pm_tiempo.
                        dr["fecha_caducidad"] = ubiorigen["lu_fecha_cad"]; dr["fecha_elaboracion"] = ubiorigen["lu_fecha_elab"]; dr["cantidad_total"] = 0; dr["fecha"] = DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss.fff");
                        dtmaster.Rows.Add(dr);
                        // If the destination already holds this lot, its first matching row grows
                        // by the moving quantity; for example, 5 at the destination plus 4 moving
                        // gives 9. Otherwise a new destination row is added with the origin's
                        // dates and quantity under the destination name.
                        DataTable dttest = tblUbap.Copy();
                        dttest.DefaultView.RowFilter = "lu_lote_bap='" + ubiorigen["lu_lote_bap"].ToString() + "'";
                        if (dttest.DefaultView.ToTable().Rows.Count > 0) { foreach (DataRow drStock in tblUbap.Rows) { if (drStock["lu_lote_bap"].Equals(ubiorigen["lu_lote_bap"].ToString())) { drStock["lu_stock"] = Int32.Parse(drStock["lu_stock"].ToString()) + Int32.Parse(ubiorigen["lu_stock"].ToString()); break; } } }
                        else
                        {
                            DataRow dttest2 = tblUbap.NewRow(); dttest2["lu_codigo"] = ubiorigen["lu_codigo"];dttest2["lu_fecha_cad"] = ubiorigen["lu_fecha_cad"];dttest2["lu_fecha_elab"] = ubiorigen["lu_fecha_elab"];dttest2["lu_ubicacion_bap"] = destino;dttest2["lu_lote_bap"] = ubiorigen["lu_lote_bap"];dttest2["lu_stock"] = ubiorigen["lu_stock"];tblUbap.Rows.Add(dttest2);
                        }
                        // The origin row is set to the remainder kept in nuevoStock for the same
                        // expiry date and lot. It is set to 0 when no remainder was kept, which is
                        // the case when the whole balance moves.
                        DataTable dtstocknuevo = null;
                        if (nuevoStock != null && nuevoStock.Rows.Count > 0) { nuevoStock.DefaultView.RowFilter = "lu_fecha_cad='" + ubiorigen["lu_fecha_cad"].ToString() + "' and lu_lote_bap='" + ubiorigen["lu_lote_bap"].ToString() + "'"; dtstocknuevo = nuevoStock.DefaultView.ToTable(); }
                        if (dtstocknuevo != null && dtstocknuevo.Rows.Count > 0) { ubiorigen["lu_stock"] = dtstocknuevo.Rows[0]["lu_stock"]; }
                        else { ubiorigen["lu_stock"] = 0; }
                    }

                    // dtDatos2 mirrors the exit lines as entry lines: the same lots and
                    // quantities, relabelled with the destination name and its UB_ID. This local
                    // hides the field of the same name.
                    DataTable dtDatos2 = dtmaster.Copy();
                    string cn = "";
                    // cn receives the destination UB_ID, which is written onto every entry line.
                    string me = "select * from UBICACION_BAP with(nolock) where  nombre = '" + textoSql(destino) + "'";
                    DataTable dttubicacion = new LN_GENERAL().EjecutarConsulta(me);
                    if (dttubicacion != null && dttubicacion.Rows.Count > 0) { cn = dttubicacion.Rows[0]["UB_ID"].ToString(); }
                    if (dtDatos2.Rows.Count > 0) { foreach (DataRow drDestino in dtDatos2.Rows) { drDestino["ubicacion"] = destino.ToUpper(); drDestino["ub_id"] = cn; } }
                    else { dtDatos2.Rows[0]["ubicacion"] = destino.ToUpper(); dtDatos2.Rows[0]["ub_id"] = cn; }
                    // The fields are arranged for guardarSalida: dtDatos and tblUbap describe the
                    // origin side (exit lines and remaining origin balances) and tipoMovimiento
                    // marks the exit. The destination lines and balances travel as arguments.
                    DataTable dtsaldoubicacionBap = tblUbap.Copy();
                    dtDatos = dtmaster.Copy();
                    tblUbap = tblUbaporigen.Copy();
                    tipoMovimiento = "SALIDA BAP";
                    return guardarSalida(false, dtDatos2, dtsaldoubicacionBap);
                }
                else
                {
                    return generarMensajeJson("error", "guardarUnificacionUbicaciones", "No existe información del código leído.");
                }
            }
            catch (System.Exception e)
            {
                // Any exception from the lookups, parsing or the save helpers becomes an error
                // message prefixed with Error, instead of reaching the caller.
                return generarMensajeJson("error", "guardarUnificacionUbicaciones", "Error, " + e.Message);
            }
        }


        /// <summary>
        /// Saves an exit and an entry in one call. The order matters. dtSalida must run while
        /// dtDatos, tblUbap and tipoMovimiento still describe the exit. The fields are then
        /// switched to the entry data before dtEntrada runs, and both table arrays go to
        /// GuardarEntradaSalidaSwitch together. Only the exact text OK counts as success.
        /// </summary>
        public string guardarSalida(Boolean unitario, DataTable entrada, DataTable stockEntrada)
        {

            tblUbap.TableName = "PL_Lote_Ub";
            object[] vector = dtSalida();
            if (tblBodegaPL == null) { tblBodegaPL = dtDatos.Clone(); }
            // MigrarInfo appends the exit lines to tblBodegaPL. Its returned empty table is
            // discarded here because dtDatos is replaced on the next line.
            MigrarInfo(dtDatos);
            dtDatos = entrada.Copy();
            tblUbap = stockEntrada.Copy();
            tipoMovimiento = "ENTRADA";
            object[] vector2 = dtEntrada();
            string respuesta = "";
            // The exit array and the entry array have the same positional layout, and both are
            // handed over in a single call.
            respuesta = new LN_GENERAL().GuardarEntradaSalidaSwitch(vector, vector2);
            if (respuesta.Equals("OK"))
            {
                // On success the entry lines are also appended to tblBodegaPL and dtDatos becomes
                // an empty table. The balance and product tables are emptied and nuevoStock is
                // cleared, so the next unification starts without remainders from this one.
                dtDatos = MigrarInfo(dtDatos);
                tblUbap = tblUbap.Clone();
                tblUbaporigen = tblUbap.Clone();  dtinfoprod = dtinfoprod.Clone(); nuevoStock = null;
                return generarMensajeJson("ok", "guardarSalidas", "La Salida y Entrada del código se ha guardado correctamente.");
            }
            else { return generarMensajeJson("error", "guardarSalidas", "se generó un error durante el guardado... \n" + respuesta + "\nIntente nuevamente."); }

        }

        //!!!!!!!!!!!!!!!!!!!!!!POR TEMAS RAPIDEZ PROYECTO EN SU ETAPA CONSICIÓNAL SE MIGRO INFORMACIÓN DIRECTA!!!!!!!!!!!!!!!!!!!!!!!//
        public DataTable MigrarInfo(DataTable datos)
        {
            // Appends a copy of each row of datos to tblBodegaPL by value position and returns a
            // new empty table with the movement-line columns. tblBodegaPL must already exist with
            // a compatible column order.
            foreach (DataRow dr in datos.Rows) { tblBodegaPL.NewRow(); tblBodegaPL.Rows.Add(dr.ItemArray); }
            datos = estructura(); return datos;
        }
        //////devuelve una tabla con la estructura necesaria para guardar información
        private DataTable estructura() { return new DataTable { Columns = { "codigo","descripcion","ubicacion","bodega","cantidad","ub_id","valor_proveedor", "lote_asignado","lote_producto", "fecha_caducidad","fecha_elaboracion","cantidad_total","fecha"} }; }


        /// <summary>
        /// Builds, without saving, the tables for an exit from the current dtDatos, tblUbap,
        /// tipoMovimiento and usuario. It produces a header row, one detail row and one PL_BODEGA
        /// row per code and location, and one tracking row per movement line. The caller passes the
        /// returned array to LN_GENERAL.
        /// </summary>
        public Object[] dtSalida() {
            DataTable dtCab = null, dtDet = null, dtHh = null, dtUbicacion = null, dtMov = null, dtBodega = null, dtPerchadoMovil = null;
            StringBuilder codigos = new StringBuilder();
            // These locals hide the class field movimiento. documento starts empty for the header
            // and is set for each detail row below.
            string com = "", movimiento = "", documento = "", observacion = "PICKING", bodega = "BAP";
            DataTable dtDatos2 = new DataTable();
            dtDatos2.Columns.Add("codigo");dtDatos2.Columns.Add("descripcion");dtDatos2.Columns.Add("ubicacion");dtDatos2.Columns.Add("bodega");
            dtDatos2.Columns.Add("cantidad");dtDatos2.Columns.Add("ub_id");dtDatos2.Columns.Add("valor_proveedor");
            // RECORRE OBTENIENDO INFORMACIÓN PARA PERCHAR SALIDAS POR ABASTECIMIENTO A PICKING!!!
            foreach (DataRow ped in dtDatos.Rows)
            {
                // Lines with quantity 0 or less are left out. Lines sharing a code and location
                // collapse into one row whose quantity is the sum from cantidadUbicacion; for
                // example, two lots of the same code at one location with 4 and 2 give one row of
                // 6.
                if (int.Parse(ped["cantidad"].ToString()) > 0)
                {
                    // BODEGA NO SE VA CREAR POR UBICACIÓN, VA SER ÚNIVOCA, PERO BODEGAS DIFERENTES SI PUEDEN TENER PRODUCTOS INDENTICOS //validar si codigo y ubicación ya existen
                    DataTable validar = dtDatos2.Copy();
                    validar.DefaultView.RowFilter = "codigo='" + ped["codigo"].ToString() + "' and ubicacion='" + ped["ubicacion"].ToString() + "'";
                    validar = validar.DefaultView.ToTable();
                    if (validar.Rows.Count == 0)
                    {
                        // Exit rows are labelled bodega PICKING whatever the source line says,
                        // which routes them to the PL_BODEGA branch further down.
                        DataRow dr = dtDatos2.NewRow(); dr["codigo"] = ped["codigo"]; dr["descripcion"] = ped["descripcion"];dr["ubicacion"] = ped["ubicacion"];
                        dr["bodega"] = "PICKING";
                        Int32 cantidad = cantidadUbicacion(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                        if (cantidad > 0) { dr["cantidad"] = cantidad; } else { dr["cantidad"] = ped["cantidad"]; }
                        dr["ub_id"] = ped["ub_id"];
                        dr["valor_proveedor"] = ped["valor_proveedor"];
                        dtDatos2.Rows.Add(dr);
                    }
                }
            }
            // The codes are written as an SQL IN list, and the trailing '' closes the last comma,
            // so codes A and B give 'A','B',''. With no rows the list stays empty, and the queries
            // below contain in ().
            foreach (DataRow art in dtDatos2.Rows)
            {
                codigos.Append("'" + textoSql(art["codigo"].ToString()) + "',");
            }
            if (codigos.Length > 0)
            {
                codigos.Append("''");
            }
            
            DateTime fecha = DateTime.Now;
            //DETALLE//
            com = "select top 0 * from ABASTESIMIENTO_UBICACION (nolock)";
            // The top 0 queries return no rows; they only give each table's columns for new rows.
            dtDet = new LN_GENERAL().EjecutarConsulta(com);

            com = "select top 0 * from ABASTESIMIENTO_UBICACION_CAB (nolock)";
            dtCab = new LN_GENERAL().EjecutarConsulta(com);

            com = "select top 0 * from PL_BODEGA (nolock)";
            // In this exit builder PL_BODEGA is also read with top 0, so it contributes columns
            // and no stored balances.
            dtHh = new LN_GENERAL().EjecutarConsulta(com);
            // codList holds valor_pos and valor_proveedor per code from tbl_articulos, read
            // through LN_EASY. valor_proveedor multiplies the quantities in the stock values
            // below.
            com = "select valor_pos,valor_proveedor,codigo from tbl_articulos with(nolock) where codigo in (" + codigos.ToString() + ")";
            DataTable codList = new LN_EASY().EjecutarSQL(com);

            // Duplicate article rows collapse, so codList holds one row per distinct combination
            // of the three columns.
            codList = codList.DefaultView.ToTable(true, new[] { "valor_pos", "valor_proveedor", "codigo" });

            // Only ubicacion rows for these codes are loaded. Rows changed in the non-bodega
            // branch below leave through dtUbicacion with their edits.
            com = "select * from ubicacion with (nolock) where pr_cod in (" + codigos.ToString() + ")";
            dtUbicacion = new LN_GENERAL().EjecutarConsulta(com);
            // Each movement type maps to a fixed movement code; any other tipoMovimiento leaves
            // movimiento empty.
            if (tipoMovimiento.Equals("SALIDA") == true)
            {movimiento = "SABASTECIMIENTO";}
            else if (tipoMovimiento.Equals("SALIDA BAP") == true)
            {movimiento = "SPEDIDOPUNTUAL";} else if (tipoMovimiento.Equals("ENTRADA") == true) { movimiento = "ERECEPCION"; }
            DataRow dr2 = null;
            dtBodega = dtHh.Clone();
            // One header is built per save, with id_movimiento -1, which the detail rows repeat.
            DataRow DTCAB = dtCab.NewRow();           
            //DETALLE//
            DTCAB["id_movimiento"] = "-1"; DTCAB["usuario"] = usuario; DTCAB["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff"); DTCAB["estado"] = "ACTIVO";
            DTCAB["tipo"] = tipoMovimiento; 
            // documento is still empty at this point, so the header's document number is empty
            // text; the detail loop assigns per-row numbers.
            DTCAB["abu_tipo_movimiento"] = movimiento; DTCAB["abu_numero_documento"] = documento;
            dtCab.Rows.Add(DTCAB);

            int idd = 1;
            // For each collapsed line, valor[0] must exist. A code missing from tbl_articulos
            // makes that index throw, and this method does not catch it. The dtDet Select before
            // each row stops a code and location pair from being written twice.
            foreach (DataRow ped in dtDatos2.Rows)
            {
                // DETALLE//
                DataRow[] valor = codList.Select("codigo = '" + ped["codigo"].ToString() + "'");
                //PARA PERCHAR EN DETALLE//
                if ((dtDet.Select("codigo = '" + ped["codigo"].ToString() + "' and nombre_ubicaion = '" + ped["ubicacion"].ToString() + "'")).Length == 0)
                {
                    // Only movement types other than ENTRADA and SALIDA BAP look up a picking
                    // document row and mark it PROCESADO; the others store -1 as the document
                    // number.
                    if ((tipoMovimiento.Equals("ENTRADA") == false) && (tipoMovimiento.Equals("SALIDA BAP") == false))
                    {
                        DataRow[] dtPickingS = dtMov.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        dtPickingS[0]["estado"] = "PROCESADO";
                        documento = dtPickingS[0]["ID"].ToString();
                    }
                    else { documento = "-1"; }

                    dr2 = dtDet.NewRow();
                    dr2["id_movimiento"] = "-1";
                    // item numbers run 1, 2, 3 and so on across the detail rows of one save.
                    dr2["item"] = idd;
                    dr2["codigo"] = ped["codigo"];
                    // Detail stock is the quantity times valor_proveedor; a quantity of 6 with
                    // valor_proveedor 12 gives 72.
                    dr2["stock"] = Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]);
                    dr2["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                    dr2["usuario"] = usuario;
                    dr2["ub_id"] = ped["ub_id"];
                    dr2["nombre_ubicaion"] = ped["ubicacion"];
                    dr2["tipo"] = "SALIDA";
                    dr2["bodega_org"] = observacion;
                    dr2["bodega_des"] = bodega;
                    dr2["abu_tipo_movimiento"] = movimiento;
                    dr2["abu_saldo"] = "0";
                    dr2["abu_numero_documento"] = documento;
                    dtDet.Rows.Add(dr2);
                    idd++;
                    DataRow[] valor2 = null;
                    // Rows labelled BAP or PICKING get a PL_BODEGA row; rows with any other bodega
                    // add to STOCKCAJA in ubicacion instead.
                    if (ped["bodega"].ToString().Equals("BAP") || ped["bodega"].ToString().Equals("PICKING"))
                    {
                        valor2 = dtHh.Select("pr_cod ='" + ped["codigo"].ToString() + "' and ub_id = '" + ped["ub_id"].ToString() + "'");
                        if (valor2.Length == 0)
                        {
                            dr2 = dtBodega.NewRow();
                            dr2["PR_COD"] = ped["codigo"];
                            dr2["ub_id"] = ped["ub_id"];
                            // With no stored PL_BODEGA row, stock_proveedor is the total left in
                            // tblUbap for the code and location, and stock is that total times
                            // valor_proveedor.
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                            dr2["stock"] = cantidadtt * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"];
                            dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"];
                            dr2["stock_proveedor"] = cantidadtt;
                            dtBodega.Rows.Add(dr2);
                        }
                        else
                        {
                            dr2 = dtBodega.NewRow();
                            dr2["PR_COD"] = ped["codigo"];
                            dr2["ub_id"] = ped["ub_id"];
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                            // The expression adds cantidadtotal and then subtracts it again, so it
                            // reduces to stock_proveedor minus the line quantity; stock_proveedor
                            // 20 with quantity 6 gives 14.
                            Int32 cantidadi = cantidadtt + (Int32.Parse(valor2[0]["stock_proveedor"].ToString()) - (cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString()) + Int32.Parse(ped["cantidad"].ToString())));
                            dr2["stock"] = cantidadi * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"];
                            dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"];
                            dr2["stock_proveedor"] = cantidadi;
                            dtBodega.Rows.Add(dr2);
                        }
                    }
                    else
                    {
                        // Other bodegas add the line's quantity times valor_proveedor to STOCKCAJA
                        // of the first ubicacion row for the code. With no such row, the method
                        // throws with the code in the message.
                        valor2 = dtUbicacion.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        if (valor2.Length == 0) { throw new Exception("No se ha econtrado una ubicación o no existe creado el artículo " + ped["codigo"].ToString()); }
                        dr2 = valor2[0];
                        dr2["STOCKCAJA"] = Convert.ToInt32(dr2["STOCKCAJA"]) + (Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]));
                    }
                }
            }
            dtDet.TableName = "ABASTESIMIENTO_UBICACION";  dtBodega.TableName = "PL_BODEGA";   dtUbicacion.TableName = "UBICACION";
            // PERCHADO MOVIL //
            string query = "select top 0 * from PL_PerchadoMovil (nolock)"; dtPerchadoMovil = new LN_GENERAL().EjecutarConsulta(query);
            // registro starts from the highest stored pm_registro, or 0 if there is none. It is
            // increased before the first row and after each row, so each tracking row in this exit
            // gets its own number.
            int registro = int.Parse(new LN_GENERAL().EjecutarConsulta("select isnull(max(pm_registro),0) as registro from PL_PerchadoMovil (nolock)").Rows[0]["registro"].ToString());
            if (dtPerchadoMovil != null)
            {
                registro++;
                string horafinal = DateTime.Now.ToString("HH:mm:ss");
                foreach (DataRow dr in dtDatos.Rows)
                {
                    DataRow drl = dtPerchadoMovil.NewRow();
                    drl["pm_registro"] = registro;
                    drl["pm_codigo"] = dr["codigo"]; drl["pm_descripcion"] = dr["descripcion"]; drl["pm_ubicacion"] = dr["ubicacion"];
                    Int32 stco = 0;
                    // pm_stock records the stored PL_Lote_Ub balance for this code, expiry date,
                    // location and lot at build time, or 0 when no such row exists.
                    com = "select lu_stock from PL_Lote_Ub (nolock) where lu_codigo='" + textoSql(dr["codigo"].ToString()) + "' and lu_fecha_cad='" + textoSql(dr["fecha_caducidad"].ToString()) + "' and lu_ubicacion_bap='" + textoSql(dr["ubicacion"].ToString()) + "' and lu_lote_bap='" + textoSql(dr["lote_asignado"].ToString()) + "'";
                    DataTable dtstock = new LN_GENERAL().EjecutarConsulta(com);
                    if (dtstock != null && dtstock.Rows.Count > 0) { stco = Int32.Parse(dtstock.Rows[0]["lu_stock"].ToString()); }
                    drl["pm_stock"] = stco.ToString();
                    drl["pm_bodega"] = "BAP"; drl["pm_cantidad"] = dr["cantidad"];drl["pm_valor_proveedor"] = dr["valor_proveedor"]; drl["pm_lote_asignado"] = dr["lote_asignado"];
                    drl["pm_lote_producto"] = dr["lote_producto"]; drl["pm_fecha_caducidad"] = dr["fecha_caducidad"]; drl["pm_fecha_elaboracion"] = dr["fecha_elaboracion"];
                    drl["pm_perchador"] = usuario; drl["pm_fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                    // pm_tiempo is the time of day now minus the time of day in the line's fecha,
                    // both parsed as times on the current date. A line built at 10:15:00 and saved
                    // at 10:20:30 gives 00:05:30.
                    var ca = Convert.ToDateTime(dr["fecha"]).ToString("HH:mm:ss");
                    drl["pm_tiempo"] = Convert.ToDateTime(horafinal) - Convert.ToDateTime(ca);
                    drl["pm_tarea_realizada"] = "Salida U";
                    dtPerchadoMovil.Rows.Add(drl); registro++;
                }
            }
            dtPerchadoMovil.TableName = "PL_PerchadoMovil";
            tblUbap.TableName = "PL_Lote_Ub";
            // Every array built in this class uses the same first seven positions: detail, bodega
            // balances, ubicacion, picking document rows, header, tracking rows and lot balances.
            // The fourth slot holds dtMov, which this builder leaves null.
            return new object[] { dtDet, dtBodega, dtUbicacion, dtMov, dtCab, dtPerchadoMovil, tblUbap };
        }

        /// <summary>
        /// Sums lu_stock over the tblUbap rows for a code and location, across all lots and dates.
        /// Rows of 4 and 3 give 7, and no rows give 0.
        /// </summary>
        private Int32 cantidadtotal(String codigo, String ubicacion)
        {
            Int32 res = 0;
            DataTable dt = tblUbap.Copy(); dt.DefaultView.RowFilter = "lu_codigo='" + codigo + "' and lu_ubicacion_bap='" + ubicacion + "'"; dt = dt.DefaultView.ToTable();
            foreach (DataRow dr in dt.Rows) { res = res + Int32.Parse(dr["lu_stock"].ToString()); }
            return res;
        }

        /// <summary>
        /// Sums cantidad over all dtDatos rows for a code and location, including zero rows that
        /// the callers skip. Callers use this total as the collapsed line quantity and fall back to
        /// the row's own quantity when the total is 0.
        /// </summary>
        private Int32 cantidadUbicacion(String codigo, String ubicacion)
        {
            Int32 res = 0;
            DataTable dt = dtDatos.Copy(); dt.DefaultView.RowFilter = "codigo='" + codigo + "' and ubicacion='" + ubicacion + "'"; dt = dt.DefaultView.ToTable();
            foreach (DataRow dr in dt.Rows) { res = res + Int32.Parse(dr["cantidad"].ToString()); }
            return res;
        }

        /// <summary>
        /// Builds the entry counterpart of dtSalida for the destination. Lines are collapsed per
        /// code and location and all take the UB_ID of the location named by the field destino.
        /// PL_BODEGA rows start from the stored rows for these codes, so existing balances grow
        /// instead of being recreated.
        /// </summary>
        public Object[] dtEntrada()
        {
            DataTable dtCab = null, dtDet = null, dtHh = null, dtUbicacion = null, dtPicking = null, dtpk = null, dtPerchado = null;
            StringBuilder codigos = new StringBuilder();
            string com = "", movimiento = "", documento = "", observacion = "PICKING", bodega = "BAP";
            DataTable dtDatos2 = new DataTable();
            dtDatos2.Columns.Add("codigo"); dtDatos2.Columns.Add("descripcion"); dtDatos2.Columns.Add("ubicacion"); dtDatos2.Columns.Add("bodega");
            dtDatos2.Columns.Add("cantidad"); dtDatos2.Columns.Add("ub_id");dtDatos2.Columns.Add("valor_proveedor");
            String ubid = "";
            String sql = "select * from UBICACION_BAP with(nolock) where  nombre = '" + textoSql(destino) + "'";
                // The destination must exist in UBICACION_BAP; otherwise Rows[0] throws before any
                // table is built.
                ubid = new LN_GENERAL().EjecutarConsulta(sql).Rows[0]["ub_id"].ToString();
            foreach (DataRow ped in dtDatos.Rows)
            {
                    // BODEGA NO SE VA CREAR POR UBICACIÓN, VA SER ÚNIVOCA, PERO BODEGAS DIFERENTES SI PUEDEN TENER PRODUCTOS INDENTICOS //validar si codigo y ubicación ya existen
                    DataTable validar = dtDatos2.Copy();
                    // Unlike the exit builder, this loop does not skip zero-quantity lines before
                    // collapsing.
                    validar.DefaultView.RowFilter = "codigo='" + ped["codigo"].ToString() + "' and ubicacion='" + ped["ubicacion"].ToString() + "'";
                    validar = validar.DefaultView.ToTable();
                    if (validar.Rows.Count == 0)
                    {
                        DataRow dr = dtDatos2.NewRow(); dr["codigo"] = ped["codigo"]; dr["descripcion"] = ped["descripcion"];dr["ubicacion"] = ped["ubicacion"];dr["bodega"] = "BAP";
                        Int32 cantidad = cantidadUbicacion(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                        if (cantidad > 0) { dr["cantidad"] = cantidad; } else { dr["cantidad"] = ped["cantidad"]; }
                        // Every entry line gets the destination UB_ID, whatever ub_id the source
                        // line carried.
                        dr["ub_id"] = ubid;
                        dr["valor_proveedor"] = ped["valor_proveedor"];
                        dtDatos2.Rows.Add(dr);
                    }
            }          
            foreach (DataRow art in dtDatos2.Rows)
            {
                codigos.Append("'" + textoSql(art["codigo"].ToString()) + "',");
            }
            if (codigos.Length > 0)
            {
                codigos.Append("''");
            }
            DateTime fecha = DateTime.Now;
                
            com = "select top 0 * from ABASTESIMIENTO_UBICACION (nolock)";
            dtDet = new LN_GENERAL().EjecutarConsulta(com);

            com = "select top 0 * from ABASTESIMIENTO_UBICACION_CAB (nolock)";
            dtCab = new LN_GENERAL().EjecutarConsulta(com);

            // Here PL_BODEGA is read with its stored rows for the codes, so a line whose code and
            // UB_ID already have a row takes the second branch below.
            com = "select * from PL_BODEGA (nolock) where PR_COD in (" + codigos.ToString() + ") ";
            dtHh = new LN_GENERAL().EjecutarConsulta(com);

            com = "select valor_pos,valor_proveedor,codigo from tbl_articulos with(nolock) where codigo in (" + codigos.ToString() + ")";
            DataTable codList = new LN_EASY().EjecutarSQL(com);

            codList = codList.DefaultView.ToTable(true, new[] { "valor_pos", "valor_proveedor", "codigo" });
                
            com = "select * from ubicacion with (nolock) where pr_cod in (" + codigos.ToString() + ")";
            dtUbicacion = new LN_GENERAL().EjecutarConsulta(com);
            if (tipoMovimiento.Equals("SALIDA") == true)
            {movimiento = "SABASTECIMIENTO";}
            else if (tipoMovimiento.Equals("SALIDA BAP") == true)
            {movimiento = "SPEDIDOPUNTUAL";}
            else if (tipoMovimiento.Equals("ENTRADA") == true) { movimiento = "ERECEPCION"; }
            DataRow dr2 = null;
            dtPicking = dtHh.Clone();
            DataRow DTCAB = dtCab.NewRow();
            DTCAB["id_movimiento"] = "-1"; DTCAB["usuario"] = usuario; DTCAB["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");DTCAB["estado"] = "ACTIVO";
            DTCAB["tipo"] = tipoMovimiento; DTCAB["abu_tipo_movimiento"] = movimiento; DTCAB["abu_numero_documento"] = documento;
            dtCab.Rows.Add(DTCAB);

            int idd = 1;
            foreach (DataRow ped in dtDatos2.Rows)
            {
                DataRow[] valor = codList.Select("codigo = '" + ped["codigo"].ToString() + "'");
                if ((dtDet.Select("codigo = '" + ped["codigo"].ToString() + "' and nombre_ubicaion = '" + ped["ubicacion"].ToString() + "'")).Length == 0)
                {
                    if ((tipoMovimiento.Equals("ENTRADA") == false) && (tipoMovimiento.Equals("SALIDA BAP") == false))
                    {
                        DataRow[] dtPickingS = dtpk.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        dtPickingS[0]["estado"] = "PROCESADO";
                        documento = dtPickingS[0]["ID"].ToString();
                    }
                    else { documento = "-1"; }
                    dr2 = dtDet.NewRow();
                    dr2["id_movimiento"] = "-1";dr2["item"] = idd;dr2["codigo"] = ped["codigo"];
                    dr2["stock"] = Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]);
                    dr2["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                    dr2["usuario"] = usuario;dr2["ub_id"] = ped["ub_id"];dr2["nombre_ubicaion"] = ped["ubicacion"];dr2["tipo"] = "ENTRADA";
                    dr2["bodega_org"] = observacion;dr2["bodega_des"] = bodega;dr2["abu_tipo_movimiento"] = movimiento;dr2["abu_saldo"] = "0";dr2["abu_numero_documento"] = documento;
                    dtDet.Rows.Add(dr2);
                    idd++;
                    DataRow[] valor2 = null;
                    // Entry lines carry bodega BAP, so they produce PL_BODEGA rows; rows with any
                    // other bodega change STOCKCAJA.
                    if (ped["bodega"].ToString().Equals("BAP"))
                    {
                        valor2 = dtHh.Select("pr_cod ='" + ped["codigo"].ToString() + "' and ub_id = '" + ped["ub_id"].ToString() + "'");
                        if (valor2.Length == 0)
                        {
                            dr2 = dtPicking.NewRow();
                            dr2["PR_COD"] = ped["codigo"]; dr2["ub_id"] = ped["ub_id"];
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                            dr2["stock"] = cantidadtt * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"]; dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"]; dr2["stock_proveedor"] = cantidadtt;
                            dtPicking.Rows.Add(dr2);
                        }
                        else
                        {
                            dr2 = dtPicking.NewRow();
                            dr2["PR_COD"] = ped["codigo"]; dr2["ub_id"] = ped["ub_id"];
                            // cantidadtotal cancels out, so this reduces to stock_proveedor plus
                            // the line quantity; stock_proveedor 20 with quantity 6 gives 26.
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString()); Int32 cantidadi = cantidadtt + (Int32.Parse(valor2[0]["stock_proveedor"].ToString()) - (cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString()) - Int32.Parse(ped["cantidad"].ToString())));
                            dr2["stock"] = cantidadi * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"];dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"]; dr2["stock_proveedor"] = cantidadi; dtPicking.Rows.Add(dr2);
                        }
                    }
                    else
                    {
                        valor2 = dtUbicacion.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        if (valor2.Length == 0) { throw new Exception("No se ha econtrado una ubicación o no existe creado el artículo " + ped["codigo"].ToString()); }
                        dr2 = valor2[0];
                        dr2["STOCKCAJA"] = Convert.ToInt32(dr2["STOCKCAJA"]) + (Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]));
                    }
                }
            }
            dtDet.TableName = "ABASTESIMIENTO_UBICACION";  dtPicking.TableName = "PL_BODEGA";   dtUbicacion.TableName = "UBICACION";
            string query = "select top 0 * from PL_PerchadoMovil (nolock)"; dtPerchado = new LN_GENERAL().EjecutarConsulta(query);
            // Numbering works as in dtSalida: registro is raised before the loop and after each
            // row, so each entry tracking row gets its own number.
            int registro = int.Parse(new LN_GENERAL().EjecutarConsulta("select isnull(max(pm_registro),0) as registro from PL_PerchadoMovil (nolock)").Rows[0]["registro"].ToString());
            if (dtPerchado != null)
            {
                registro++;
                string horafinal = DateTime.Now.ToString("HH:mm:ss");
                foreach (DataRow dr in dtDatos.Rows)
                {
                    DataRow drl = dtPerchado.NewRow();
                    drl["pm_registro"] = registro;
                    drl["pm_codigo"] = dr["codigo"]; drl["pm_descripcion"] = dr["descripcion"]; drl["pm_ubicacion"] = dr["ubicacion"];
                    Int32 stco = 0;
                    com = "select lu_stock from PL_Lote_Ub (nolock) where lu_codigo='" + textoSql(dr["codigo"].ToString()) + "' and lu_fecha_cad='" + textoSql(dr["fecha_caducidad"].ToString()) + "' and lu_ubicacion_bap='" + textoSql(dr["ubicacion"].ToString()) + "' and lu_lote_bap='" + textoSql(dr["lote_asignado"].ToString()) + "'";
                    DataTable dtstock = new LN_GENERAL().EjecutarConsulta(com);
                    if (dtstock != null && dtstock.Rows.Count > 0) { stco = Int32.Parse(dtstock.Rows[0]["lu_stock"].ToString()); }
                    drl["pm_stock"] = stco.ToString();
                    drl["pm_bodega"] = "BAP"; drl["pm_cantidad"] = dr["cantidad"];
                    drl["pm_valor_proveedor"] = dr["valor_proveedor"]; drl["pm_lote_asignado"] = dr["lote_asignado"];
                    drl["pm_lote_producto"] = dr["lote_producto"]; drl["pm_fecha_caducidad"] = dr["fecha_caducidad"];
                    drl["pm_fecha_elaboracion"] = dr["fecha_elaboracion"];
                    drl["pm_perchador"] = usuario; drl["pm_fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                    var ca = Convert.ToDateTime(dr["fecha"]).ToString("HH:mm:ss");
                    drl["pm_tiempo"] = Convert.ToDateTime(horafinal) - Convert.ToDateTime(ca);
                    drl["pm_tarea_realizada"] = "Entrada";
                    dtPerchado.Rows.Add(drl); registro++;
                }
            }
            dtPerchado.TableName = "PL_PerchadoMovil";
            tblUbap.TableName = "PL_Lote_Ub";
            return new object[] { dtDet, dtPicking, dtUbicacion, dtpk, dtCab, dtPerchado, tblUbap };
        }

        /***********************UNIFICACIÓN DE UBICACIONES  PLMOVIL 1.12 **************************/

        //////////////////////////////////////////ENTRADA BAP NUEVO//////////////////////////////////////////////
        public Stream lecturaArticuloEntradaBap(ModeloGeneral obj)
        {
            String resp = new LN_GENERAL().lecturaArticuloEntradaBap(obj);
            return convertirJSONaMemoryStream(resp);
        }

        public Stream guardadoEntradaBap(List<ModeloGeneral> obj)
        {
            String resp = guardadoEntradaBAP(obj);
            return convertirJSONaMemoryStream(resp);
        }

        private DataTable estructuraInf() { return new DataTable { Columns = { "codigo","descripcion","lote_asignado","lote","upa","cantidad","caducidad","elaboracion","codigo_barra"} }; }

        //MÉTODO PARA INGRESAR EL PRODUCTO A BODEGAS!!!
        public String guardadoEntradaBAP(List<ModeloGeneral> general)
        {
            // Registers stock arriving at a BAP location. Each request item with a unified code
            // becomes a movement line in dtDatos and a new balance row in tblUbap through
            // IngresoUbicacionBap, and guardar saves the whole batch.
            try
            {
                String entrada = "no";// NO, porque no existe una entrada para leer
                informacion = estructuraInf();
                dtDatos = estructura();
                // tblUbap starts empty with the PL_Lote_Ub columns, so only the balances changed
                // by this request are sent.
                tblUbap = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_Lote_Ub (nolock)");
                foreach (ModeloGeneral item in general)
                {
                    codigo = item.articuloBap; descripcion = item.descripcionBap; lasignado = item.loteasignado;                        //0
                    lote = item.lote; upa = item.upa; cantidad = item.cantidad; caducidad = item.caducidad; elaboracion = item.elaboracion; //5
                    // Each item overwrites the shared fields, so after the loop origen and usuario
                    // hold the last item's values.
                    barras = item.codBarra; origen = item.ubOrigen; usuario = item.usuario; unificado = item.codigoUnificadoBarra;
                    // Items with an empty codigoUnificadoBarra are ignored. A null value makes
                    // Equals throw, and the catch below returns that as an error message with the
                    // full exception text.
                    if (!unificado.Equals(""))
                    {
                        DataRow drr = informacion.NewRow();
                        drr["codigo"] = codigo; drr["descripcion"] = descripcion; drr["lote_asignado"] = lasignado;  //guarda las cantidades para saber cuantas unidades tiene cada caja
                        drr["lote"] = lote; drr["upa"] = upa; drr["cantidad"] = cantidad; drr["caducidad"] = caducidad; drr["elaboracion"] = elaboracion; drr["codigo_barra"] = barras;
                        informacion.Rows.Add(drr);
                        //inicio guardado
                        if (informacion != null && informacion.Rows.Count > 0 && !entrada.Equals("si"))// guarda producto Individual Entrada, no poner astillas porque no existe información para la variable informacion
                        {
                            DataRow dr = dtDatos.NewRow();
                            dr["codigo"] = codigo; dr["descripcion"] = descripcion; dr["ubicacion"] = origen.ToUpper(); dr["bodega"] = "BAP";
                            dr["cantidad"] = cantidad; dr["ub_id"] = "";
                            dr["valor_proveedor"] = upa; dr["lote_asignado"] = lasignado;
                            dr["lote_producto"] = lote; dr["fecha_caducidad"] = caducidad; dr["fecha_elaboracion"] = elaboracion;
                            // fecha takes the database server time from FechaServer, so the
                            // tracking time computed in guardar uses the same clock.
                            dr["cantidad_total"] = 0; dr["fecha"] = new LN_GENERAL().FechaServer().ToString("yyyy/MM/dd HH:mm:ss.fff");
                            dtDatos.Rows.Add(dr);
                            IngresoUbicacionBap(codigo, caducidad, elaboracion, lasignado, origen, cantidad);
                        }
                    }
                }
                // guardar receives origen as left by the last item and uses that single location's
                // UB_ID for every line.
                if (dtDatos.Rows.Count > 0)
                {
                    if (tblBodegaPL == null) { tblBodegaPL = dtDatos.Clone(); }
                    tipoMovimiento = "ENTRADA";
                    String respuesta = guardar(origen);
                    // Only the exact text OK from guardar counts as success. Any other text,
                    // including the JSON error that guardar can return, is embedded in this
                    // method's own error message.
                    if (respuesta.Equals("OK")) { return generarMensajeJson("ok", "guardarEntradaBap", "Entrada BAP guardada correctamente."); }
                    else { return generarMensajeJson("error", "guardarEntradaBap", "Se generó un error durante el guardado. \n" + respuesta + "\nIntente de nuevo"); }
                }
                return generarMensajeJson("error", "guardarEntradaBap", "No se pudo guardar la información ingresada, verifique que todos los campos sean correctos.");
            }
            catch (System.Exception ex) { return generarMensajeJson("error", "guardarEntradaBap", "Error: " + ex.ToString()); }
        }

        /// <summary>
        /// Adds one tblUbap row holding a lot's new balance at a location. The new balance is the
        /// stored balance plus the entering quantity, or just the quantity when the stored balance
        /// is negative or no row exists. Example: stored 8 plus 5 gives 13, and stored -2 plus 5
        /// gives 5. Slashes in the dates become dashes, both for the lookup and in new rows.
        /// </summary>
        private void IngresoUbicacionBap(String codigo, String fvenc, String felab, String lasignado, String ubicacion, int cantidades)
        {
            try
            {
                // NewRow uses tblUbap's columns, so this must run after tblUbap has been given the
                // PL_Lote_Ub columns.
                DataRow dr = tblUbap.NewRow();
                String sql = "select * from PL_Lote_Ub with(nolock) where lu_codigo='" + textoSql(codigo) + "' and lu_fecha_cad='" + textoSql(fvenc.Replace('/', '-')) + "' and lu_ubicacion_bap='" + textoSql(ubicacion) + "' and lu_lote_bap='" + textoSql(lasignado) + "'";
                DataTable verUbicacion = new LN_GENERAL().EjecutarConsulta(sql);
                if (verUbicacion != null && verUbicacion.Rows.Count > 0)
                {
                    dr["lu_codigo"] = verUbicacion.Rows[0]["lu_codigo"]; dr["lu_fecha_cad"] = verUbicacion.Rows[0]["lu_fecha_cad"];
                    // A stored row without an elaboration date takes felab; a seven-character
                    // value such as yyyy/MM becomes yyyy-MM-01.
                    if (verUbicacion.Rows[0]["lu_fecha_elab"].ToString().Length == 0) { if (felab.Length == 7) { dr["lu_fecha_elab"] = felab.Replace('/', '-') + "-01"; } else { dr["lu_fecha_elab"] = felab.Replace('/', '-'); } }//Se completa la fecha felab
                    else { dr["lu_fecha_elab"] = verUbicacion.Rows[0]["lu_fecha_elab"]; }
                    dr["lu_ubicacion_bap"] = verUbicacion.Rows[0]["lu_ubicacion_bap"];
                    dr["lu_lote_bap"] = verUbicacion.Rows[0]["lu_lote_bap"];
                    if (Int32.Parse(verUbicacion.Rows[0]["lu_stock"].ToString()) >= 0)
                    { dr["lu_stock"] = Int32.Parse(verUbicacion.Rows[0]["lu_stock"].ToString()) + cantidades; }
                    else { dr["lu_stock"] = cantidades; }
                }
                else
                {
                    dr["lu_codigo"] = codigo; dr["lu_fecha_cad"] = fvenc.Replace('/', '-'); dr["lu_fecha_elab"] = felab.Replace('/', '-');
                    dr["lu_ubicacion_bap"] = ubicacion; dr["lu_lote_bap"] = lasignado; dr["lu_stock"] = cantidades;
                }
                tblUbap.Rows.Add(dr);
            }
            catch (Exception e) { throw new System.Exception("Error: " + e.ToString()); }
        }

        /// <summary>
        /// Mirrors IngresoUbicacionBap for exits. The new balance is the stored balance minus the
        /// quantity, or zero minus the quantity when the stored balance is negative or missing.
        /// Example: stored 8 minus 3 gives 5, and no row with 3 leaving gives -3. Any failure is
        /// rethrown with the full text of the original exception.
        /// </summary>
        private void IngresoUbicacionBapSalidas(String codigo, String fvenc, String felab, String lasignado, String ubicacion, int cantidades)
        {
            try
            {
                DataRow dr = tblUbap.NewRow();
                String sql = "select * from PL_Lote_Ub with(nolock) where lu_codigo='" + textoSql(codigo) + "' and lu_fecha_cad='" + textoSql(fvenc.Replace('/', '-')) + "' and lu_ubicacion_bap='" + textoSql(ubicacion) + "' and lu_lote_bap='" + textoSql(lasignado) + "'";
                DataTable verUbicacion = new LN_GENERAL().EjecutarConsulta(sql);
                if (verUbicacion != null && verUbicacion.Rows.Count > 0)
                {
                    dr["lu_codigo"] = verUbicacion.Rows[0]["lu_codigo"]; dr["lu_fecha_cad"] = verUbicacion.Rows[0]["lu_fecha_cad"];
                    if (verUbicacion.Rows[0]["lu_fecha_elab"].ToString().Length == 0) { if (felab.Length == 7) { dr["lu_fecha_elab"] = felab.Replace('/', '-') + "-01"; } else { dr["lu_fecha_elab"] = felab.Replace('/', '-'); } }//Se completa la fecha felab
                    else { dr["lu_fecha_elab"] = verUbicacion.Rows[0]["lu_fecha_elab"]; }
                    dr["lu_ubicacion_bap"] = verUbicacion.Rows[0]["lu_ubicacion_bap"];
                    dr["lu_lote_bap"] = verUbicacion.Rows[0]["lu_lote_bap"];
                    if (Int32.Parse(verUbicacion.Rows[0]["lu_stock"].ToString()) >= 0) { dr["lu_stock"] = Int32.Parse(verUbicacion.Rows[0]["lu_stock"].ToString()) - cantidades; }
                    else { dr["lu_stock"] = 0 - cantidades; }
                }
                else
                {
                    dr["lu_codigo"] = codigo; dr["lu_fecha_cad"] = fvenc.Replace('/', '-'); dr["lu_fecha_elab"] = felab.Replace('/', '-');
                    dr["lu_ubicacion_bap"] = ubicacion; dr["lu_lote_bap"] = lasignado; dr["lu_stock"] = 0 - cantidades;
                }
                tblUbap.Rows.Add(dr);
            }
            catch (Exception e) { throw new System.Exception("Error: " + e.ToString()); }
        }

        //MÉTODO PARA INGRESAR SI LA UBICACIÓN EXISTE O CREARLA
        private void IngresoUbicacionBapS(String codigo, String fvenc, String feche, String lote, String ubicacion, Int32 cantidad, Boolean cu)
        {
            // Lowers a lot's balance at a location in tblUbap for a replenishment exit. If tblUbap
            // already holds that lot, its first matching row is reduced in place by cantidad, or
            // by 1 when cu is true, and the method returns. This way repeated lines for one lot
            // keep reducing the same row. Otherwise the stored balance is read and a new row is
            // added.
            DataTable dtst = tblUbap.Copy(); dtst.DefaultView.RowFilter = "lu_codigo= '" + codigo + "' and lu_ubicacion_bap='" + ubicacion + "' and lu_lote_bap='" + lote + "'"; dtst = dtst.DefaultView.ToTable();
            if (dtst.Rows.Count > 0) { if (cu == true) { foreach (DataRow item in tblUbap.Rows) { if (item["lu_codigo"].Equals(codigo) && item["lu_ubicacion_bap"].Equals(ubicacion) && item["lu_lote_bap"].Equals(lote)) { item["lu_stock"] = Int32.Parse(item["lu_stock"].ToString()) - 1; return; } } } else { foreach (DataRow item in tblUbap.Rows) { if (item["lu_codigo"].Equals(codigo) && item["lu_ubicacion_bap"].Equals(ubicacion) && item["lu_lote_bap"].Equals(lote)) { item["lu_stock"] = Int32.Parse(item["lu_stock"].ToString()) - cantidad; return; } } } }
            else
            {
                DataRow dr = tblUbap.NewRow(); String sql = "";
                // Lot L0 is matched by code, location and lot only. Other lots must also match the
                // expiry date and have positive stock.
                if (lote.Equals("L0")) { sql = "select * from PL_Lote_Ub with(nolock) where lu_codigo='" + textoSql(codigo) + "' and lu_ubicacion_bap='" + textoSql(ubicacion) + "' and lu_lote_bap='" + textoSql(lote) + "'"; } else { sql = "select * from PL_Lote_Ub with(nolock) where lu_codigo='" + textoSql(codigo) + "' and lu_fecha_cad='" + textoSql(fvenc.Replace('/', '-')) + "' and lu_ubicacion_bap='" + textoSql(ubicacion) + "' and lu_lote_bap='" + textoSql(lote) + "' and lu_stock>0"; }
                DataTable verUbicacion = new LN_GENERAL().EjecutarConsulta(sql);
                if (verUbicacion != null && verUbicacion.Rows.Count > 0)
                {
                    dr["lu_codigo"] = verUbicacion.Rows[0]["lu_codigo"]; dr["lu_fecha_cad"] = verUbicacion.Rows[0]["lu_fecha_cad"];
                    if (verUbicacion.Rows[0]["lu_fecha_elab"].ToString().Length == 0) { if (feche.Length == 7) { dr["lu_fecha_elab"] = feche.Replace('/', '-') + "-01"; } else { dr["lu_fecha_elab"] = feche.Replace('/', '-'); } }//Se completa la fecha felab
                    else { dr["lu_fecha_elab"] = verUbicacion.Rows[0]["lu_fecha_elab"]; }
                    dr["lu_ubicacion_bap"] = verUbicacion.Rows[0]["lu_ubicacion_bap"];
                    dr["lu_lote_bap"] = verUbicacion.Rows[0]["lu_lote_bap"];
                    dr["lu_stock"] = Int32.Parse(verUbicacion.Rows[0]["lu_stock"].ToString()) - cantidad; tblUbap.Rows.Add(dr);
                }
                else
                {
                    // If nothing matched, the positive balances of the lot under any expiry date
                    // are summed into one new row under the requested date, and each stored row is
                    // added again with stock 0. Example: rows of 4 and 3 with 5 taken give a new
                    // row of 2 and two rows of 0. When no positive balance exists at all, tblUbap
                    // is left unchanged.
                    sql = "select * from PL_Lote_Ub with(nolock) where lu_codigo='" + textoSql(codigo) + "' and lu_ubicacion_bap='" + textoSql(ubicacion) + "' and lu_lote_bap='" + textoSql(lote) + "' and lu_stock>0";
                    verUbicacion = new LN_GENERAL().EjecutarConsulta(sql);
                    if (verUbicacion != null && verUbicacion.Rows.Count > 0)
                    {
                        Int32 stk = 0;
                        foreach (DataRow itemaux in verUbicacion.Rows) { stk += Int32.Parse(itemaux["lu_stock"].ToString()); }
                        dr["lu_codigo"] = codigo; dr["lu_fecha_cad"] = fvenc.Replace('/', '-');
                        if (feche.Length == 7) { dr["lu_fecha_elab"] = feche.Replace('/', '-') + "-01"; } else { dr["lu_fecha_elab"] = feche.Replace('/', '-'); }
                        dr["lu_ubicacion_bap"] = ubicacion; dr["lu_lote_bap"] = lote; dr["lu_stock"] = stk - cantidad;
                        tblUbap.Rows.Add(dr);
                        foreach (DataRow itemaux in verUbicacion.Rows)
                        {
                            dr = tblUbap.NewRow();
                            dr["lu_codigo"] = itemaux["lu_codigo"]; dr["lu_fecha_cad"] = itemaux["lu_fecha_cad"];
                            if (itemaux["lu_fecha_elab"].ToString().Length == 0) { if (feche.Length == 7) { dr["lu_fecha_elab"] = feche.Replace('/', '-') + "-01"; } else { dr["lu_fecha_elab"] = feche.Replace('/', '-'); } }//Se completa la fecha felab
                            else { dr["lu_fecha_elab"] = itemaux["lu_fecha_elab"]; }
                            dr["lu_ubicacion_bap"] = itemaux["lu_ubicacion_bap"];
                            dr["lu_lote_bap"] = itemaux["lu_lote_bap"];
                            dr["lu_stock"] = 0;
                            tblUbap.Rows.Add(dr);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds and saves a BAP entry from dtDatos and tblUbap in one call. It builds the same
        /// table set as dtEntrada, but the UB_ID comes from the ubicacion argument and the dates
        /// from the database server. The save goes through GuardarEntradaSwitch, whose text is
        /// returned unchanged.
        /// </summary>
        public String guardar(String ubicacion)
        {
            DataTable dtCab = null, dtDet = null, dtHh = null, dtUbicacion = null, dtPicking = null, dtpk = null, dtPerchado = null;
            StringBuilder codigos = new StringBuilder();
            string com = "", movimiento = "", documento = "", observacion = "PICKING", bodega = "BAP";
            DataTable dtDatos2 = new DataTable();
            dtDatos2.Columns.Add("codigo"); dtDatos2.Columns.Add("descripcion"); dtDatos2.Columns.Add("ubicacion"); dtDatos2.Columns.Add("bodega");
            dtDatos2.Columns.Add("cantidad"); dtDatos2.Columns.Add("ub_id"); dtDatos2.Columns.Add("valor_proveedor");
            String ubid = "";

            String sql = "select * from UBICACION_BAP with(nolock) where  nombre = '" + textoSql(ubicacion) + "'";
            // An unknown location name makes Rows[0] throw; the exception reaches
            // guardadoEntradaBAP's catch.
            ubid = new LN_GENERAL().EjecutarConsulta(sql).Rows[0]["ub_id"].ToString();
            foreach (DataRow ped in dtDatos.Rows)
            {
                DataTable validar = dtDatos2.Copy();
                validar.DefaultView.RowFilter = "codigo='" + ped["codigo"].ToString() + "' and ubicacion='" + ped["ubicacion"].ToString() + "'";
                validar = validar.DefaultView.ToTable();
                if (validar.Rows.Count == 0)
                {
                    DataRow dr = dtDatos2.NewRow(); dr["codigo"] = ped["codigo"]; dr["descripcion"] = ped["descripcion"]; dr["ubicacion"] = ped["ubicacion"];
                    // Entry lines are not filtered by quantity; each code and location pair
                    // becomes one row holding the summed quantity.
                    dr["bodega"] = "BAP"; Int32 cantidad = cantidadUbicacion(ped["codigo"].ToString(), ped["ubicacion"].ToString()); if (cantidad > 0) { dr["cantidad"] = cantidad; } else { dr["cantidad"] = ped["cantidad"]; }
                    dr["ub_id"] = ubid; dr["valor_proveedor"] = ped["valor_proveedor"];
                    dtDatos2.Rows.Add(dr);
                }
            }
            foreach (DataRow art in dtDatos2.Rows) { codigos.Append("'" + textoSql(art["codigo"].ToString()) + "',"); }
            if (codigos.Length > 0) { codigos.Append("''"); }
            // Server time stamps the header, the detail rows and the end time of the tracking rows
            // of this entry.
            DateTime fecha = new LN_GENERAL().FechaServer();
            //DETALLE//
            com = "select top 0 * from ABASTESIMIENTO_UBICACION (NOLOCK)"; dtDet = new LN_GENERAL().EjecutarConsulta(com);
            com = "select top 0 * from ABASTESIMIENTO_UBICACION_CAB (NOLOCK)"; dtCab = new LN_GENERAL().EjecutarConsulta(com);
            // The stored PL_BODEGA rows for the codes decide whether a balance row is created from
            // totals or adjusted from the stored row.
            com = "select * from PL_BODEGA (NOLOCK) where PR_COD in (" + codigos.ToString() + ") "; dtHh = new LN_GENERAL().EjecutarConsulta(com);

            com = "select valor_pos,valor_proveedor,codigo from tbl_articulos with(nolock) where codigo in (" + codigos.ToString() + ")";
            DataTable codList = new LN_EASY().EjecutarSQL(com);
            
            codList = codList.DefaultView.ToTable(true, new[] { "valor_pos", "valor_proveedor", "codigo" });
            com = "select * from ubicacion with (nolock) where pr_cod in (" + codigos.ToString() + ")"; dtUbicacion = new LN_GENERAL().EjecutarConsulta(com);
            if (tipoMovimiento.Equals("SALIDA") == true) { movimiento = "SABASTECIMIENTO"; } else if (tipoMovimiento.Equals("SALIDA BAP") == true) { movimiento = "SPEDIDOPUNTUAL"; } else if (tipoMovimiento.Equals("ENTRADA") == true) { movimiento = "ERECEPCION"; }

            DataRow dr2 = null; dtPicking = dtHh.Clone();

            DataRow DTCAB = dtCab.NewRow(); DTCAB["id_movimiento"] = "-1"; DTCAB["usuario"] = usuario;
            DTCAB["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff"); DTCAB["estado"] = "ACTIVO"; DTCAB["tipo"] = tipoMovimiento;
            DTCAB["abu_tipo_movimiento"] = movimiento; DTCAB["abu_numero_documento"] = documento;
            dtCab.Rows.Add(DTCAB);
            int idd = 1;
            foreach (DataRow ped in dtDatos2.Rows)
            {
                DataRow[] valor = codList.Select("codigo = '" + ped["codigo"].ToString() + "'");
                //PARA PERCHAR EN DETALLE//
                if ((dtDet.Select("codigo = '" + ped["codigo"].ToString() + "' and nombre_ubicaion = '" + ped["ubicacion"].ToString() + "'")).Length == 0)
                {
                    if ((tipoMovimiento.Equals("ENTRADA") == false) && (tipoMovimiento.Equals("SALIDA BAP") == false))
                    {
                        DataRow[] dtPickingS = dtpk.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        dtPickingS[0]["estado"] = "PROCESADO";
                        documento = dtPickingS[0]["ID"].ToString();
                    }
                    else { documento = "-1"; }
                    dr2 = dtDet.NewRow();
                    dr2["id_movimiento"] = "-1"; dr2["item"] = idd; dr2["codigo"] = ped["codigo"];
                    dr2["stock"] = Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]);
                    dr2["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff"); dr2["usuario"] = usuario; dr2["ub_id"] = ped["ub_id"];
                    dr2["nombre_ubicaion"] = ped["ubicacion"]; dr2["tipo"] = "ENTRADA"; dr2["bodega_org"] = observacion; dr2["bodega_des"] = bodega;
                    dr2["abu_tipo_movimiento"] = movimiento; dr2["abu_saldo"] = "0"; dr2["abu_numero_documento"] = documento;
                    dtDet.Rows.Add(dr2);
                    idd++;
                    DataRow[] valor2 = null;
                    if (ped["bodega"].ToString().Equals("BAP"))
                    {
                        valor2 = dtHh.Select("pr_cod ='" + ped["codigo"].ToString() + "' and ub_id = '" + ped["ub_id"].ToString() + "'");
                        if (valor2.Length == 0)
                        {
                            dr2 = dtPicking.NewRow();
                            dr2["PR_COD"] = ped["codigo"]; dr2["ub_id"] = ped["ub_id"];
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                            dr2["stock"] = cantidadtt * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"]; dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"]; dr2["stock_proveedor"] = cantidadtt;
                            dtPicking.Rows.Add(dr2);
                        }
                        else
                        {
                            dr2 = dtPicking.NewRow();
                            dr2["PR_COD"] = ped["codigo"]; dr2["ub_id"] = ped["ub_id"];
                            // As in dtEntrada, this reduces to stock_proveedor plus the line
                            // quantity.
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString()); Int32 cantidadi = cantidadtt + (Int32.Parse(valor2[0]["stock_proveedor"].ToString()) - (cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString()) - Int32.Parse(ped["cantidad"].ToString())));
                            dr2["stock"] = cantidadi * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"]; dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"]; dr2["stock_proveedor"] = cantidadi; dtPicking.Rows.Add(dr2);
                        }
                    }
                    else
                    {
                        valor2 = dtUbicacion.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        // This error text is returned instead of a save result. Because it is not
                        // OK, guardadoEntradaBAP embeds it in its own error message, and nothing
                        // is saved.
                        if (valor2.Length == 0) { return generarMensajeJson("error", "guardarEntradaBap", "No se ha econtrado una ubicación o no existe creado el artículo " + ped["codigo"].ToString()); }
                        dr2 = valor2[0];
                        dr2["STOCKCAJA"] = Convert.ToInt32(dr2["STOCKCAJA"]) + (Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]));
                    }
                }
            }
            dtDet.TableName = "ABASTESIMIENTO_UBICACION"; dtPicking.TableName = "PL_BODEGA"; dtUbicacion.TableName = "UBICACION";
            string query = "select top 0 * from PL_PerchadoMovil (NOLOCK)"; dtPerchado = new LN_GENERAL().EjecutarConsulta(query);
            // registro is raised once before the loop and not inside it, so every tracking row of
            // this entry shares one pm_registro value.
            int registro = int.Parse(new LN_GENERAL().EjecutarConsulta("select isnull(max(pm_registro),0) as registro from PL_PerchadoMovil (NOLOCK)").Rows[0]["registro"].ToString());
            if (dtPerchado != null)
            {
                registro++;
                string horafinal = fecha.ToString("HH:mm:ss");
                foreach (DataRow dr in dtDatos.Rows)
                {
                    DataRow drl = dtPerchado.NewRow();
                    drl["pm_registro"] = registro;
                    drl["pm_codigo"] = dr["codigo"]; drl["pm_descripcion"] = dr["descripcion"]; drl["pm_ubicacion"] = dr["ubicacion"];
                    Int32 stco = 0;
                    // Unlike the exit builders, this lookup also matches lu_fecha_elab; when no
                    // row matches, pm_stock is 0.
                    com = "select lu_stock from PL_Lote_Ub with(nolock) where lu_codigo='" + textoSql(dr["codigo"].ToString()) + "' and lu_fecha_cad='" + textoSql(dr["fecha_caducidad"].ToString()) + "' and lu_fecha_elab='" + textoSql(dr["fecha_elaboracion"].ToString()) + "' and lu_ubicacion_bap='" + textoSql(dr["ubicacion"].ToString()) + "' and lu_lote_bap='" + textoSql(dr["lote_asignado"].ToString()) + "'";
                    DataTable dtstock = new LN_GENERAL().EjecutarConsulta(com);
                    if (dtstock != null && dtstock.Rows.Count > 0) { stco = Int32.Parse(dtstock.Rows[0]["lu_stock"].ToString()); }
                    drl["pm_stock"] = stco.ToString();
                    drl["pm_bodega"] = "BAP"; drl["pm_cantidad"] = dr["cantidad"];
                    drl["pm_valor_proveedor"] = dr["valor_proveedor"]; drl["pm_lote_asignado"] = dr["lote_asignado"];
                    drl["pm_lote_producto"] = dr["lote_producto"]; drl["pm_fecha_caducidad"] = dr["fecha_caducidad"];
                    drl["pm_fecha_elaboracion"] = dr["fecha_elaboracion"]; drl["pm_perchador"] = usuario; drl["pm_fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                    var ca = Convert.ToDateTime(dr["fecha"]).ToString("HH:mm:ss");
                    drl["pm_tiempo"] = Convert.ToDateTime(horafinal) - Convert.ToDateTime(ca); drl["pm_tarea_realizada"] = "Entrada";
                    dtPerchado.Rows.Add(drl);
                }
            }
            dtPerchado.TableName = "PL_PerchadoMovil";
            tblUbap.TableName = "PL_Lote_Ub";
            object[] vector = { dtDet, dtPicking, dtUbicacion, dtpk, dtCab, dtPerchado, tblUbap };
            return new LN_GENERAL().GuardarEntradaSwitch(vector);
        }                                    //MÉTODO PARA GUARDAR LA ENTRADA



        ///////////////////////////////////PICKING DE SALIDAS EXTRAORDI


        public Stream SolicitudesExtraordinariasPendientes(ModeloGeneral obj)
        {
            String resp = new LN_GENERAL().solicitudExtraordinariaP(obj);
            return convertirJSONaMemoryStream(resp);
        }

        /// <summary>
        /// Only the aprovisionamiento value of the request is passed on.
        /// </summary>
        public Stream LiberarSolicitudesExtraordinarias(ModeloGeneral obj)
        {
            String apro = obj.aprovisionamiento;
            String resp = new LN_GENERAL().LiberarSolicitudesExtraordinarias(apro);
            return convertirJSONaMemoryStream(resp);
        }

        public Stream GuardadoSolicitudesExtraordinarias(ExtraordinariasPendientesDetalle listaExtraordinarias)
        {
            String resp = guardadoSalidasBAP(listaExtraordinarias);
            return convertirJSONaMemoryStream(resp);
        }

        /// <summary>
        /// Columns for extraordinary exit lines. ubicacion holds the BAP location and lote the
        /// assigned lot label, which is how guardarSalidaEx and its tracking rows read them.
        /// </summary>
        private DataTable estructuraDatos2()
        {
            return new DataTable { Columns = { "lote", "actual", "lote_producto", "fecha_caducidad", "fecha_elaboracion", "fecha", "codunif", "stock", "ean", "estado", "descripcion", "cantidad", "codigo", "valor_proveedor", "ub_picking", "ubicacion" } };
        }

        /// <summary>
        /// Handles an extraordinary exit. The request lines go into the field dtDatos2, each line's
        /// actual quantity becomes its cantidad and lowers its lot balance through
        /// IngresoUbicacionBapSalidas, and guardarSalidaEx then builds and saves everything.
        /// tipoMovimiento is set to SALIDA BAP first because guardarSalidaEx reads it.
        /// </summary>
        public String guardadoSalidasBAP(ExtraordinariasPendientesDetalle listaExtraordinarias)
        {
            try
            {
                dtDatos2 = estructuraDatos2();
                tipoMovimiento = "SALIDA BAP";
                String procesoTemporal = "";
                // This local usuario hides the field; it is passed to guardarSalidaEx explicitly.
                String usuario = "";
                procesoTemporal = listaExtraordinarias.solicitud;
                usuario = listaExtraordinarias.usuario;
                foreach (SolicitudDetalle item in listaExtraordinarias.SolicitudDetalles)
                {
                    DataRow dr = dtDatos2.NewRow();
                    dr["lote"] = item.lote; dr["actual"] = item.actual; dr["lote_producto"] = item.lote_producto; //2
                    dr["fecha_caducidad"] = item.fecha_caducidad; dr["fecha_elaboracion"] = item.fecha_elaboracion;//4
                    dr["fecha"] = item.fecha; dr["codunif"] = item.codunif;                                        //6
                    dr["stock"] = item.stock; dr["ean"] = item.ean; dr["estado"] = item.estado;                    //9
                    dr["descripcion"] = item.descripcion; dr["cantidad"] = item.cantidad;//11
                    dr["codigo"] = item.codigo; dr["valor_proveedor"] = item.valor_proveedor;                       //13
                    dr["ub_picking"] = item.ub_picking; dr["ubicacion"] = item.ub_bap;
                    dtDatos2.Rows.Add(dr);
                }

                if (dtDatos2.Rows.Count > 0)
                {
                    // tblUbap starts empty, so only the balances touched by this exit are sent.
                    tblUbap = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_Lote_Ub (nolock)");
                    foreach (DataRow item in dtDatos2.Rows)
                    {
                        // The picked quantity actual replaces the requested cantidad. A line
                        // picked as 0 adds a balance row equal to the stored balance and is left
                        // out of guardarSalidaEx's exit lines.
                        item["cantidad"] = item["actual"];
                        IngresoUbicacionBapSalidas(item["codigo"].ToString(), item["fecha_caducidad"].ToString(), item["fecha_elaboracion"].ToString(), item["lote"].ToString(), item["ubicacion"].ToString(), Convert.ToInt32(item["cantidad"]));
                    }
                    // dtDatos must hold the same lines before guardarSalidaEx runs, because
                    // cantidadUbicacion sums quantities from dtDatos.
                    dtDatos = dtDatos2.Copy();
                    return guardarSalidaEx(procesoTemporal, usuario);
                }
                return generarMensajeJson("error", "guardarUnificacionUbicaciones", "Revisar no existen datos.");
            }
            catch (System.Exception ex) { return generarMensajeJson("error", "guardarUnificacionUbicaciones", "Error: " + ex.ToString()); }
        }

        /// <summary>
        /// Builds and saves an extraordinary exit from dtDatos2 and tblUbap. It creates one exit
        /// line per positive line, one detail and PL_BODEGA row per code and location, and a
        /// tracking row and a negative lot-assignment row per positive line. Everything then goes
        /// to one GuardarProcesoAbastecimientoSwitch call.
        /// </summary>
        public String guardarSalidaEx(String solicitud, String usuario)
        {
            try
            {
                DataTable dtCab = null, dtDet = null, dtHh = null, dtUbicacion = null, dtPicking = null, dtpk = null;
                StringBuilder codigos = new StringBuilder();
                string com = "", movimiento = "", documento = "", observacion = "PICKING", bodega = "BAP";
                DataTable dtSalidas = new DataTable();
                dtSalidas.Columns.Add("codigo"); dtSalidas.Columns.Add("descripcion"); dtSalidas.Columns.Add("ubicacion"); dtSalidas.Columns.Add("bodega");
                dtSalidas.Columns.Add("cantidad"); dtSalidas.Columns.Add("ub_id"); dtSalidas.Columns.Add("valor_proveedor");
                String ubid = "";
                // Lines are not collapsed here. Each positive line looks up the UB_ID of its own
                // location, and a repeated code and location pair is dropped later by the detail
                // Select check.
                foreach (DataRow ped in dtDatos2.Rows)
                {
                    if (Int32.Parse(ped["cantidad"].ToString()) > 0)
                    {

                        DataRow dr = dtSalidas.NewRow(); dr["codigo"] = ped["codigo"]; dr["descripcion"] = ped["descripcion"]; dr["ubicacion"] = ped["ubicacion"];
                        // An unknown location name makes Rows[0] throw; the catch at the end
                        // returns the exception message as an error.
                        String sql = "select * from UBICACION_BAP with(nolock) where  nombre = '" + textoSql(ped["ubicacion"].ToString()) + "'";
                        ubid = new LN_GENERAL().EjecutarConsulta(sql).Rows[0]["ub_id"].ToString();
                        dr["bodega"] = "PICKING"; Int32 cantidad = cantidadUbicacion(ped["codigo"].ToString(), ped["ubicacion"].ToString()); if (cantidad > 0) { dr["cantidad"] = cantidad; } else { dr["cantidad"] = ped["cantidad"]; }
                        dr["ub_id"] = ubid;
                        dr["valor_proveedor"] = ped["valor_proveedor"];
                        dtSalidas.Rows.Add(dr);

                    }
                }
                // The code list uses every line of dtDatos2, including lines picked as 0, so their
                // article and location data are read too.
                foreach (DataRow art in dtDatos2.Rows)
                {
                    codigos.Append("'" + textoSql(art["codigo"].ToString()) + "',");
                }
                if (codigos.Length > 0)
                {
                    codigos.Append("''");
                }
                DateTime fecha = new LN_GENERAL().FechaServer();
                //DETALLE//
                com = "select top 0 * from ABASTESIMIENTO_UBICACION (nolock)";
                dtDet = new LN_GENERAL().EjecutarConsulta(com);

                com = "select top 0 * from ABASTESIMIENTO_UBICACION_CAB (nolock)";
                dtCab = new LN_GENERAL().EjecutarConsulta(com);

                com = "select * from PL_BODEGA (nolock) where PR_COD in (" + codigos.ToString() + ") ";
                dtHh = new LN_GENERAL().EjecutarConsulta(com);

                com = "select valor_pos,valor_proveedor,codigo from tbl_articulos with(nolock) where codigo in (" + codigos.ToString() + ")";
                DataTable codList = new LN_EASY().EjecutarSQL(com);

                codList = codList.DefaultView.ToTable(true, new[] { "valor_pos", "valor_proveedor", "codigo" });

                com = "select * from ubicacion with (nolock) where pr_cod in (" + codigos.ToString() + ")";
                dtUbicacion = new LN_GENERAL().EjecutarConsulta(com);
                // Picking document rows are loaded only for movement types other than ENTRADA and
                // SALIDA BAP. Their id is the request number without its first three characters.
                if ((tipoMovimiento.Equals("ENTRADA") == false) && (tipoMovimiento.Equals("SALIDA BAP") == false))
                {
                    com = "select * from ABASTECIMIENTO_DET  with (nolock) where id = '" + textoSql(solicitud.Substring(3)) + "' and estado = 'ACTIVO' ";
                    dtpk = new LN_GENERAL().EjecutarConsulta(com);
                }
                if (tipoMovimiento.Equals("SALIDA") == true)
                {movimiento = "SABASTECIMIENTO";}
                else if (tipoMovimiento.Equals("SALIDA BAP") == true)
                {movimiento = "SPEDIDOPUNTUAL";} else if (tipoMovimiento.Equals("ENTRADA") == true) { movimiento = "ERECEPCION"; }
                DataRow dr2 = null;
                dtPicking = dtHh.Clone();
                DataRow DTCAB = dtCab.NewRow();
                DTCAB["id_movimiento"] = "-1"; DTCAB["usuario"] = usuario; DTCAB["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff"); DTCAB["estado"] = "ACTIVO";
                DTCAB["tipo"] = tipoMovimiento;
                DTCAB["abu_tipo_movimiento"] = movimiento; DTCAB["abu_numero_documento"] = documento;
                dtCab.Rows.Add(DTCAB);

                int idd = 1;
                foreach (DataRow ped in dtSalidas.Rows)
                {
                    DataRow[] valor = codList.Select("codigo = '" + ped["codigo"].ToString() + "'");

                    //PARA PERCHAR EN DETALLE//
                    if ((dtDet.Select("codigo = '" + ped["codigo"].ToString() + "' and nombre_ubicaion = '" + ped["ubicacion"].ToString() + "'")).Length == 0)
                    {
                        if ((tipoMovimiento.Equals("ENTRADA") == false) && (tipoMovimiento.Equals("SALIDA BAP") == false))
                        {
                            DataRow[] dtPickingS = dtpk.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                            dtPickingS[0]["estado"] = "PROCESADO";
                            documento = dtPickingS[0]["ID"].ToString();
                        }
                        else { documento = "-1"; }

                        dr2 = dtDet.NewRow();
                        dr2["id_movimiento"] = "-1";
                        dr2["item"] = idd;
                        dr2["codigo"] = ped["codigo"];
                        dr2["stock"] = Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]);
                        dr2["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                        dr2["usuario"] = usuario;
                        dr2["ub_id"] = ped["ub_id"];
                        dr2["nombre_ubicaion"] = ped["ubicacion"];
                        dr2["tipo"] = "SALIDA";
                        dr2["bodega_org"] = observacion;
                        dr2["bodega_des"] = bodega;
                        dr2["abu_tipo_movimiento"] = movimiento;
                        dr2["abu_saldo"] = "0";
                        dr2["abu_numero_documento"] = documento;
                        dtDet.Rows.Add(dr2);
                        idd++;
                        DataRow[] valor2 = null;
                        if (ped["bodega"].ToString().Equals("BAP") || ped["bodega"].ToString().Equals("PICKING"))
                        {
                            valor2 = dtHh.Select("pr_cod ='" + ped["codigo"].ToString() + "' and ub_id = '" + ped["ub_id"].ToString() + "'");
                            if (valor2.Length == 0)
                            {
                                dr2 = dtPicking.NewRow();
                                dr2["PR_COD"] = ped["codigo"];
                                dr2["ub_id"] = ped["ub_id"];
                                Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                                dr2["stock"] = cantidadtt * Convert.ToInt32(valor[0]["valor_proveedor"]);
                                dr2["VALOR_POS"] = valor[0]["valor_pos"];
                                dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"];
                                dr2["stock_proveedor"] = cantidadtt;
                                dtPicking.Rows.Add(dr2);
                            }
                            else
                            {
                                dr2 = dtPicking.NewRow();
                                dr2["PR_COD"] = ped["codigo"];
                                dr2["ub_id"] = ped["ub_id"];
                                Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                                // As in dtSalida, this reduces to stock_proveedor minus the line
                                // quantity; 20 and 6 give 14.
                                Int32 cantidadi = cantidadtt + (Int32.Parse(valor2[0]["stock_proveedor"].ToString()) - (cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString()) + Int32.Parse(ped["cantidad"].ToString())));
                                dr2["stock"] = cantidadi * Convert.ToInt32(valor[0]["valor_proveedor"]);
                                dr2["VALOR_POS"] = valor[0]["valor_pos"];
                                dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"];
                                dr2["stock_proveedor"] = cantidadi;
                                dtPicking.Rows.Add(dr2);
                            }
                        }
                        else
                        {
                            valor2 = dtUbicacion.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                            // Returning here skips the save call, so no part of this exit is sent.
                            if (valor2.Length == 0) { return generarMensajeJson("error", "guardarSalidaExtraordinaria", "No se ha econtrado una ubicación o no existe creado el artículo " + ped["codigo"].ToString()); }
                            dr2 = valor2[0];
                            dr2["STOCKCAJA"] = Convert.ToInt32(dr2["STOCKCAJA"]) + (Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]));
                        }
                    }
                }
                dtDet.TableName = "ABASTESIMIENTO_UBICACION";  dtPicking.TableName = "PL_BODEGA";   dtUbicacion.TableName = "UBICACION";
                // The document table is named only when it was loaded; for SALIDA BAP it stays
                // null.
                if ((tipoMovimiento.Equals("ENTRADA") == false) && (tipoMovimiento.Equals("SALIDA BAP") == false)) { dtpk.TableName = "ABASTECIMIENTO_DET"; }
                //PERCHADO MOVIL 1.12
                DataTable dtLotes = new DataTable();
                // dtLotes gets one row per positive line, with lap_estado A and the quantity as
                // negative text; a line of 5 gives -5.
                dtLotes.Columns.Add("lap_codigo"); dtLotes.Columns.Add("lap_lote"); dtLotes.Columns.Add("lap_asignacion"); dtLotes.Columns.Add("lap_estado"); dtLotes.Columns.Add("lap_cantidad");
                string query = "select top 0 * from PL_PerchadoMovil (nolock)"; DataTable dtPicking2 = new LN_GENERAL().EjecutarConsulta(query);
                // registro is raised once before the loop, so all tracking rows of this exit share
                // one pm_registro. pm_observacion carries the request number.
                int registro = int.Parse(new LN_GENERAL().EjecutarConsulta("select isnull(max(pm_registro),0) as registro from PL_PerchadoMovil with (nolock)").Rows[0]["registro"].ToString());
                if (dtPicking2 != null)
                {
                    registro++;
                    string horafinal = DateTime.Now.ToString("HH:mm:ss");
                    foreach (DataRow dr in dtDatos2.Rows)
                    {
                        if (int.Parse(dr["cantidad"].ToString()) > 0)
                        {
                            DataRow drl = dtPicking2.NewRow();
                            drl["pm_registro"] = registro;
                            drl["pm_codigo"] = dr["codigo"]; drl["pm_descripcion"] = dr["descripcion"]; drl["pm_ubicacion"] = dr["ubicacion"];
                            // Here pm_stock is the stock value sent in the request, not a database
                            // read as in the entry builders.
                            drl["pm_stock"] = dr["stock"];
                            drl["pm_bodega"] = "BAP"; drl["pm_cantidad"] = dr["cantidad"];
                            drl["pm_valor_proveedor"] = dr["valor_proveedor"]; drl["pm_lote_asignado"] = dr["lote"];
                            drl["pm_lote_producto"] = dr["lote_producto"]; drl["pm_fecha_caducidad"] = dr["fecha_caducidad"];
                            drl["pm_fecha_elaboracion"] = dr["fecha_elaboracion"];
                            drl["pm_perchador"] = usuario; drl["pm_fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                            var ca = Convert.ToDateTime(dr["fecha"]).ToString("HH:mm:ss");
                            drl["pm_tiempo"] = Convert.ToDateTime(horafinal) - Convert.ToDateTime(ca);
                            drl["pm_tarea_realizada"] = "Salida SE"; drl["pm_observacion"] = solicitud;
                            dtPicking2.Rows.Add(drl);
                            DataRow draux = dtLotes.NewRow();
                            draux["lap_codigo"] = dr["codigo"]; draux["lap_lote"] = dr["lote_producto"];
                            draux["lap_asignacion"] = dr["lote"];
                            draux["lap_estado"] = "A"; draux["lap_cantidad"] = "-" + dr["cantidad"];
                            dtLotes.Rows.Add(draux);
                        }
                    }
                }
                dtPicking2.TableName = "PL_PerchadoMovil";
                tblUbap.TableName = "PL_Lote_Ub";
                string respuesta = "";
                // The array keeps the common first seven positions and adds the lot rows, the
                // request lines and an empty table. The request number goes as the second string
                // argument, whereas guardarS passes it as the third.
                respuesta = new LN_GENERAL().GuardarProcesoAbastecimientoSwitch(new Object[] { dtDet, dtPicking, dtUbicacion, dtpk, dtCab, dtPicking2, tblUbap, dtLotes, dtDatos2, new DataTable() }, solicitud, "");
                if (respuesta.Equals("OK")) { return generarMensajeJson("ok", "guardarSalidaExtraordinaria", "La Salida Extraordinaria se ha guardado correctamente."); }
                return generarMensajeJson("error", "guardarSalidaExtraordinaria", "Se generó un error durante el guardado... \n" + respuesta + "\nIntente de nuevo");
            }
            catch (System.Exception ex) { return generarMensajeJson("error", "guardarSalidaExtraordinaria", "Error: " + ex.Message); }
        }

        ////////////////////////////PICKING DE SALIDAS ABASTECIMIENTO

        public Stream obtenerBodegas()
        {
            String resp = new LN_GENERAL().obtenerBodegas();
            return convertirJSONaMemoryStream(resp);
        }

        public Stream CargarInformacionSalidasBap(ModeloGeneral obj)
        {
            String resp = CargarInformacionSalidasBapList(obj);
            return convertirJSONaMemoryStream(resp);
        }

        /// <summary>
        /// Loads the next replenishment lines for a bodega and shapes them for the client. An error
        /// table from cargarDatos is serialized as is. Otherwise each row becomes one
        /// ExtraordinariasPendientesDetalle whose solicitud is the movement found by
        /// CargarInformacionSalidasBap.
        /// </summary>
        public String CargarInformacionSalidasBapList(ModeloGeneral obj)
        {
            String bodega = obj.bodega;
            // The field usuario is set here because cargarDatos stamps it on the reservation rows
            // it creates.
            usuario = obj.usuario;
            try
            {
                DataTable dtfinal;
                DataTable dt = CargarInformacionSalidasBap(bodega);
                dtfinal = dt;
                // Error tables are recognised by a TableName containing error, which is the name
                // cargarDatos gives dterror. Serializing one yields the same array-of-objects
                // shape as generarMensajeJson.
                if (dt.TableName.Contains("error"))
                {
                    String jsonstr = JsonConvert.SerializeObject(dt);
                    return jsonstr;
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    List<ExtraordinariasPendientesDetalle> listaExtraordinarias = new List<ExtraordinariasPendientesDetalle>();
                    foreach (DataRow dr in dtfinal.Rows)
                    {
                        ExtraordinariasPendientesDetalle data = new ExtraordinariasPendientesDetalle();
                        data.usuario = usuario; data.solicitud = movimiento; data.producto = dr["codigo"].ToString();
                        data.cantidad = 0;
                        data.SolicitudDetalles = new List<SolicitudDetalle>();
                        // The filter picks rows with the same code, location and etiqueta. Because
                        // of the Exists check only the first of them is added, so each entry
                        // carries a single detail, and a row repeated in dt produces repeated
                        // entries with the same detail.
                        dt.DefaultView.RowFilter = "codigo = '" + dr["codigo"].ToString() + "' and ubicacion = '" + dr["ubicacion"].ToString() + "' and etiqueta = '" + dr["etiqueta"].ToString() + "'";
                        foreach (DataRow prod in dt.DefaultView.ToTable().Rows)
                        {
                            if (!data.SolicitudDetalles.Exists(x => x.codigo.Equals(prod["codigo"].ToString()) && x.ub_bap.Equals(prod["ubicacion"].ToString())))
                            {
                                SolicitudDetalle item = new SolicitudDetalle();
                                item.lote = prod["etiqueta"].ToString(); item.actual = Convert.ToInt32(prod["actual"].ToString());
                                item.lote_producto = prod["lote_producto"].ToString(); //2
                                item.fecha_caducidad = prod["fecha_caducidad"].ToString(); item.fecha_elaboracion = prod["fecha_elaboracion"].ToString();//4
                                item.fecha = prod["fecha"].ToString(); item.codunif = prod["codunif"].ToString(); //6
                                item.stock = Convert.ToInt32(prod["stock"].ToString()); item.ean = prod["ean"].ToString(); item.estado = "reservado";    //9
                                item.descripcion = prod["descripcion"].ToString();
                                item.cantidad = Convert.ToInt32(prod["cantidad"].ToString());//11
                                item.codigo = prod["codigo"].ToString(); item.valor_proveedor = Convert.ToInt32(prod["valor_proveedor"].ToString());//13
                                item.ub_bap = prod["ubicacion"].ToString(); item.ub_picking = prod["ubicacionpk"].ToString(); item.bodega = bodega;//15
                                // ub_id and the quantity fields are parsed as integers; an empty
                                // or non-numeric value throws, and the catch returns the message
                                // as an error.
                                item.ub_id = Convert.ToInt32(prod["ub_id"].ToString());
                                data.SolicitudDetalles.Add(item);
                            }
                        }
                        listaExtraordinarias.Add(data);
                    }
                    String jsonstr = JsonConvert.SerializeObject(listaExtraordinarias);
                    return jsonstr;
                }
                return generarMensajeJson("error", "CargarInformacionSalidasBap", "No se encontraron resultados del abastecimiento ejecutado.");
            }
            catch (Exception ex)
            {
                return generarMensajeJson("error", "CargarInformacionSalidasBap", ex.Message);
            }
        }

        /// <summary>
        /// Columns for replenishment lines: ubicacion is the BAP location and ubicacionpk the
        /// picking location. cargarDatos adds the lot columns to a copy, and Lotes fills them.
        /// </summary>
        private DataTable estructuraSalidas()
        {//trae información similar a ubicación
            return new DataTable { Columns = { "codigo", "descripcion", "ubicacion","ubicacionpk", "bodega", "cantidad", "ub_id", "valor_proveedor" } };
        }

        /// <summary>
        /// Reads the companies in GE_PAR_Empresas with pem_estado ACTIVO joined to their ws_bodega
        /// service entry. Each is tagged PRINCIPAL when its pem_codigo appears in pv_ipservidor and
        /// SECUNDARIO otherwise.
        /// </summary>
        private void GetEmpresas()
        {
            String sql = @"
                select 
                case when e.pem_codigo in (select pem_codigo  from pv_ipservidor (nolock)) then 'PRINCIPAL' else 'SECUNDARIO' end tipoEmpresa,
                ei.* from [dbo].[GE_PAR_Empresas] e (nolock)
                inner join DBO.[GE_PAR_EmpresasIpServicios] ei (nolock) on
                e.pem_codigo = ei.pem_codigo
                where pem_estado = 'ACTIVO'
                and pes_nombre = 'ws_bodega'
            ";
            this.dtEmpresas = new LN_EASY().EjecutarSQL(sql);
        }

        /// <summary>
        /// Resets the working tables, finds the ap_mov_cab of the latest movement printed for the
        /// bodega, and hands over to cargarDatos. When no movement matches, Rows[0] throws and the
        /// calling List method reports the message.
        /// </summary>
        public DataTable CargarInformacionSalidasBap(String bodega)
        {
            Maxcajas = 40;
            // The top 0 queries give tblReserva and tblUbap their columns with no rows.
            // cargarDatos clones tblReserva, so it must be set before cargarDatos runs.
            dtDatos = estructuraSalidas(); tblReserva = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_AsignaListaSalida_tmp (nolock)");
            tblUbap = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_Lote_Ub (nolock)");
            GetEmpresas();
            tblcontrol = new DataTable();
            tblcontrol.Columns.Add("Items"); tblcontrol.Columns.Add("Artículos"); tblcontrol.Columns.Add("Lineas"); tblcontrol.Columns.Add("Unidades");
            // The inner query takes the highest ap_movimiento whose ap_estado is the word impreso
            // followed by the bodega; for bodega B1 that is impreso B1.
            string sql = "select top 1 ap_mov_cab from PL_AprovisionamientoPicking (nolock) where ap_movimiento=(select max(ap_movimiento) from PL_AprovisionamientoPicking (nolock) where ap_estado='impreso " + textoSql(bodega) + "')";
            DataTable tblmov = new LN_GENERAL().EjecutarConsulta(sql);
            movimiento= tblmov.Rows[0]["ap_mov_cab"].ToString(); return cargarDatos(bodega);
        }

        public Stream ReservarInformacionSalidasBap(ModeloGeneral obj)
        {
            String resp = ReservarInformacionSalidasBapList(obj);
            return convertirJSONaMemoryStream(resp);
        }

        /// <summary>
        /// Shapes lines the same way as CargarInformacionSalidasBapList. Here the lines are
        /// reserved first, and each entry's solicitud is the aprovisionamiento from the request.
        /// </summary>
        public String ReservarInformacionSalidasBapList(ModeloGeneral obj)
        {
            String bodega = obj.bodega;
            String apro = obj.aprovisionamiento;
            usuario = obj.usuario;
            try
            {
                DataTable dtfinal;
                DataTable dt = ReservarInformacionSalidasBap(bodega,apro,usuario);
                dtfinal = dt;

                if (dt.TableName.Contains("error"))
                {
                    String jsonstr = JsonConvert.SerializeObject(dt);
                    return jsonstr;
                }
                if (dt != null && dt.Rows.Count > 0)
                {
                    List<ExtraordinariasPendientesDetalle> listaExtraordinarias = new List<ExtraordinariasPendientesDetalle>();
                    foreach (DataRow dr in dtfinal.Rows)
                    {
                        ExtraordinariasPendientesDetalle data = new ExtraordinariasPendientesDetalle();
                        data.usuario = usuario; data.solicitud = apro; data.producto = dr["codigo"].ToString();
                        data.cantidad = 0;
                        data.SolicitudDetalles = new List<SolicitudDetalle>();
                        // Grouping works as in CargarInformacionSalidasBapList: one entry per row,
                        // holding the first row that shares its code, location and etiqueta.
                        dt.DefaultView.RowFilter = "codigo = '" + dr["codigo"].ToString() + "' and ubicacion = '" + dr["ubicacion"].ToString() + "' and etiqueta = '" + dr["etiqueta"].ToString() + "'";
                        foreach (DataRow prod in dt.DefaultView.ToTable().Rows)
                        {
                            if (!data.SolicitudDetalles.Exists(x => x.codigo.Equals(prod["codigo"].ToString()) && x.ub_bap.Equals(prod["ubicacion"].ToString())))
                            {
                                SolicitudDetalle item = new SolicitudDetalle();
                                item.lote = prod["etiqueta"].ToString(); item.actual = Convert.ToInt32(prod["actual"].ToString());
                                item.lote_producto = prod["lote_producto"].ToString(); //2
                                item.fecha_caducidad = prod["fecha_caducidad"].ToString(); item.fecha_elaboracion = prod["fecha_elaboracion"].ToString();//4
                                item.fecha = prod["fecha"].ToString(); item.codunif = prod["codunif"].ToString(); //6
                                item.stock = Convert.ToInt32(prod["stock"].ToString()); item.ean = prod["ean"].ToString(); item.estado = "reservado";    //9
                                item.descripcion = prod["descripcion"].ToString();
                                item.cantidad = Convert.ToInt32(prod["cantidad"].ToString());//11
                                item.codigo = prod["codigo"].ToString(); item.valor_proveedor = Convert.ToInt32(prod["valor_proveedor"].ToString());//13
                                item.ub_bap = prod["ubicacion"].ToString(); item.ub_picking = prod["ubicacionpk"].ToString(); item.bodega = bodega;//15
                                item.ub_id = Convert.ToInt32(prod["ub_id"].ToString());
                                data.SolicitudDetalles.Add(item);
                            }
                        }
                        listaExtraordinarias.Add(data);
                    }
                    String jsonstr = JsonConvert.SerializeObject(listaExtraordinarias);
                    return jsonstr;
                }
                return generarMensajeJson("error", "ReservarInformacionSalidasBap", "No se encontraron resultados del abastecimiento ejecutado.");
            }
            catch (Exception ex)
            {
                return generarMensajeJson("error", "CargarInformacionSalidasBap", "Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Loads lines like CargarInformacionSalidasBap, but for the given aprovisionamiento, and
        /// then records them. Reservation rows are merged per code and passed to GrabarTabla, and
        /// an update batch for PL_AprovisionamientoPicking is passed to ejecutarUpdate. The loaded
        /// lines come back only when both calls report success; otherwise an error row goes into
        /// dterror.
        /// </summary>
        public DataTable ReservarInformacionSalidasBap(String bodega,String aprovisionamiento,String usuario)
        {
            Maxcajas = 40;
            dtDatos = estructuraSalidas(); tblReserva = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_AsignaListaSalida_tmp (nolock)");
            tblUbap = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_Lote_Ub (nolock)");
            GetEmpresas();
            tblcontrol = new DataTable();
            tblcontrol.Columns.Add("Items"); tblcontrol.Columns.Add("Artículos"); tblcontrol.Columns.Add("Lineas"); tblcontrol.Columns.Add("Unidades");
            string sql = "select top 1 ap_mov_cab from PL_AprovisionamientoPicking (nolock) where ap_movimiento=(select max(ap_movimiento) from PL_AprovisionamientoPicking (nolock) where ap_estado='impreso " + textoSql(bodega) + "')";
            DataTable tblmov = new LN_GENERAL().EjecutarConsulta(sql);
            // cargarDatos filters by this field, so the lines loaded belong to the requested
            // aprovisionamiento.
            movimiento = aprovisionamiento;
            DataTable dt= cargarDatos(bodega);
            if (dt!=null&&dt.Rows.Count>0) {
                // The local tblista hides the field. Keyed by asl_codigo, it keeps one row per
                // code: the quantity is the sum of all reservation rows for that code, and the
                // other values come from the first of them. Rows for code A with 3 and 2 become
                // one row of 5.
                DataTable tblista = tblReserva.Clone();tblista.PrimaryKey = new DataColumn[] { tblista.Columns["asl_codigo"] };
                foreach (DataRow item in tblReserva.Rows)
                {
                    DataTable dtsc = tblReserva.Copy();
                    if (tblista.Rows.Find(item["asl_codigo"]) == null)
                    {
                        int total = 0;dtsc.DefaultView.RowFilter = "asl_codigo='" + item["asl_codigo"].ToString() + "'";dtsc = dtsc.DefaultView.ToTable();foreach (DataRow draux in dtsc.Rows) {total += int.Parse(draux["asl_cantidad"].ToString()); }
                        // asl_godega is set to the requested bodega on every merged row.
                        DataRow drr = tblista.NewRow(); drr["asl_codigo"] = item["asl_codigo"]; drr["asl_ubicacion"] = item["asl_ubicacion"]; drr["asl_cantidad"] = total; drr["asl_usuario"] = item["asl_usuario"]; drr["asl_estado"] = item["asl_estado"];
                        drr["asl_godega"] = bodega;
                        tblista.Rows.Add(drr.ItemArray);
                    }
                }
                tblReserva = tblista;
                // After merging, the key is widened to code, location and user, and the table is
                // named for PL_AsignaListaSalida_tmp before it is handed to GrabarTabla.
                tblReserva.PrimaryKey = new DataColumn[] { tblReserva.Columns["asl_codigo"], tblReserva.Columns["asl_ubicacion"], tblReserva.Columns["asl_usuario"] };
                tblReserva.TableName = "PL_AsignaListaSalida_tmp";
                                
                String sql2 = "";
                if (tblReserva.Rows.Count > 0)
                {
                    string reservados="''";
                    String cod = "''";
                    foreach (DataRow art in tblReserva.Rows)
                    {
                        cod = cod + ",'" + textoSql(art["asl_codigo"].ToString()) + "'";
                    }
                    // dttmp holds this movement's picking lines for the reserved codes. The list
                    // starts with '' so it stays valid even before any code is appended.
                    sql2 = "select * from PL_AprovisionamientoPicking with(nolock) where ap_mov_cab='" + textoSql(movimiento) + "' and ap_codigo in(" + cod + ")";
                    DataTable dttmp = new LN_GENERAL().EjecutarConsulta(sql2);
                    sql2 = ""; 
                    foreach (DataRow ped in tblReserva.Rows)
                    {
                        dttmp.DefaultView.RowFilter = "ap_codigo='" + ped["asl_codigo"].ToString() + "'";
                        DataTable dtc = dttmp.DefaultView.ToTable();
                        reservados = reservados + ",'" + ped["asl_codigo"].ToString() + "'";
                        // The new sent quantity is the stored ap_cantidad_enviada plus the
                        // reserved amount. When the stored value cannot be read, the reserved
                        // amount alone is used.
                        int cant = 0;try { cant = int.Parse(dtc.Rows[0]["ap_cantidad_enviada"].ToString()) + int.Parse(ped["asl_cantidad"].ToString()); }catch { cant = cant + int.Parse(ped["asl_cantidad"].ToString()); }
                        string est = "atendido";
                        // A code whose sent quantity reaches ap_cantidad_bap is marked guardado,
                        // otherwise atendido. Sent 4 plus reserved 6 against a required 10 gives
                        // 10, so guardado.
                        if (cant >= int.Parse(dtc.Rows[0]["ap_cantidad_bap"].ToString())) { est = "guardado";}
                        // All updates are joined into one batch separated by newlines and sent
                        // together below.
                        sql2 = sql2 + "update PL_AprovisionamientoPicking set ap_cantidad_enviada=" + cant.ToString() + " ,ap_estado_abast='"+est+"' where ap_mov_cab='" + textoSql(movimiento) + "' and ap_codigo='" + textoSql(ped["asl_codigo"].ToString()) + "'\n";
                    }
                    int n1 = 0, n2 = 0;
                    String res = "";
                    bool res2 = false;
                    // Each call is tried up to four times, with counters 0 to 3. Exceptions are
                    // swallowed, and the loop stops at the first success.
                    for (; n1 <= 3; n1++)
                    {
                        try { res2 = new LN_GENERAL().ejecutarUpdate(sql2); if (res2) { break; } } catch { }
                    }
                    object[] dts = { tblReserva };
                    for (; n2 <= 3; n2++)
                    {
                        try { res = new LN_GENERAL().GrabarTabla(dts); if (res == "OK") { break; } } catch { }
                    }
                    // The lines go back to the caller only when both calls succeeded. Nothing here
                    // undoes a call that did succeed when the other one failed.
                    if (res2 && res.Equals("OK"))
                    {
                        return dt;
                    }
                    // The error text appends the GrabarTabla result so the caller sees what that
                    // call reported.
                    dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Revisar, no se pudo reservar las salidas de abastecimiento." + res});
                    return dterror;
                }
                dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Revisar, no existen datos para reservar las salidas de abastecimiento."});
                return dterror;
            }
            dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Revisar, no existen datos para realizar las salidas de abastecimiento."});
            return dterror;
        }

        /// <summary>
        /// Keeps one line per ap_codigo, taking the first stored line for each code. When that
        /// line's ap_unidades_bap is below ap_cantidad_bap, the line is cut down to the available
        /// units. With 3 units, 5 requested and ap_convertibilidad 12, ap_cantidad_bap becomes 3,
        /// ap_cantidad_picking 36, and the observation abast pk.
        /// </summary>
        public DataTable simplificar(DataTable datos,DataTable Lotes)
        {
            // dscargar has the columns of datos and receives the chosen line for each code.
            DataTable dscargar = datos.Clone();
            DataTable fil = datos.Copy();
            // The distinct view with a key gives the code list. If building it throws, the catch
            // builds the list by hand by walking the rows of fil.
            try { fil = datos.DefaultView.ToTable(true, new[] { "ap_codigo" }); fil.PrimaryKey = new DataColumn[] { fil.Columns["ap_codigo"] }; }
            catch
            {//SE GENERA POR DEMORAS EN LA DATATABLE
                String ifcodigos = "''";
                DataTable tblnew = fil.Clone();
                foreach (DataRow dr in fil.Rows)
                {
                    if (!ifcodigos.Contains(dr["ap_codigo"].ToString()))
                    {
                        ifcodigos = ifcodigos + ",'" + dr["ap_codigo"].ToString().Replace(" ", "") + "'"; tblnew.Rows.Add(dr.ItemArray);
                    }
                }
                tblnew = tblnew.DefaultView.ToTable(true, new[] { "ap_codigo" }); tblnew.PrimaryKey = new DataColumn[] { tblnew.Columns["ap_codigo"] };
                fil = tblnew.Copy();
            }
            foreach (DataRow dr in fil.Rows)
            { 
                DataTable dttmp = datos.Copy();
                dttmp.DefaultView.RowFilter = "ap_codigo='" + dr["ap_codigo"].ToString() + "'"; dttmp = dttmp.DefaultView.ToTable();
                // dr2 belongs to the filtered copy, so the changes below leave datos untouched and
                // reach dscargar only through ItemArray.
                DataRow dr2 = dttmp.Rows[0];
                //el método busca comparar si es posible meter toda la cantidad y si no cogera el item que le envía.. de manera normal
                if (dttmp!=null&&dttmp.Rows.Count>0)
                {//SI LA CANTIDAD NO ME ALCANZA PARA REALIZAR EL PEDIDO??!!! TENDRE QUE DIVIDIR
                    if (Int32.Parse(dttmp.Rows[0]["ap_unidades_bap"].ToString()) < Int32.Parse(dttmp.Rows[0]["ap_cantidad_bap"].ToString()))
                    {//simplificando los picking para disminuir velocidad de carga de datos...
                        dr2["ap_cantidad_bap"] = dttmp.Rows[0]["ap_unidades_bap"];
                        dr2["ap_cantidad_picking"] = Int32.Parse(dttmp.Rows[0]["ap_unidades_bap"].ToString()) * Int32.Parse(dttmp.Rows[0]["ap_convertibilidad"].ToString());
                        dr2["ap_nombre"] = dttmp.Rows[0]["ap_nombre"];
                        dr2["ap_ubicacion_bap"] = dttmp.Rows[0]["ap_ubicacion_bap"];
                        dr2["ap_observacion_aprovisionamiento"] = "abast pk";
                        dscargar.Rows.Add(dr2.ItemArray);
                    }
                    else { dscargar.Rows.Add(dr2.ItemArray);}
                }
            }
            return dscargar;
        }

        /// <summary>
        /// Splits each replenishment line across the lots stocked for its code in dtDatosProducto
        /// and returns one output line per lot used. A lot holding more than the remaining quantity
        /// takes all of it and ends the line. Otherwise the lot gives its full stock and the next
        /// lot covers the rest. Example: 10 needed over lots of 6 and 8 gives lines of 6 and 4. A
        /// code without any lot rows returns one marker line.
        /// </summary>
        public DataTable Lotes(DataTable data,DataTable dtDatosProducto,int total)
        {
            DataTable dtSalidas = data.Clone();
            //RESERVA DE LOTES ELIMINAR LOS ITEM SIN RESERVA//
            if (data.Rows.Count > 0)
            {
                // Each output line is a copy taken with ItemArray after the lot columns are set,
                // so the same input row is rewritten and copied once for every lot it is split
                // across.
                foreach (DataRow item in data.Rows)
                {
                    // cantidad is the quantity still to cover for this line, and it shrinks as
                    // lots are used.
                    int cantidad = Int32.Parse(item["cantidad"].ToString());
                    String sql = "";
                    dtDatosProducto.DefaultView.RowFilter = "lu_codigo='" + item["codigo"].ToString() + "'";
                    DataTable dt2 = dtDatosProducto.DefaultView.ToTable();
                    if (dt2 != null && dt2.Rows.Count > 1)//debe existir primero en la master
                    {
                        // With several lot rows, each code, lot and location triple is used once.
                        // A repeat of a triple already assigned looks for the same lot at another
                        // location instead.
                        DataTable asignados = new DataTable();asignados.Columns.Add("lu_codigo"); asignados.Columns.Add("lu_lote_bap"); asignados.Columns.Add("lu_ubicacion_bap");
                        asignados.PrimaryKey = new DataColumn[] { asignados.Columns["lu_codigo"], asignados.Columns["lu_lote_bap"], asignados.Columns["lu_ubicacion_bap"] };
                        int nn = 0;
                        foreach (DataRow dr in dt2.Rows)
                        {
                            if (cantidad == 0) { break; }
                            DataRow asignado = asignados.Rows.Find(new Object[] { item["codigo"], dr["lu_lote_bap"], dr["lu_ubicacion_bap"] });
                            // The view is narrowed to this lot and location and sorted by fecha
                            // ascending, so its first row has the earliest fecha.
                            dt2.DefaultView.RowFilter = "lu_codigo='" + item["codigo"].ToString() + "' and lu_lote_bap='"+dr["lu_lote_bap"].ToString()+ "' and lu_ubicacion_bap='" + dr["lu_ubicacion_bap"].ToString() + "'";dt2.DefaultView.Sort = ("fecha asc");
                            DataTable datosLote= dt2.DefaultView.ToTable().Clone();
                            try {
                                if (asignado == null) {datosLote.Rows.Add(dt2.DefaultView.ToTable().Rows[0].ItemArray);}
                                else { dt2.DefaultView.RowFilter = "lu_codigo='" + item["codigo"].ToString() + "' and lu_lote_bap='" + dr["lu_lote_bap"].ToString() + "' and lu_ubicacion_bap<>'" + asignado["lu_ubicacion_bap"].ToString() + "'";DataTable otrasUbicaciones = dt2.DefaultView.ToTable(); if (otrasUbicaciones.Rows.Count > 0) { datosLote.Rows.Add(otrasUbicaciones.DefaultView.ToTable().Rows[0].ItemArray); } }
                                asignados.Rows.Add(new Object[]{item["codigo"],dr["lu_lote_bap"],dr["lu_ubicacion_bap"]});
                                if (datosLote!=null&&datosLote.Rows.Count>0)
                                {
                                    // nn follows the loop position, so dt2.Rows[nn] is the current
                                    // lot row dr and stock is its lu_stock. The view's filter and
                                    // sort do not change the order of Rows.
                                    Int32 stock = Int32.Parse(dt2.Rows[nn]["lu_stock"].ToString());
                                    // Equal stock goes to the else branch. The line takes the
                                    // whole lot, the remaining quantity drops to 0, and the next
                                    // iteration stops at the check at the top.
                                    if (stock > cantidad)
                                    {
                                        item["cantidad"] = cantidad; item["etiqueta"] = dr["lu_lote_bap"];
                                        // codunif, lote_producto and the dates come from the lot
                                        // data row; etiqueta is the lot label and ean the barcode
                                        // from dr.
                                        item["stock"] = datosLote.Rows[0]["lu_stock"]; item["codunif"] = datosLote.Rows[0]["rfl_codigo_barras_unificado"];
                                        item["ubicacion"] = datosLote.Rows[0]["lu_ubicacion_bap"]; item["ubicacionpk"] = datosLote.Rows[0]["ap_ubicacion_pk"]; item["lote_producto"] = datosLote.Rows[0]["rfl_lote"];
                                        item["fecha_caducidad"] = datosLote.Rows[0]["fecha"]; item["fecha_elaboracion"] = datosLote.Rows[0]["fechaela"];
                                        item["ub_id"] = datosLote.Rows[0]["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                        dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                                        cantidad = 0;// de esta no sigue, porque el picking está lleno!!!
                                        break;
                                    }
                                    else
                                    {
                                        item["cantidad"] = stock; item["etiqueta"] = dr["lu_lote_bap"];
                                        item["stock"] = datosLote.Rows[0]["lu_stock"]; item["codunif"] = datosLote.Rows[0]["rfl_codigo_barras_unificado"];
                                        item["ubicacion"] = datosLote.Rows[0]["lu_ubicacion_bap"]; item["ubicacionpk"] = datosLote.Rows[0]["ap_ubicacion_pk"];item["lote_producto"] = datosLote.Rows[0]["rfl_lote"];
                                        item["fecha_caducidad"] = datosLote.Rows[0]["fecha"]; item["fecha_elaboracion"] = datosLote.Rows[0]["fechaela"];
                                        item["ub_id"] = datosLote.Rows[0]["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                        dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                                        cantidad = cantidad - stock;
                                    }
                                }
                                else
                                {
                                    // When no lot data row was found, the non-unified lookup
                                    // supplies lote_producto and codunif becomes the code with SA
                                    // appended. The dates and location come from the lot row
                                    // itself, and any failure skips this lot silently.
                                    try
                                    {
                                        sql = "exec PA_RM_InformacioNoUnificada '" + textoSql(item["codigo"].ToString()) + "'";
                                        datosLote = new LN_EASY().EjecutarSQL(sql);
                                        Int32 stock = Int32.Parse(dt2.Rows[nn]["lu_stock"].ToString());
                                        if (stock > cantidad)
                                        {
                                            item["cantidad"] = cantidad; item["etiqueta"] = dr["lu_lote_bap"];
                                            item["stock"] = dr["lu_stock"]; item["codunif"] = item["codigo"] + "SA";
                                            item["ubicacion"] = dr["lu_ubicacion_bap"]; item["ubicacionpk"] = dr["ap_ubicacion_pk"]; item["lote_producto"] = datosLote.Rows[0]["lote"];
                                            item["fecha_caducidad"] = dr["lu_fecha_cad"]; item["fecha_elaboracion"] = dr["fechaela"];
                                            item["ub_id"] = dr["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                            dtSalidas.NewRow();
                                            dtSalidas.Rows.Add(item.ItemArray);
                                            cantidad = 0;// de esta no sigue, porque el picking está lleno!!!
                                            break;
                                        }
                                        else
                                        {
                                            item["cantidad"] = stock; item["etiqueta"] = dr["lu_lote_bap"];
                                            item["stock"] = dr["lu_stock"]; item["codunif"] = (item["codigo"] + "SA");
                                            item["ubicacion"] = dr["lu_ubicacion_bap"]; item["ubicacionpk"] = dr["ap_ubicacion_pk"]; item["lote_producto"] = datosLote.Rows[0]["lote"];
                                            item["fecha_caducidad"] = dr["lu_fecha_cad"]; item["fecha_elaboracion"] = dr["fechaela"];
                                            item["ub_id"] = dr["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                            dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                                            cantidad = cantidad - stock;
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            } 
                            catch (Exception) { }
                            // Exceptions inside a lot are swallowed, so an unreadable lot is
                            // skipped; nn still advances so it stays aligned with the loop
                            // position.
                            nn++;
                        }
                    }
                    // A code with exactly one lot row goes through the same split logic with that
                    // row; its view, sorted by fecha descending, has that single row.
                    if (dt2 != null && dt2.Rows.Count == 1)
                    {
                        foreach (DataRow dr in dt2.Rows)
                        {
                            try
                            {
                                if (cantidad == 0) { break; }
                                dt2.DefaultView.RowFilter = "lu_codigo='" + item["codigo"].ToString() + "' and lu_lote_bap='" + dr["lu_lote_bap"].ToString() + "'";dt2.DefaultView.Sort = ("fecha desc");
                                DataTable datosLote= dt2.DefaultView.ToTable().Clone();datosLote.Rows.Add(dt2.DefaultView.ToTable().Rows[0].ItemArray);
                                if (datosLote!=null&&datosLote.Rows.Count>0)
                                {
                                    Int32 stock = Int32.Parse(dt2.Rows[0]["lu_stock"].ToString());
                                    if (stock > cantidad)
                                    {
                                        item["cantidad"] = cantidad; item["etiqueta"] = dr["lu_lote_bap"];
                                        item["stock"] = datosLote.Rows[0]["lu_stock"]; item["ubicacion"] = dr["lu_ubicacion_bap"]; item["ubicacionpk"] = dr["ap_ubicacion_pk"];
                                        item["codunif"] = datosLote.Rows[0]["rfl_codigo_barras_unificado"]; item["lote_producto"] = datosLote.Rows[0]["rfl_lote"];
                                        item["fecha_caducidad"] = datosLote.Rows[0]["fecha"]; item["fecha_elaboracion"] = datosLote.Rows[0]["fechaela"];
                                        item["ub_id"] = dr["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                        dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                                        cantidad = 0;// de esta no sigue, porque el picking está lleno!!!
                                        break;
                                    }
                                    else
                                    {
                                        item["cantidad"] = stock; item["etiqueta"] = dr["lu_lote_bap"];
                                        item["stock"] = datosLote.Rows[0]["lu_stock"]; item["ubicacion"] = dr["lu_ubicacion_bap"]; item["ubicacionpk"] = dr["ap_ubicacion_pk"];
                                        item["codunif"] = datosLote.Rows[0]["rfl_codigo_barras_unificado"]; item["lote_producto"] = datosLote.Rows[0]["rfl_lote"];
                                        item["fecha_caducidad"] = datosLote.Rows[0]["fecha"]; item["fecha_elaboracion"] = datosLote.Rows[0]["fechaela"];
                                        item["ub_id"] = dr["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                        dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                                        cantidad = cantidad - stock;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        sql = "exec PA_RM_InformacioNoUnificada '" + textoSql(item["codigo"].ToString()) + "'";
                                        datosLote = new LN_EASY().EjecutarSQL(sql);
                                        Int32 stock = Int32.Parse(dt2.Rows[0]["lu_stock"].ToString());
                                        if (stock > cantidad)
                                        {
                                            item["cantidad"] = cantidad; item["etiqueta"] = dr["lu_lote_bap"];
                                            item["stock"] = dr["lu_stock"]; item["ubicacion"] = dr["lu_ubicacion_bap"]; item["ubicacionpk"] = dr["ap_ubicacion_pk"];
                                            item["codunif"] = (item["codigo"] + "SA"); item["lote_producto"] = datosLote.Rows[0]["lote"];
                                            item["fecha_caducidad"] = dr["lu_fecha_cad"]; item["fecha_elaboracion"] = dr["fechaela"];
                                            item["ub_id"] = dr["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                            dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                                            cantidad = 0;// de esta no sigue, porque el picking está lleno!!!
                                            break;
                                        }
                                        else
                                        {
                                            item["cantidad"] = stock; item["etiqueta"] = dr["lu_lote_bap"];
                                            item["stock"] = dr["lu_stock"]; item["ubicacion"] = dr["lu_ubicacion_bap"]; item["ubicacionpk"] = dr["ap_ubicacion_pk"];
                                            item["codunif"] = (item["codigo"] + "SA"); item["lote_producto"] = datosLote.Rows[0]["lote"];
                                            item["fecha_caducidad"] = dr["lu_fecha_cad"]; item["fecha_elaboracion"] = dr["fechaela"];
                                            item["ub_id"] = dr["UB_ID"];item["actual"] = "0"; item["fecha"] = DateTime.Now.ToString(); item["ean"] = dr["codigo_barra"];
                                            dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                                            cantidad = cantidad - stock;
                                        }
                                    }
                                    catch (Exception) { }
                                }
                            }
                            catch (Exception) { }
                        }
                    }
                    else
                    {//SINO EXISTE STOCK.. LA CANTIDAD RESTALTE//
                        // A code with no lot rows gets a marker line with cantidad -1 and etiqueta
                        // S/A. The negative value passes the zero filter below and is then set to
                        // 0, and cargarDatos later drops lines left at 0.
                        if (dt2.Rows.Count == 0)
                        {
                            item["cantidad"] = -1; item["etiqueta"] = "S/A"; item["stock"] = "0"; item["actual"] = "0"; item["ean"] = "";item["lote_producto"] = "0";
                            dtSalidas.NewRow(); dtSalidas.Rows.Add(item.ItemArray);
                        }
                    }
                }
            }
            else
            {
                return dtSalidas;
            }
            total = 0;
            foreach (DataRow drr in dtSalidas.Rows) {total += int.Parse(drr["cantidad"].ToString()); }
            // The zero filter runs before negatives are raised to 0, so marker lines stay in the
            // result with quantity 0.
            dtSalidas.DefaultView.RowFilter = "cantidad <> 0"; dtSalidas = dtSalidas.DefaultView.ToTable();
            foreach (DataRow drr in dtSalidas.Rows)
            {//NO SE COLOCA EN 0 ITEM, PORQUE SINO SERIA IGUAL AQUE NO GENERARA INFORMACIÓN
                if (int.Parse(drr["cantidad"].ToString()) <0)
                {drr["cantidad"] = 0;}
            }
            return dtSalidas;
        }

        /// <summary>
        /// Loads the pending replenishment lines of the current movement for a bodega and keeps the
        /// lines of one picking-location group, giving priority to codes already reserved. It
        /// reserves the rest in tblReserva, splits quantities over lots with Lotes, and returns the
        /// lines sorted by BAP location. Failures come back as rows of the dterror table instead of
        /// being thrown.
        /// </summary>
        public DataTable cargarDatos(String bodega)
        {
            // dterror is recreated on each call; callers detect it by a TableName containing
            // error.
            dterror = new System.Data.DataTable();
            dterror.Columns.Add("respuesta", typeof(String));
            dterror.Columns.Add("proceso", typeof(String));
            dterror.Columns.Add("mensaje", typeof(String));
            dterror.TableName = "dterror";
            // completados restarts as '' on each call and collects the codes handled in this load.
            ubikSalida = ""; completados = "''";
            try
            {
                // Clearing by Clone keeps the columns set up by the caller, so dtDatos and
                // tblReserva must already exist before this runs.
                dtDatos = dtDatos.Clone(); tblReserva = tblReserva.Clone();
                // Loads the lines that belong to the movement in the field movimiento, are not yet
                // guardado, belong to the latest movement printed for the bodega, and have an
                // ap_observacion_aprovisionamiento ending in pk. NOMBRE joins the first character
                // of the picking location with the first four of ap_nombre and orders the result.
                string sql = "select  *, SUBSTRING(ap_ubicacion_pk ,1,1)+SUBSTRING(ap_nombre ,1,4) NOMBRE  from PL_AprovisionamientoPicking (nolock)  WHERE ap_mov_cab= '" + textoSql(movimiento) + "' and ap_estado_abast<>'guardado' and ap_movimiento=(select max(ap_movimiento) from PL_AprovisionamientoPicking with (nolock) where ap_estado='impreso " + textoSql(bodega) + "') and ap_observacion_aprovisionamiento like('% pk') ORDER BY NOMBRE DESC";
                tblReavastecimiento = new LN_GENERAL().EjecutarConsulta(sql);
                dtDatosProducto = new LN_GENERAL().EjecutarConsulta("exec PA_DatosPedidoLote 'impreso " + textoSql(bodega) + "'");
                if (tblReavastecimiento != null && tblReavastecimiento.Rows.Count > 0 && dtDatosProducto != null && dtDatosProducto.Rows.Count > 0)
                {
                    // simplificar reduces the lines to one per code and caps quantities to the
                    // available units before any grouping.
                    tblReavastecimiento=simplificar(tblReavastecimiento, dtDatosProducto);
                    DataTable pickinggg = tblReavastecimiento.Copy();
                    // Only one group of picking locations is served per call. The first initial
                    // letter, in the fixed order T, S, Q, R, U, P, M, N, L, O, B, I, that has
                    // lines wins, and lines under other initials are left out of this load.
                    // pickinggg keeps all lines for the fallbacks further down.
                    pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('T%')";
                    tblReavastecimiento = pickinggg.DefaultView.ToTable(); if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('S%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('Q%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('R%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('U%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('P%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('M%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('N%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('L%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('O%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('B%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    if (tblReavastecimiento.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('I%')"; tblReavastecimiento = pickinggg.DefaultView.ToTable(); }
                    // lotesUnicos keeps the first lot row for each code, location and rfl_lote. It
                    // also skips a row whose location, lu_lote_bap and expiry date match a row
                    // already kept.
                    DataTable lotesUnicos = dtDatosProducto.Clone();
                    try
                    {
                        foreach (DataRow dr in dtDatosProducto.Rows)
                        {
                            lotesUnicos.DefaultView.RowFilter = "lu_codigo='" + dr["lu_codigo"].ToString() + "' and lu_ubicacion_bap='" + dr["lu_ubicacion_bap"].ToString() + "' and rfl_lote='" + dr["rfl_lote"].ToString() + "'";
                            if (lotesUnicos.DefaultView.ToTable().Rows.Count == 0)
                            {
                                lotesUnicos.DefaultView.RowFilter = "lu_ubicacion_bap='" + dr["lu_ubicacion_bap"].ToString() + "' and lu_lote_bap='" + dr["lu_lote_bap"].ToString() + "' and lu_fecha_cad='" + dr["lu_fecha_cad"].ToString() + "'";
                                if (lotesUnicos.DefaultView.ToTable().Rows.Count == 0)
                                {
                                    DataRow drLote = lotesUnicos.NewRow();
                                    drLote["lu_codigo"] = dr["lu_codigo"];
                                    drLote["lu_fecha_cad"] = dr["lu_fecha_cad"];
                                    drLote["lu_ubicacion_bap"] = dr["lu_ubicacion_bap"];
                                    drLote["lu_lote_bap"] = dr["lu_lote_bap"];
                                    drLote["lu_stock"] = dr["lu_stock"];
                                    drLote["codigo_barra"] = dr["codigo_barra"];
                                    drLote["rfl_codigo_barras_unificado"] = dr["rfl_codigo_barras_unificado"];
                                    drLote["rfl_lote"] = dr["rfl_lote"];
                                    drLote["fecha"] = dr["fecha"];
                                    drLote["UB_ID"] = dr["UB_ID"];
                                    drLote["PR_NOMBRE"] = dr["PR_NOMBRE"];
                                    drLote["ap_ubicacion_pk"] = dr["ap_ubicacion_pk"];
                                    drLote["ap_cantidad_enviada"] = dr["ap_cantidad_enviada"];
                                    drLote["ap_estado_abast"] = dr["ap_estado_abast"];
                                    drLote["fechaela"] = dr["fechaela"];
                                    lotesUnicos.Rows.Add(drLote);
                                }
                            }
                        }
                        dtDatosProducto = lotesUnicos;
                    }
                    catch (Exception ex) 
                    {
                        dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap" , "Error: " + ex.Message});
                        return dterror;
                    }
                    try
                    {
                        // Lots whose line is already guardado are dropped before any quantity is
                        // reserved.
                        dtDatosProducto.DefaultView.RowFilter = "ap_estado_abast<> 'guardado'";
                        dtDatosProducto = dtDatosProducto.DefaultView.ToTable();
                    }
                    catch(Exception ex)
                    {
                        dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Error: " + ex.Message });
                        return dterror;
                    }
                    DataTable dtM = null, dtDet = null;
                    
                    if (tblReavastecimiento.Rows.Count>0)
                    {
                        int total = 0;
                        // Reservations are consulted only when the first line's ap_mov_cab is not
                        // -1. Otherwise dtM stays null and the call ends with the no-data error.
                        if (tblReavastecimiento.Rows[0]["ap_mov_cab"].Equals("-1")==false)
                        {
                            dtM = tblReavastecimiento.Copy();
                            // Existing reservations are summed per code, location and bodega
                            // across all users.
                            sql = "select sum(asl_cantidad) as asl_cantidad,asl_codigo,asl_ubicacion,asl_godega from PL_AsignaListaSalida_tmp (nolock) group by asl_codigo,asl_ubicacion,asl_godega";
                            dtDet = new LN_GENERAL().EjecutarConsulta(sql);//tblReserva
                        }
                        if (dtM != null && dtM.Rows.Count > 0)
                        {//ap_mov_cab
                            string resrvados = "''";
                            if (dtDet != null && dtDet.Rows.Count > 0)
                            {
                                // Each existing reservation is checked against its matching line
                                // when the first lot at that location holds more than is reserved.
                                // The code counts as handled, with no new line, when the
                                // reservation exceeds what was sent, what was sent already meets
                                // ap_cantidad_bap, or the reservation meets it. Otherwise
                                // ap_cantidad_bap minus ap_cantidad_enviada becomes a new line,
                                // plus a reservation of that amount added to the old one. Example:
                                // required 10, sent 4 and reserved 3 give a line of 6 and a
                                // reservation of 9.
                                foreach (DataRow DR in dtDet.Rows)
                                {
                                    try
                                    {
                                        // lotesUbicacion lists the reserved code's lots at the
                                        // reserved location; only the first row's stock is
                                        // compared.
                                        dtDatosProducto.DefaultView.RowFilter = "lu_codigo='" + DR["asl_codigo"].ToString() + "' AND lu_ubicacion_bap='" + DR["asl_ubicacion"].ToString() + "'";
                                        DataTable lotesUbicacion = dtDatosProducto.DefaultView.ToTable();
                                        // Every code found in the reservations joins resrvados,
                                        // even when no line is produced for it, so the following
                                        // step does not load it again.
                                        resrvados = resrvados + ",'" + DR["asl_codigo"].ToString() + "'";
                                        if (lotesUbicacion.Rows.Count > 0)
                                        {
                                            if (Int32.Parse(lotesUbicacion.Rows[0]["lu_stock"].ToString()) > Int32.Parse(DR["asl_cantidad"].ToString()))
                                            {
                                                DataTable tblReservas = dtM.Copy();
                                                tblReservas.DefaultView.RowFilter = "ap_codigo='" + DR["asl_codigo"].ToString() + "' and ap_nombre='" + DR["asl_ubicacion"].ToString() + "'";
                                                tblReservas = tblReservas.DefaultView.ToTable();
                                                if (tblReservas.Rows.Count > 0)
                                                {
                                                    if (Int32.Parse(DR["asl_cantidad"].ToString()) > Int32.Parse(tblReservas.Rows[0]["ap_cantidad_enviada"].ToString()) || Int32.Parse(tblReservas.Rows[0]["ap_cantidad_enviada"].ToString()) >= Int32.Parse(tblReservas.Rows[0]["ap_cantidad_bap"].ToString()) || Int32.Parse(DR["asl_cantidad"].ToString()) >= Int32.Parse(tblReservas.Rows[0]["ap_cantidad_bap"].ToString())) { resrvados = resrvados + ",'" + DR["asl_codigo"].ToString() + "'"; } else
                                                    {
                                                        DataRow dr = dtDatos.NewRow();
                                                        Int32 clp = Int32.Parse(tblReservas.Rows[0]["ap_cantidad_bap"].ToString()) - Int32.Parse(tblReservas.Rows[0]["ap_cantidad_enviada"].ToString());
                                                        if (clp > 0)
                                                        {
                                                            dr["cantidad"] = clp; dr["codigo"] = DR["asl_codigo"];
                                                            dr["ubicacion"] = DR["asl_ubicacion"];
                                                            dr["ubicacionpk"] = (tblReservas.Rows[0]["ap_ubicacion_pk"].ToString()); dr["descripcion"] = (tblReservas.Rows[0]["ap_nombre"].ToString());
                                                            dr["bodega"] = "PICKING"; dr["ub_id"] = (lotesUbicacion.Rows[0]["ub_id"].ToString()); dr["valor_proveedor"] = tblReservas.Rows[0]["ap_convertibilidad"];
                                                            dtDatos.Rows.Add(dr); resrvados = resrvados + ",'" + DR["asl_codigo"].ToString() + "'";
                                                            total += clp;
                                                            DataRow dr2 = tblReserva.NewRow();
                                                            dr2["asl_cantidad"] = clp + Int32.Parse(DR["asl_cantidad"].ToString()); dr2["asl_codigo"] = DR["asl_codigo"];
                                                            dr2["asl_ubicacion"] = DR["asl_ubicacion"];
                                                            dr2["asl_usuario"] = usuario; dr2["asl_estado"] = "reservado"; dr2["asl_godega"] = bodega;
                                                            tblReserva.Rows.Add(dr2);
                                                            // break ends the scan after the first new line, so
                                                            // at most one reserved code gets a line per call.
                                                            break;
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch (Exception ex)
                                    {
                                        dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Error al cargar datos: " + ex.Message});
                                        return dterror;
                                    }
                                }
                            }
                            //PARA LOS QUE NO TRAJO ANTES//

                            dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")";
                            // Lines for codes already handled are removed. If none remain, the
                            // same initial-letter order is tried again over all loaded lines, each
                            // time excluding the handled codes.
                            dtM = dtM.DefaultView.ToTable();
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('T%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('S%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('Q%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('R%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('U%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('P%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('M%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('N%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('L%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('O%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('B%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            if (dtM.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('I%')"; dtM = pickinggg.DefaultView.ToTable(); dtM.DefaultView.RowFilter = "ap_codigo not in(" + resrvados + ")"; dtM = dtM.DefaultView.ToTable(); }
                            completados = completados + "," + resrvados;
                            tblReavastecimiento = dtM.Copy();
                            DataTable dt2 = dtDatosProducto.Copy();
                            resrvados = "''";
                            foreach (DataRow item in dtM.Rows)
                            {
                                try
                                {//CARGAR HASTA ROTACIÓN ALTA//UNA SOLA TABLA
                                    // dt2 is narrowed step by step: lots of codes handled in
                                    // earlier iterations are removed before this code is added to
                                    // the list. A second line for the same code therefore finds no
                                    // lots and takes the else branch.
                                    dt2.DefaultView.RowFilter = "lu_codigo not in(" + resrvados + ")"; dt2 = dt2.DefaultView.ToTable(); resrvados = resrvados + ",'" + item["ap_codigo"].ToString() + "'";
                                    dt2.DefaultView.RowFilter = "lu_codigo='" + item["ap_codigo"].ToString() + "' AND lu_ubicacion_bap='" + item["ap_nombre"].ToString() + "'";
                                    DataTable lotesUbicacion = dt2.DefaultView.ToTable();
                                    DataRow dr = dtDatos.NewRow();
                                    if (lotesUbicacion.Rows.Count > 0)
                                    {
                                        // With lots at the line's BAP location, the full
                                        // ap_cantidad_bap becomes both a line and a reservation,
                                        // with the description and UB_ID taken from the lot data.
                                        Int32 clp = Int32.Parse(item["ap_cantidad_bap"].ToString());
                                        dr["cantidad"] = clp; dr["codigo"] = item["ap_codigo"];
                                        dr["ubicacion"] = item["ap_nombre"];
                                        dr["ubicacionpk"] = item["ap_ubicacion_pk"].ToString(); dr["descripcion"] = (lotesUbicacion.Rows[0]["PR_NOMBRE"].ToString());
                                        dr["bodega"] = "PICKING"; dr["ub_id"] = lotesUbicacion.Rows[0]["ub_id"].ToString(); dr["valor_proveedor"] = item["ap_convertibilidad"];
                                        dtDatos.Rows.Add(dr); total += clp;
                                        DataRow dr2 = tblReserva.NewRow();
                                        dr2["asl_cantidad"] = clp; dr2["asl_codigo"] = item["ap_codigo"];
                                        dr2["asl_ubicacion"] = item["ap_nombre"];
                                        dr2["asl_usuario"] = usuario; dr2["asl_estado"] = "reservado"; dr2["asl_godega"] = bodega;
                                        tblReserva.Rows.Add(dr2);
                                    }
                                    else
                                    {
                                        // Without lots here, the line still gets the full
                                        // quantity, with the description from ap_descripcion and
                                        // ub_id from ap_ubicacion_bap. Lotes later marks it S/A
                                        // only if the code has no lot rows anywhere.
                                        dr["cantidad"] = Int32.Parse(item["ap_cantidad_bap"].ToString());
                                        dr["codigo"] = item["ap_codigo"];
                                        dr["ubicacion"] = item["ap_nombre"]; dr["ubicacionpk"] = item["ap_ubicacion_pk"].ToString(); dr["descripcion"] = item["ap_descripcion"].ToString();
                                        dr["bodega"] = "PICKING"; dr["ub_id"] = item["ap_ubicacion_bap"].ToString(); dr["valor_proveedor"] = item["ap_convertibilidad"];
                                        dtDatos.Rows.Add(dr); total += Int32.Parse(item["ap_cantidad_bap"].ToString());
                                        DataRow dr2 = tblReserva.NewRow();
                                        dr2["asl_cantidad"] = Int32.Parse(item["ap_cantidad_bap"].ToString());
                                        dr2["asl_codigo"] = item["ap_codigo"];
                                        dr2["asl_ubicacion"] = item["ap_nombre"];
                                        dr2["asl_usuario"] = usuario; dr2["asl_estado"] = "reservado"; dr2["asl_godega"] = bodega;
                                        tblReserva.Rows.Add(dr2);
                                    }
                                }
                                catch (Exception ex) 
                                {
                                    dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Error al cargar datos: " + ex.Message });
                                    return dterror;
                                }
                            }
                            // aux copies the new lines and adds the lot columns that Lotes fills
                            // for each split.
                            aux = dtDatos.Copy();
                            aux.Columns.Add("etiqueta"); aux.Columns.Add("lote_producto"); aux.Columns.Add("actual"); aux.Columns.Add("fecha_caducidad"); aux.Columns.Add("fecha_elaboracion");
                            aux.Columns.Add("fecha"); aux.Columns.Add("codunif"); aux.Columns.Add("stock"); aux.Columns.Add("ean");
                            try
                            {
                                Boolean realizarOtraVez = false;

                                DataTable auxpk = pickinggg.Clone(); String codigoSC = "''";
                                foreach (DataRow drr in aux.Rows)
                                {
                                    codigoSC = codigoSC + ",'" + drr["codigo"].ToString() + "'";
                                }
                                if (auxpk.Rows.Count == 0) { pickinggg.DefaultView.RowFilter = "ap_ubicacion_pk like ('T%')"; auxpk = pickinggg.DefaultView.ToTable(); auxpk.DefaultView.RowFilter = "ap_codigo not in(" + codigoSC + "," + completados + ")"; auxpk = auxpk.DefaultView.ToTable(); }
                                auxpk.DefaultView.RowFilter = "ap_codigo in(" + codigoSC + "," + completados + ")";
                                auxpk = auxpk.DefaultView.ToTable();
                                if (auxpk.Rows.Count > 0) { realizarOtraVez = true; }
                                if (realizarOtraVez) { cargarDatos(bodega); }
                            }
                            catch (Exception ex) 
                            {
                                dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Error al cargar datos: " + ex.Message});
                                return dterror;
                            }
                            // Lotes replaces aux with the split lines. filtroterminados then
                            // gathers the lines left at quantity 0, such as S/A markers. Any line
                            // matching one of them on code, both locations, lote_producto and
                            // etiqueta is left out of the result.
                            aux = Lotes(aux, dtDatosProducto, total);
                            tblista = aux.Copy(); tblista.Columns.Add("estado");
                            filtroterminados = tblista.Clone();

                            foreach (DataRow item in tblista.Rows)
                            {
                                if (Int32.Parse(item["cantidad"].ToString()) == 0)
                                {
                                    filtroterminados.NewRow();
                                    filtroterminados.Rows.Add(item.ItemArray);
                                }
                            }
                            DataTable aux3 = aux.Clone();
                            try
                            {

                                foreach (DataRow item in aux.Rows)
                                {
                                    filtroterminados.DefaultView.RowFilter = "codigo ='" + item["codigo"].ToString() + "' and ubicacion ='" + item["ubicacion"].ToString() + "' and ubicacionpk ='" + item["ubicacionpk"].ToString() + "' and lote_producto ='" + item["lote_producto"].ToString() + "' and etiqueta='" + item["etiqueta"].ToString() + "'";
                                    if (filtroterminados.DefaultView.ToTable().Rows.Count == 0)
                                    {
                                        aux3.NewRow();
                                        aux3.Rows.Add(item.ItemArray);
                                    }
                                }
                                aux = aux3;
                            }
                            catch(Exception ex) 
                            {
                                dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Error al cargar datos: " + ex.Message });
                                return dterror;
                            }
                            // The result is sorted by BAP location in descending text order.
                            aux.DefaultView.Sort = "ubicacion desc";
                            return aux.DefaultView.ToTable(); 
                        }
                        else { dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "No existen Datos a procesar. No puede realizar el proceso de Salida BAP" }); return dterror; }
                    }
                    else { dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "El filtro aplicado a los productos de validación no existen en lista. No puede realizar el proceso de Salida BAP"}); return dterror; }
                }
                // Reached when either the line query or PA_DatosPedidoLote returned no rows.
                dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "No existen datos a procesar de la bodega seleccionada. No puede realizar el proceso de Salida BAP" }); return dterror;
            }
            catch (Exception ex){ dterror.Rows.Add(new Object[] { "error", "sacarinformacionSalidasBap", "Error al cargar datos: " + ex.Message }); return dterror; }
        }

        public Stream GuardarSalidasBap(List<ExtraordinariasPendientesDetalle> listaSalidas)
        {
            String resp = guardadoSalidas(listaSalidas);
            return convertirJSONaMemoryStream(resp);
        }

        /// <summary>
        /// Saves the picked replenishment lines sent back by the client. The request becomes
        /// tblista and new reservation rows, and balances are lowered through IngresoUbicacionBapS.
        /// guardarS then builds and saves the tables, and codes picked as 0 are marked guardado in
        /// PL_AprovisionamientoPicking.
        /// </summary>
        public String guardadoSalidas(List<ExtraordinariasPendientesDetalle> listaSalidas)
        {
            try
            {
                // tblista is a field because guardarS reads it for the tracking rows when not in
                // unitario mode.
                tblista = new DataTable();

                tblista.Columns.Add("lote"); tblista.Columns.Add("actual"); tblista.Columns.Add("lote_producto");    //0
                tblista.Columns.Add("fecha_caducidad"); tblista.Columns.Add("fecha_elaboracion");//4
                tblista.Columns.Add("fecha"); tblista.Columns.Add("codunif");                    //6
                tblista.Columns.Add("stock"); tblista.Columns.Add("ean"); tblista.Columns.Add("estado"); //9
                tblista.Columns.Add("descripcion"); tblista.Columns.Add("cantidad");//11
                tblista.Columns.Add("codigo"); tblista.Columns.Add("valor_proveedor");//13
                tblista.Columns.Add("ub_picking"); tblista.Columns.Add("ubicacion");//15
                tblista.Columns.Add("bodega"); tblista.Columns.Add("ub_id");//17

                // The reservation and balance tables start empty with their stored columns, so
                // only rows from this request are sent.
                tblReserva = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_AsignaListaSalida_tmp (nolock)");
                tblUbap = new LN_GENERAL().EjecutarConsulta("select top 0 * from PL_Lote_Ub (nolock)");
                tipoMovimiento = "SALIDA BAP";
                foreach (ExtraordinariasPendientesDetalle item in listaSalidas)
                {
                    // solicitud and usuario are overwritten for each entry, so guardarS and the
                    // final update use the last entry's values.
                    solicitud = item.solicitud;
                    usuario = item.usuario;
                    foreach (SolicitudDetalle item2 in item.SolicitudDetalles)
                    {
                        DataRow dr = tblista.NewRow();
                        dr["lote"] = item2.lote; dr["actual"] = item2.actual; dr["lote_producto"] = item2.lote_producto; //2
                        dr["fecha_caducidad"] = item2.fecha_caducidad; dr["fecha_elaboracion"] = item2.fecha_elaboracion;//4
                        dr["fecha"] = item2.fecha; dr["codunif"] = item2.codunif;                                        //6
                        dr["stock"] = item2.stock; dr["ean"] = item2.ean; dr["estado"] = item2.estado;                    //9
                        dr["descripcion"] = item2.descripcion; dr["cantidad"] = item2.cantidad;//11
                        dr["codigo"] = item2.codigo; dr["valor_proveedor"] = item2.valor_proveedor;                       //13
                        dr["ub_picking"] = item2.ub_picking; dr["ubicacion"] = item2.ub_bap;
                        dr["bodega"] = item2.bodega; dr["ub_id"] = item2.ub_id;
                        tblista.Rows.Add(dr);
                        //asl_codigo, asl_ubicacion, asl_cantidad, asl_usuario, asl_estado, asl_godega
                        dr = tblReserva.NewRow();
                        dr["asl_codigo"] = item2.codigo;    dr["asl_ubicacion"] = item2.ub_bap;
                        dr["asl_cantidad"] = item2.actual;  dr["asl_usuario"] = usuario;
                        dr["asl_estado"] = item2.estado;    dr["asl_godega"] = item2.bodega;
                        // A copy of the values is added through ItemArray; asl_cantidad takes the
                        // picked amount actual.
                        tblReserva.Rows.Add(dr.ItemArray);
                    }
                }
                completados = "''";
                foreach (DataRow item in tblista.Rows)
                {
                    // A line picked as 0 counts as completed and its code joins completados. Codes
                    // A at 0 and B at 3 give '','A', and only B becomes an exit.
                    item["cantidad"] = item["actual"];
                    if (Int32.Parse(item["actual"].ToString()) == 0) { completados = completados + ",'" + textoSql(item["codigo"].ToString()) + "'"; }
                }
                //REALIZAR ACTUALIZACIÓN DE TODOS LOS SALDOS//
                foreach (DataRow res in tblReserva.Rows) { res["asl_estado"] = "saving"; procesos = procesos + ",'" + res["asl_codigo"].ToString() + "'"; }
                // By this point every reservation row has estado saving, replacing the estado sent
                // in the request. Lines whose copied actual is 0 are then dropped, so only picked
                // lines lower balances or become exits.
                dtDatos = tblista.Copy();
                dtDatos.DefaultView.RowFilter = "cantidad<>0";
                dtDatos = dtDatos.DefaultView.ToTable();
                // Each picked line lowers its lot balance; IngresoUbicacionBapS reduces the first
                // tblUbap row already holding that lot when a lot repeats.
                foreach (DataRow dr in dtDatos.Rows)
                {
                    dr["cantidad"] = dr["actual"]; 
                        IngresoUbicacionBapS(dr["codigo"].ToString(), dr["fecha_caducidad"].ToString(), dr["fecha_elaboracion"].ToString(), dr["lote"].ToString(), dr["ubicacion"].ToString(), Convert.ToInt32(dr["cantidad"]), false);
                }
                // The guardado update runs after guardarS returns, whatever guardarS reports, and
                // the save result is returned. With no picked lines the update still runs before
                // the error reply.
                if (dtDatos.Rows.Count > 0) { String respuesta = guardarS(false);
                    String sql = "update PL_AprovisionamientoPicking set ap_estado_abast='guardado' where ap_mov_cab='" + textoSql(solicitud) + "' and ap_codigo in(" + completados + ")";
                    new LN_GENERAL().ejecutarUpdate(sql);
                    return respuesta; }
                else {String sql = "update PL_AprovisionamientoPicking set ap_estado_abast='guardado' where ap_mov_cab='" + textoSql(solicitud) + "' and ap_codigo in(" + completados + ")";new LN_GENERAL().ejecutarUpdate(sql);return generarMensajeJson("error", "guardarSalidaBap", "Revisar, no existe datos para guardar las salidas por abastecimiento."); }
            }
            catch (System.Exception ex) { return generarMensajeJson("error", "guardarSalidaBap", "Error: " + ex.Message); }
        }

        /// <summary>
        /// Builds and saves a replenishment exit. Like dtSalida, it collapses lines per code and
        /// location and creates header, detail and PL_BODEGA rows. It then adds a tracking row and
        /// a negative lot-assignment row per picked line and sends everything, including dtDatos
        /// and tblReserva, to GuardarProcesoAbastecimientoSwitch with the request number as the
        /// third argument.
        /// </summary>
        public String guardarS(Boolean unitario)
        {
            DataTable dtCab = null, dtDet = null, dtHh = null, dtUbicacion = null, dtMov = null, dtpk = null;
            StringBuilder codigos = new StringBuilder();
            string com = "", movimiento = "", documento = "", observacion = "PICKING", bodega = "BAP";
            DataTable dtDatos2 = new DataTable();
            dtDatos2.Columns.Add("codigo"); dtDatos2.Columns.Add("descripcion"); dtDatos2.Columns.Add("ubicacion"); dtDatos2.Columns.Add("bodega");
            dtDatos2.Columns.Add("cantidad"); dtDatos2.Columns.Add("ub_id"); dtDatos2.Columns.Add("valor_proveedor");
            // RECORRE OBTENIENDO INFORMACIÓN PARA PERCHAR SALIDAS POR ABASTECIMIENTO A PICKING!!!
            foreach (DataRow ped in dtDatos.Rows)
            {
                // Non-positive lines are skipped before collapsing, as in dtSalida.
                if (int.Parse(ped["cantidad"].ToString()) > 0)
                {
                    // BODEGA NO SE VA CREAR POR UBICACIÓN, VA SER ÚNIVOCA, PERO BODEGAS DIFERENTES SI PUEDEN TENER PRODUCTOS INDENTICOS //validar si codigo y ubicación ya existen
                    DataTable validar = dtDatos2.Copy();
                    validar.DefaultView.RowFilter = "codigo='" + ped["codigo"].ToString() + "' and ubicacion='" + ped["ubicacion"].ToString() + "'";
                    validar = validar.DefaultView.ToTable();
                    if (validar.Rows.Count == 0)
                    {
                        DataRow dr = dtDatos2.NewRow(); dr["codigo"] = ped["codigo"]; dr["descripcion"] = ped["descripcion"]; dr["ubicacion"] = ped["ubicacion"];
                        dr["bodega"] = "PICKING";
                        Int32 cantidad = cantidadUbicacion(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                        if (cantidad > 0) { dr["cantidad"] = cantidad; } else { dr["cantidad"] = ped["cantidad"]; }
                        dr["ub_id"] = ped["ub_id"];
                        dr["valor_proveedor"] = ped["valor_proveedor"];
                        dtDatos2.Rows.Add(dr);
                    }
                }
            }
            foreach (DataRow art in dtDatos2.Rows)
            {
                codigos.Append("'" + textoSql(art["codigo"].ToString()) + "',");
            }
            if (codigos.Length > 0)
            {
                codigos.Append("''");
            }
            // Server time stamps the header and detail rows and the tracking rows' pm_fecha.
            DateTime fecha = new LN_GENERAL().FechaServer();
            //DETALLE//
            com = "select top 0 * from ABASTESIMIENTO_UBICACION (nolock)";
            dtDet = new LN_GENERAL().EjecutarConsulta(com);

            com = "select top 0 * from ABASTESIMIENTO_UBICACION_CAB (nolock)";
            dtCab = new LN_GENERAL().EjecutarConsulta(com);

            // PL_BODEGA is read with top 0, so balance rows come from tblUbap totals rather than
            // from stored rows.
            com = "select top 0 * from PL_BODEGA (nolock)";
            dtHh = new LN_GENERAL().EjecutarConsulta(com);

            com = "select valor_pos,valor_proveedor,codigo from tbl_articulos with(nolock) where codigo in (" + codigos.ToString() + ")";
            DataTable codList = new LN_EASY().EjecutarSQL(com);

            codList = codList.DefaultView.ToTable(true, new[] { "valor_pos", "valor_proveedor", "codigo" });


            com = "select * from ubicacion with (nolock) where pr_cod in (" + codigos.ToString() + ")";
            dtUbicacion = new LN_GENERAL().EjecutarConsulta(com);
            if (tipoMovimiento.Equals("SALIDA") == true)
            {movimiento = "SABASTECIMIENTO";}
            else if (tipoMovimiento.Equals("SALIDA BAP") == true)
            {movimiento = "SPEDIDOPUNTUAL";} else if (tipoMovimiento.Equals("ENTRADA") == true) { movimiento = "ERECEPCION"; }
            DataRow dr2 = null;
            dtMov = dtHh.Clone();
            DataRow DTCAB = dtCab.NewRow();
            //DETALLE//
            DTCAB["id_movimiento"] = "-1"; DTCAB["usuario"] = usuario; DTCAB["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff"); DTCAB["estado"] = "ACTIVO";
            DTCAB["tipo"] = tipoMovimiento;
            DTCAB["abu_tipo_movimiento"] = movimiento; DTCAB["abu_numero_documento"] = documento;
            dtCab.Rows.Add(DTCAB);

            int idd = 1;
            foreach (DataRow ped in dtDatos2.Rows)
            {
                // DETALLE//
                DataRow[] valor = codList.Select("codigo = '" + ped["codigo"].ToString() + "'");

                //PARA PERCHAR EN DETALLE//
                if ((dtDet.Select("codigo = '" + ped["codigo"].ToString() + "' and nombre_ubicaion = '" + ped["ubicacion"].ToString() + "'")).Length == 0)
                {
                    if ((tipoMovimiento.Equals("ENTRADA") == false) && (tipoMovimiento.Equals("SALIDA BAP") == false))
                    {
                        DataRow[] dtPickingS = dtpk.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        dtPickingS[0]["estado"] = "PROCESADO";
                        documento = dtPickingS[0]["ID"].ToString();
                    }
                    else { documento = "-1"; }

                    dr2 = dtDet.NewRow();
                    dr2["id_movimiento"] = "-1";
                    dr2["item"] = idd;
                    dr2["codigo"] = ped["codigo"];
                    dr2["stock"] = Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]);
                    dr2["fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                    dr2["usuario"] = usuario;
                    dr2["ub_id"] = ped["ub_id"];
                    dr2["nombre_ubicaion"] = ped["ubicacion"];
                    dr2["tipo"] = "SALIDA";
                    dr2["bodega_org"] = observacion;
                    dr2["bodega_des"] = bodega;
                    dr2["abu_tipo_movimiento"] = movimiento;
                    dr2["abu_saldo"] = "0";
                    dr2["abu_numero_documento"] = documento;
                    dtDet.Rows.Add(dr2);
                    idd++;
                    DataRow[] valor2 = null;
                    if (ped["bodega"].ToString().Equals("BAP") || ped["bodega"].ToString().Equals("PICKING"))
                    {
                        valor2 = dtHh.Select("pr_cod ='" + ped["codigo"].ToString() + "' and ub_id = '" + ped["ub_id"].ToString() + "'");
                        if (valor2.Length == 0)
                        {
                            dr2 = dtMov.NewRow();
                            dr2["PR_COD"] = ped["codigo"];
                            dr2["ub_id"] = ped["ub_id"];
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                            dr2["stock"] = cantidadtt * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"];
                            dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"];
                            dr2["stock_proveedor"] = cantidadtt;
                            dtMov.Rows.Add(dr2);
                        }
                        else
                        {
                            dr2 = dtMov.NewRow();
                            dr2["PR_COD"] = ped["codigo"];
                            dr2["ub_id"] = ped["ub_id"];
                            Int32 cantidadtt = cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString());
                            // As in dtSalida, this reduces to stock_proveedor minus the line
                            // quantity.
                            Int32 cantidadi = cantidadtt + (Int32.Parse(valor2[0]["stock_proveedor"].ToString()) - (cantidadtotal(ped["codigo"].ToString(), ped["ubicacion"].ToString()) + Int32.Parse(ped["cantidad"].ToString())));
                            dr2["stock"] = cantidadi * Convert.ToInt32(valor[0]["valor_proveedor"]);
                            dr2["VALOR_POS"] = valor[0]["valor_pos"];
                            dr2["VALOR_PROVEEDOR"] = valor[0]["valor_proveedor"];
                            dr2["stock_proveedor"] = cantidadi;
                            dtMov.Rows.Add(dr2);
                        }
                    }
                    else
                    {
                        valor2 = dtUbicacion.Select("pr_cod = '" + ped["codigo"].ToString() + "' ");
                        // Returning here skips the save call, so nothing of this exit is sent.
                        if (valor2.Length == 0) { return generarMensajeJson("error", "guardarSalidaBap", "No se ha econtrado una ubicación o no existe creado el artículo " + ped["codigo"].ToString()); }
                        dr2 = valor2[0];
                        dr2["STOCKCAJA"] = Convert.ToInt32(dr2["STOCKCAJA"]) + (Convert.ToInt32(ped["cantidad"]) * Convert.ToInt32(valor[0]["valor_proveedor"]));
                    }
                }
            }
            dtDet.TableName = "ABASTESIMIENTO_UBICACION";
            dtMov.TableName = "PL_BODEGA";
            dtUbicacion.TableName = "UBICACION";
            //PERCHADO 1.12
            DataTable dtPicking = new DataTable();
            dtPicking.Columns.Add("lap_codigo"); dtPicking.Columns.Add("lap_lote"); dtPicking.Columns.Add("lap_asignacion"); dtPicking.Columns.Add("lap_estado"); dtPicking.Columns.Add("lap_cantidad");
            String codigoPerchado = "''";
            // From here dtHh is reused for the PL_PerchadoMovil rows; the PL_BODEGA rows built
            // above leave in dtMov.
            string queryPerchador = "select top 0 * from PL_PerchadoMovil (nolock)"; dtHh = new LN_GENERAL().EjecutarConsulta(queryPerchador);
            int registro = int.Parse(new LN_GENERAL().EjecutarConsulta("select isnull(max(pm_registro),0) as registro from PL_PerchadoMovil (nolock)").Rows[0]["registro"].ToString());
            // unitario chooses the source of the tracking rows. tblguardadounitario reads its lot
            // label from etiqueta, shares one pm_registro across rows and notes this.movimiento.
            // tblista reads its label from lote and gives each row its own pm_registro.
            if (unitario)
            {
                if (dtHh != null)
                {
                    registro++;
                    string horafinal = DateTime.Now.ToString("HH:mm:ss");
                    foreach (DataRow dr in tblguardadounitario.Rows)
                    {
                        if (int.Parse(dr["cantidad"].ToString()) > 0)
                        {
                            DataRow drl = dtHh.NewRow();
                            drl["pm_registro"] = registro;
                            drl["pm_codigo"] = dr["codigo"]; drl["pm_descripcion"] = dr["descripcion"]; drl["pm_ubicacion"] = dr["ubicacion"];
                            drl["pm_stock"] = dr["stock"];
                            drl["pm_bodega"] = "BAP"; drl["pm_cantidad"] = dr["cantidad"];
                            drl["pm_valor_proveedor"] = dr["valor_proveedor"]; drl["pm_lote_asignado"] = dr["etiqueta"];
                            drl["pm_lote_producto"] = dr["lote_producto"]; drl["pm_fecha_caducidad"] = dr["fecha_caducidad"];
                            drl["pm_fecha_elaboracion"] = dr["fecha_elaboracion"];
                            drl["pm_perchador"] = usuario; drl["pm_fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                            var ca = Convert.ToDateTime(dr["fecha"]).ToString("HH:mm:ss");
                            drl["pm_tiempo"] = Convert.ToDateTime(horafinal) - Convert.ToDateTime(ca);
                            drl["pm_tarea_realizada"] = "Salida";
                            // this.movimiento is the class field holding the replenishment
                            // movement, not the local movement code of this method.
                            drl["pm_observacion"] = this.movimiento;
                            dtHh.Rows.Add(drl);
                            // lap_cantidad is the picked quantity as negative text; 5 picked gives
                            // -5.
                            DataRow draux = dtPicking.NewRow();
                            draux["lap_codigo"] = dr["codigo"]; draux["lap_lote"] = dr["lote_producto"];
                            draux["lap_asignacion"] = dr["etiqueta"];
                            draux["lap_estado"] = "A"; draux["lap_cantidad"] = "-" + dr["cantidad"];
                            dtPicking.Rows.Add(draux);
                        }
                    }
                }
            }
            else
            {
                if (dtHh != null)
                {
                    registro++;
                    string horafinal = DateTime.Now.ToString("HH:mm:ss");
                    foreach (DataRow dr in tblista.Rows)
                    {
                        if (int.Parse(dr["cantidad"].ToString()) > 0)
                        {
                            codigoPerchado = codigoPerchado + ",'" + dr["codigo"].ToString() + "'";
                            DataRow drl = dtHh.NewRow();
                            drl["pm_registro"] = registro;
                            drl["pm_codigo"] = dr["codigo"]; drl["pm_descripcion"] = dr["descripcion"]; drl["pm_ubicacion"] = dr["ubicacion"];
                            drl["pm_stock"] = dr["stock"];
                            drl["pm_bodega"] = "BAP"; drl["pm_cantidad"] = dr["cantidad"];
                            drl["pm_valor_proveedor"] = dr["valor_proveedor"]; drl["pm_lote_asignado"] = dr["lote"];
                            drl["pm_lote_producto"] = dr["lote_producto"]; drl["pm_fecha_caducidad"] = dr["fecha_caducidad"];
                            drl["pm_fecha_elaboracion"] = dr["fecha_elaboracion"];
                            drl["pm_perchador"] = usuario; drl["pm_fecha"] = fecha.ToString("yyyy/MM/dd HH:mm:ss.fff");
                            var ca = Convert.ToDateTime(dr["fecha"]).ToString("HH:mm:ss");
                            drl["pm_tiempo"] = Convert.ToDateTime(horafinal) - Convert.ToDateTime(ca);
                            drl["pm_tarea_realizada"] = "Salida";
                            dtHh.Rows.Add(drl);
                            DataRow draux = dtPicking.NewRow();
                            draux["lap_codigo"] = dr["codigo"]; draux["lap_lote"] = dr["lote_producto"];
                            draux["lap_asignacion"] = dr["lote"];
                            draux["lap_estado"] = "A"; draux["lap_cantidad"] = "-" + dr["cantidad"];
                            dtPicking.Rows.Add(draux);
                            registro++;
                        }
                    }
                }
            }
            dtHh.TableName = "PL_PerchadoMovil";
            String respuesta = "";
            tblUbap.TableName = "PL_Lote_Ub";
            // The array holds the common seven tables, then the lot-assignment rows, the picked
            // lines and the reservations; the trailing comma in the initializer adds no element.
            respuesta = new LN_GENERAL().GuardarProcesoAbastecimientoSwitch(new Object[] { dtDet, dtMov, dtUbicacion, dtpk, dtCab, dtHh, tblUbap, dtPicking, dtDatos, tblReserva, }, "", solicitud);
            if (respuesta.Equals("OK")) { return generarMensajeJson("ok", "guardarSalidaBap", "Las salida por abatecimiento, se ha guardado correctamente."); }
            else { return generarMensajeJson("error", "guardarSalidaBap", "Se generó un error durante el guardado... \n" + respuesta + "\nIntente de nuevo"); }
        }
    }
}
