/*
 * Checks the extraordinary request flow through the running service. A request is first released,
 * then listed with its lots, and finally saved with the boxes the app took from each lot. Each
 * test starts from the reset data plus three lots and request SE-1 with two product lines.
 * SolicitudAtendida chains release and listing to build the save payload, so every save test also
 * depends on those two operations. Results are read back straight from the tables through
 * Servicio.Valor.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace Wcf_PelsaTixMovilApi.Tests
{
    public class ExtraordinariasTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so every test starts from the same data. The
        /// lots are P1 L1 with 4 boxes and P1 L2 with 6 at A-01, and P2 L3 with 9 at B-02. Request
        /// SE-1 is pending and asks for 5 boxes of P1 and 3 of P2.
        /// </summary>
        public ExtraordinariasTests()
        {
            Servicio.Reiniciar();
            Servicio.Sql("insert into PL_Lote_Ub values ('P1', '2027-05-01', '2026-01-15', 'A-01', 'L1', 4), ('P1', '2027-09-30', '2026-03-10', 'A-01', 'L2', 6)," +
                " ('P2', '2028-01-31', '2026-02-01', 'B-02', 'L3', 9);" +
                "insert into PL_AprovisionamientoPicking (ap_movimiento, ap_mov_cab, ap_estado, ap_estado_abast, ap_codigo, ap_descripcion, ap_nombre, ap_ubicacion_pk," +
                " ap_cantidad_bap, ap_convertibilidad, ap_observacion_aprovisionamiento) values" +
                " (7, 'SE-1', 'impreso MATRIZ', 'pendiente', 'P1', 'PARACETAMOL 500', 'A-01', 'T-01', 5, 24, 'extraordinaria')," +
                " (7, 'SE-1', 'impreso MATRIZ', 'pendiente', 'P2', 'IBUPROFENO 400', 'B-02', 'T-02', 3, 24, 'extraordinaria');");
        }

        /// <summary>
        /// Both product lines come back only after SE-1 has been released; before that, the service
        /// answers with a single error object.
        /// </summary>
        static JArray Pendientes()
        {
            return Servicio.PostJson("SolicitudesExtraordinariasPendientes", "{\"bodega\":\"MATRIZ\",\"usuario\":\"ana\"}");
        }

        /// <summary>La solicitud SE-1 liberada, con las cajas que la app toma de cada lote puestas en actual.</summary>
        static String SolicitudAtendida(params int[] cajas)
        {
            Servicio.PostJson("LiberarSolicitudesExtraordinarias", "{\"aprovisionamiento\":\"SE-1\"}");
            // The lots of all products are flattened in response order (P1's L1 and L2, then P2's
            // L3), so cajas are matched by position, and passing more values than there are lots
            // throws.
            JArray lotes = new JArray(Pendientes().SelectMany(l => l["SolicitudDetalles"]));
            for (int i = 0; i < cajas.Length; i++) { lotes[i]["actual"] = cajas[i]; }
            return new JObject { ["usuario"] = "ana", ["solicitud"] = "SE-1", ["SolicitudDetalles"] = lotes }.ToString();
        }

        [Fact]
        public void LiberarSolicitudesExtraordinariasLiberaSoloLasQueExisten()
        {
            Assert.Equal("ok", Servicio.PostJson("LiberarSolicitudesExtraordinarias", "{\"aprovisionamiento\":\"SE-1\"}")[0]["respuesta"]);
            // Both product lines of SE-1 switch to liberado, while SE-9 has no rows, so the
            // service answers error.
            Assert.Equal(2L, Servicio.Valor("select count(*) from PL_AprovisionamientoPicking where ap_estado_abast='liberado'"));
            Assert.Equal("error", Servicio.PostJson("LiberarSolicitudesExtraordinarias", "{\"aprovisionamiento\":\"SE-9\"}")[0]["respuesta"]);
        }

        [Fact]
        public void SolicitudesExtraordinariasPendientesDaLasLiberadasConSusLotes()
        {
            Assert.Equal("error", Pendientes()[0]["respuesta"]);
            Servicio.PostJson("LiberarSolicitudesExtraordinarias", "{\"aprovisionamiento\":\"SE-1\"}");
            JArray pendientes = Pendientes();
            Assert.Equal(new[] { "P1", "P2" }, pendientes.Select(p => (string)p["producto"]));
            Assert.All(pendientes, p => Assert.Equal("SE-1", p["solicitud"]));
            // Each lot carries its stock from PL_Lote_Ub and its lote_producto from the ERP lot
            // register seeded by Reiniciar, so L1 gives LP-100.
            Assert.Equal(new[] { "L1 4 LP-100 2027-05-01", "L2 6 LP-200 2027-09-30" },
                pendientes[0]["SolicitudDetalles"].Select(l => l["lote"] + " " + l["stock"] + " " + l["lote_producto"] + " " + l["fecha_caducidad"]));
        }

        [Fact]
        public void GuardadoSolicitudesExtraordinariasDescuentaLosLotesYCierraLaSolicitud()
        {
            // With 4, 1 and 3 boxes taken: L1 goes 4-4=0, L2 6-1=5 and L3 9-3=6. P1's store stock
            // becomes 0+5=5 and P2's becomes 6. cantidad_enviada is 4+1=5 for P1 and 3 for P2.
            // There is one PerchadoMovil row and one negative assignment per lot.
            Assert.Equal("ok", Servicio.PostJson("GuardadoSolicitudesExtraordinarias", SolicitudAtendida(4, 1, 3))[0]["respuesta"]);
            Assert.Equal("L1 0,L2 5,L3 6", Servicio.Valor("select group_concat(lu_lote_bap, ' ', lu_stock order by lu_lote_bap) from PL_Lote_Ub"));
            Assert.Equal("P1 5,P2 6", Servicio.Valor("select group_concat(PR_COD, ' ', stock_proveedor order by PR_COD) from PL_BODEGA"));
            Assert.Equal(2L, Servicio.Valor("select count(*) from ABASTESIMIENTO_UBICACION l join ABASTESIMIENTO_UBICACION_CAB c on c.id_movimiento=l.id_movimiento where c.tipo='SALIDA BAP'"));
            Assert.Equal(3L, Servicio.Valor("select count(*) from PL_PerchadoMovil where pm_tarea_realizada='Salida SE' and pm_observacion='SE-1'"));
            Assert.Equal("L1 -4,L2 -1,L3 -3", Servicio.Valor("select group_concat(lap_asignacion, ' ', lap_cantidad order by lap_asignacion) from PL_LotesAsignadosPicking"));
            Assert.Equal("guardado 5,guardado 3", Servicio.Valor("select group_concat(ap_estado_abast, ' ', ap_cantidad_enviada order by ap_codigo) from PL_AprovisionamientoPicking"));
            // Once saved, SE-1 is no longer pending, so listing falls back to error.
            Assert.Equal("error", Pendientes()[0]["respuesta"]);
        }

        [Fact]
        public void GuardadoSolicitudesExtraordinariasRestaAunqueElLoteYaNoTengaFila()
        {
            String solicitud = SolicitudAtendida(4, 1, 3);
            // L3 is removed after the payload is built, and the save still subtracts: the row
            // comes back holding 0-3 = -3.
            Servicio.Sql("delete from PL_Lote_Ub where lu_lote_bap='L3'");
            Assert.Equal("ok", Servicio.PostJson("GuardadoSolicitudesExtraordinarias", solicitud)[0]["respuesta"]);
            Assert.Equal(-3, Servicio.Valor("select lu_stock from PL_Lote_Ub where lu_lote_bap='L3'"));
        }

        [Fact]
        public void GuardadoSolicitudesExtraordinariasConUbicacionDesconocidaDaErrorSinCambiarNada()
        {
            // Only the first lot, L1, gets actual 4. Pointing it at Z-99 must make the whole save
            // fail, leaving L1 at 4 and writing no movement header.
            JObject solicitud = JObject.Parse(SolicitudAtendida(4));
            solicitud["SolicitudDetalles"][0]["ub_bap"] = "Z-99";
            Assert.Equal("error", Servicio.PostJson("GuardadoSolicitudesExtraordinarias", solicitud.ToString())[0]["respuesta"]);
            Assert.Equal(4, Servicio.Valor("select lu_stock from PL_Lote_Ub where lu_lote_bap='L1'"));
            Assert.Equal(0L, Servicio.Valor("select count(*) from ABASTESIMIENTO_UBICACION_CAB"));
        }
    }
}
