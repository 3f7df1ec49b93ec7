/*
 * Checks the unification flow that moves a product's lots from one BAP location to another. The
 * steps are reading the lots at the origin, reading a product's lots by barcode, and saving the
 * move, either of everything or of given boxes per lot. Every test starts from P1 with L1 (4) and
 * L2 (6) at A-01, L1 (2) at B-02, and a PL_BODEGA row for P1 at B-02. Unificacion builds the A-01
 * to B-02 request for ana, and Stock reads one lot row back.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace Wcf_PelsaTixMovilApi.Tests
{
    public class UnificacionTests
    {
        public UnificacionTests()
        {
            Servicio.Reiniciar();
            Servicio.Sql("insert into PL_Lote_Ub values ('P1', '2027-05-01', '2026-01-15', 'A-01', 'L1', 4), ('P1', '2027-09-30', '2026-03-10', 'A-01', 'L2', 6)," +
                " ('P1', '2027-05-01', '2026-01-15', 'B-02', 'L1', 2);" +
                "insert into PL_BODEGA select 'P1', UB_ID, 48, 12, 24, 2 from UBICACION_BAP where nombre='B-02';");
        }

        /// <summary>
        /// Only codunif, modificar and the detail list vary. With modificar false and an empty
        /// list, the tests expect every lot at the origin to be moved.
        /// </summary>
        static String Unificacion(String codigo, bool modificar, String detalles)
        {
            return "{\"codigo\":\"P1\",\"descripcion\":\"PARACETAMOL 500\",\"codunif\":\"" + codigo + "\",\"ean\":\"7861234567890\",\"valor_proveedor\":24," +
                "\"ubOrigen\":\"A-01\",\"ubDestino\":\"B-02\",\"usuario\":\"ana\",\"modificar\":" + (modificar ? "true" : "false") + ",\"UnificacionDetalles\":[" + detalles + "]}";
        }

        /// <summary>
        /// Valor reads the first cell of the first row, so a missing lot row throws instead of
        /// returning null.
        /// </summary>
        static object Stock(String ubicacion, String lote)
        {
            return Servicio.Valor("select lu_stock from PL_Lote_Ub where lu_codigo='P1' and lu_ubicacion_bap='" + ubicacion + "' and lu_lote_bap='" + lote + "'");
        }

        [Fact]
        public void LecturaUbicacionUnificacionDaLosLotesConStock()
        {
            JArray lotes = Servicio.PostJson("lecturaUbicacionUnificacion", "{\"ubOrigen\":\"A-01\"}");
            Assert.Equal(new[] { "L1", "L2" }, lotes.Select(l => (string)l["lu_lote_bap"]));
            Assert.Equal("error", Servicio.PostJson("lecturaUbicacionUnificacion", "{\"ubOrigen\":\"Z-99\"}")[0]["respuesta"]);
        }

        [Fact]
        public void LecturaArticuloUnificacionDaElProductoYSusLotesEnElOrigen()
        {
            JArray lotes = Servicio.PostJson("lecturaArticuloUnificacion", "{\"ubOrigen\":\"A-01\",\"codBarra\":\"7861234567890\"}");
            // The barcode is the EAN seeded for P1 by Reiniciar, so only P1's lots at A-01 come
            // back, with 4 and 6 boxes.
            Assert.Equal(new[] { 4, 6 }, lotes.Select(l => (int)l["lu_stock"]));
            Assert.All(lotes, l => Assert.Equal("PARACETAMOL 500", l["descripcion"]));
        }

        [Fact]
        public void GuardarUnificacionDirectoMueveTodosLosLotes()
        {
            Assert.Equal("ok", Servicio.PostJson("guardarUnificacionDirecto", Unificacion("7861234567890", false, ""))[0]["respuesta"]);
            // Moving everything leaves A-01's L1 and L2 at 0, B-02's L1 at 2+4=6 and a B-02 L2 row
            // at 6. B-02's location stock of 12 equals 6+6.
            Assert.Equal(new object[] { 0, 0, 6, 6 }, new[] { Stock("A-01", "L1"), Stock("A-01", "L2"), Stock("B-02", "L1"), Stock("B-02", "L2") });
            Assert.Equal("A-01 0,B-02 12", Servicio.Valor("select group_concat(u.nombre, ' ', b.stock_proveedor order by u.nombre) from PL_BODEGA b join UBICACION_BAP u on u.UB_ID=b.ub_id"));
            Assert.Equal("ENTRADA,SALIDA BAP", Servicio.Valor("select group_concat(tipo order by tipo) from ABASTESIMIENTO_UBICACION_CAB c where exists (select 1 from ABASTESIMIENTO_UBICACION l where l.id_movimiento=c.id_movimiento)"));
            // Each moved lot gets one Entrada and one Salida U row, under one ENTRADA and one
            // SALIDA BAP header that have lines.
            Assert.Equal("Entrada 2,Salida U 2", Servicio.Valor("select group_concat(t order by t) from (select concat(pm_tarea_realizada, ' ', count(*)) t from PL_PerchadoMovil group by pm_tarea_realizada) x"));
        }

        [Fact]
        public void GuardarUnificacionDirectoModificadoMueveSoloLasCajasIndicadas()
        {
            String l1 = "{\"cantidad\":4,\"lote_asignado\":\"L1\",\"fecha_caducidad\":\"2027-05-01\",\"fecha_elaboracion\":\"2026-01-15\",\"stock\":4}";
            String l2 = "{\"cantidad\":2,\"lote_asignado\":\"L2\",\"fecha_caducidad\":\"2027-09-30\",\"fecha_elaboracion\":\"2026-03-10\",\"stock\":6}";
            // Asking for 7 boxes of L2, which holds 6, would leave -1, so the save is refused with
            // this message.
            Assert.Equal("El stock no debe quedar en negativo.", Servicio.PostJson("guardarUnificacionDirecto", Unificacion("P1/L2", true, l2.Replace("\"cantidad\":2", "\"cantidad\":7")))[0]["mensaje"]);
            Assert.Equal("ok", Servicio.PostJson("guardarUnificacionDirecto", Unificacion("P1/L2", true, l1 + "," + l2))[0]["respuesta"]);
            // Moving 4 boxes of L1 and 2 of L2 leaves A-01 with 0 and 4, and B-02 with 2+4=6 and
            // 2.
            Assert.Equal(new object[] { 0, 4, 6, 2 }, new[] { Stock("A-01", "L1"), Stock("A-01", "L2"), Stock("B-02", "L1"), Stock("B-02", "L2") });
        }

        [Fact]
        public void GuardarUnificacionDirectoConCodigoDesconocidoNoCambiaNada()
        {
            // An unknown codunif is rejected before any movement header is written.
            Assert.Equal("No existe información del código leído.", Servicio.PostJson("guardarUnificacionDirecto", Unificacion("99999", false, ""))[0]["mensaje"]);
            Assert.Equal(0L, Servicio.Valor("select count(*) from ABASTESIMIENTO_UBICACION_CAB"));
        }
    }
}
