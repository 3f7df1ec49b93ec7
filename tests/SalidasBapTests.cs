/*
 * Checks the BAP outflow for one store's provisioning: load the lots to take per product, reserve
 * them, then save the boxes taken. Each test reseeds the same three lots and provisioning M-12 for
 * MATRIZ, which asks for 6 boxes of P1 and 3 of P2. Reserve returns the same list as load, and
 * also writes reservations and marks the lines as sent. Save consumes those reservations and
 * lowers lot and location stock. Lotes turns the answers into sorted strings.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace Wcf_PelsaTixMovilApi.Tests
{
    public class SalidasBapTests
    {
        /// <summary>
        /// Shared request body; usuario ana is the user seeded by Reiniciar and the owner later
        /// expected on the reservations.
        /// </summary>
        const String Bodega = "{\"bodega\":\"MATRIZ\",\"aprovisionamiento\":\"M-12\",\"usuario\":\"ana\"}";

        public SalidasBapTests()
        {
            Servicio.Reiniciar();
            Servicio.Sql("insert into PL_Lote_Ub values ('P1', '2027-05-01', '2026-01-15', 'A-01', 'L1', 4), ('P1', '2027-09-30', '2026-03-10', 'A-01', 'L2', 6)," +
                " ('P2', '2028-01-31', '2026-02-01', 'B-02', 'L3', 9);" +
                "insert into PL_AprovisionamientoPicking (ap_movimiento, ap_mov_cab, ap_estado, ap_estado_abast, ap_codigo, ap_descripcion, ap_nombre, ap_ubicacion_pk," +
                " ap_cantidad_bap, ap_unidades_bap, ap_cantidad_picking, ap_convertibilidad, ap_observacion_aprovisionamiento) values" +
                " (12, 'M-12', 'impreso MATRIZ', 'pendiente', 'P1', 'PARACETAMOL 500', 'A-01', 'T-01', 6, 10, 144, 24, 'abast pk')," +
                " (12, 'M-12', 'impreso MATRIZ', 'pendiente', 'P2', 'IBUPROFENO 400', 'B-02', 'T-02', 3, 10, 72, 24, 'abast pk')," +
                // una solicitud extraordinaria ya guardada de la misma bodega no cuenta en el abastecimiento
                " (12, 'SE-1', 'impreso MATRIZ', 'guardado', 'P1', 'PARACETAMOL 500', 'A-01', 'T-01', 1, 10, 24, 24, 'extraordinaria');");
        }

        /// <summary>Cada lote a tomar como "producto lote ubicación cajas".</summary>
        static String[] Lotes(JArray lista)
        {
            // Sorting makes the comparison independent of the order in which products and lots are
            // returned.
            return lista.SelectMany(p => p["SolicitudDetalles"]).Select(l => l["codigo"] + " " + l["lote"] + " " + l["ub_bap"] + " " + l["cantidad"]).OrderBy(l => l).ToArray();
        }

        [Fact]
        public void CargarInformacionSalidasBapDaLosLotesATomarPorProducto()
        {
            JArray lista = Servicio.PostJson("CargarInformacionSalidasBap", Bodega);
            // P1 needs 6 boxes: L1 (expiring 2027-05-01) gives all its 4 and L2 the remaining 2.
            // P2's 3 boxes come from L3, which holds 9. The saved SE-1 row for P1 adds nothing.
            Assert.Equal(new[] { "P1 L1 A-01 4", "P1 L2 A-01 2", "P2 L3 B-02 3" }, Lotes(lista));
            Assert.All(lista, p => Assert.Equal("M-12", p["solicitud"]));
            // NORTE has no printed provisioning, so the answer is a single error object.
            Assert.Equal("error", Servicio.PostJson("CargarInformacionSalidasBap", "{\"bodega\":\"NORTE\",\"usuario\":\"ana\"}")[0]["respuesta"]);
        }

        [Fact]
        public void ReservarInformacionSalidasBapReservaYMarcaLoEnviado()
        {
            Assert.Equal(new[] { "P1 L1 A-01 4", "P1 L2 A-01 2", "P2 L3 B-02 3" }, Lotes(Servicio.PostJson("ReservarInformacionSalidasBap", Bodega)));
            // Reservations hold one row per product and location with the total boxes, 4+2=6 for
            // P1.
            Assert.Equal("P1 A-01 6 ana,P2 B-02 3 ana", Servicio.Valor("select group_concat(asl_codigo, ' ', asl_ubicacion, ' ', asl_cantidad, ' ', asl_usuario order by asl_codigo) from PL_AsignaListaSalida_tmp"));
            Assert.Equal("P1 6 guardado,P2 3 guardado", Servicio.Valor("select group_concat(ap_codigo, ' ', ap_cantidad_enviada, ' ', ap_estado_abast order by ap_codigo) from PL_AprovisionamientoPicking where ap_mov_cab='M-12'"));
        }

        [Fact]
        public void GuardarSalidasBapDescuentaLosLotesYConsumeLasReservas()
        {
            JArray lista = Servicio.PostJson("ReservarInformacionSalidasBap", Bodega);
            // The app reports having taken exactly what was asked, so actual mirrors cantidad.
            foreach (JToken lote in lista.SelectMany(p => p["SolicitudDetalles"])) { lote["actual"] = lote["cantidad"]; }
            Assert.Equal("ok", Servicio.PostJson("GuardarSalidasBap", lista.ToString())[0]["respuesta"]);
            // L1 goes 4-4=0, L2 6-2=4 and L3 9-3=6. Each product's location stock then equals the
            // sum of its lots there: 0+4 for P1 at A-01.
            Assert.Equal("L1 0,L2 4,L3 6", Servicio.Valor("select group_concat(lu_lote_bap, ' ', lu_stock order by lu_lote_bap) from PL_Lote_Ub"));
            Assert.Equal("P1 A-01 4,P2 B-02 6", Servicio.Valor("select group_concat(b.PR_COD, ' ', u.nombre, ' ', b.stock_proveedor order by b.PR_COD, u.nombre) from PL_BODEGA b join UBICACION_BAP u on u.UB_ID=b.ub_id"));
            Assert.Equal(2L, Servicio.Valor("select count(*) from ABASTESIMIENTO_UBICACION l join ABASTESIMIENTO_UBICACION_CAB c on c.id_movimiento=l.id_movimiento where c.tipo='SALIDA BAP'"));
            // There is one PerchadoMovil row and one negative assignment per lot, and the
            // reservations are deleted once saved.
            Assert.Equal(3L, Servicio.Valor("select count(*) from PL_PerchadoMovil where pm_tarea_realizada='Salida'"));
            Assert.Equal("L1 -4,L2 -2,L3 -3", Servicio.Valor("select group_concat(lap_asignacion, ' ', lap_cantidad order by lap_asignacion) from PL_LotesAsignadosPicking"));
            Assert.Equal(0L, Servicio.Valor("select count(*) from PL_AsignaListaSalida_tmp"));
        }

        [Fact]
        public void GuardarSalidasBapDescuentaUnLoteEnCadaUbicacionDondeEsta()
        {
            // L3 now sits in two places, 1 box at A-01 and 2 at B-02, so P2's 3 boxes come as two
            // entries for the same lot, one per location.
            Servicio.Sql("update PL_Lote_Ub set lu_stock=2 where lu_lote_bap='L3'; insert into PL_Lote_Ub values ('P2', '2028-01-31', '2026-02-01', 'A-01', 'L3', 1)");
            JArray lista = Servicio.PostJson("ReservarInformacionSalidasBap", Bodega);
            Assert.Equal(new[] { "P1 L1 A-01 4", "P1 L2 A-01 2", "P2 L3 A-01 1", "P2 L3 B-02 2" }, Lotes(lista));
            foreach (JToken lote in lista.SelectMany(p => p["SolicitudDetalles"])) { lote["actual"] = lote["cantidad"]; }
            Assert.Equal("ok", Servicio.PostJson("GuardarSalidasBap", lista.ToString())[0]["respuesta"]);
            // Each location's L3 row drops to 0, which shows the save matches a lot by its
            // location as well as its name.
            Assert.Equal("P2 A-01 L3 0,P2 B-02 L3 0", Servicio.Valor("select group_concat(lu_codigo, ' ', lu_ubicacion_bap, ' ', lu_lote_bap, ' ', lu_stock order by lu_ubicacion_bap) from PL_Lote_Ub where lu_codigo='P2'"));
            Assert.Equal("P2 A-01 0,P2 B-02 0", Servicio.Valor("select group_concat(b.PR_COD, ' ', u.nombre, ' ', b.stock_proveedor order by u.nombre) from PL_BODEGA b join UBICACION_BAP u on u.UB_ID=b.ub_id where b.PR_COD='P2'"));
        }
    }
}
