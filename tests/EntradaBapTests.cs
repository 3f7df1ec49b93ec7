/*
 * Drives the BAP entry operations through Servicio.PostJson and then reads the database directly,
 * checking both the replies and the saved rows. xUnit creates a new instance for each test, so
 * Servicio.Reiniciar runs before every one.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Linq;
using Xunit;

namespace Wcf_PelsaTixMovilApi.Tests
{
    public class EntradaBapTests
    {
        /// <summary>
        /// Two items of product P1 in location A-01, both with upa 24: lot L1 with 3 and lot L2
        /// with 5.
        /// </summary>
        const String Entrada = "[{\"articuloBap\":\"P1\",\"descripcionBap\":\"PARACETAMOL 500\",\"loteasignado\":\"L1\",\"lote\":\"LP-100\",\"upa\":24,\"cantidad\":3," +
            "\"caducidad\":\"2027-05-01T00:00:00\",\"elaboracion\":\"2026-01-15T00:00:00\",\"codBarra\":\"7861234567890\",\"ubOrigen\":\"A-01\",\"usuario\":\"ana\",\"codigoUnificadoBarra\":\"P1-L1\"}," +
            "{\"articuloBap\":\"P1\",\"descripcionBap\":\"PARACETAMOL 500\",\"loteasignado\":\"L2\",\"lote\":\"LP-200\",\"upa\":24,\"cantidad\":5," +
            "\"caducidad\":\"2027-09-30T00:00:00\",\"elaboracion\":\"2026-03-10T00:00:00\",\"codBarra\":\"7861234567890\",\"ubOrigen\":\"A-01\",\"usuario\":\"ana\",\"codigoUnificadoBarra\":\"P1-L2\"}]";

        public EntradaBapTests()
        {
            Servicio.Reiniciar();
        }

        [Fact]
        public void LecturaArticuloEntradaBapDaLosLotesDelProducto()
        {
            JArray lotes = Servicio.PostJson("lecturaArticuloEntradaBap", "{\"codBarra\":\"7861234567890\"}");
            Assert.Equal(new[] { "L1", "L2" }, lotes.Select(l => (string)l["lote_asignado"]));
            Assert.All(lotes, l => Assert.Equal("P1", l["codigo"]));
            Assert.Equal("P1-L2", lotes[1]["codigo_unificado"]);
        }

        [Fact]
        public void LecturaArticuloEntradaBapLeeCodigosUnificadosYSinUnificar()
        {
            // P1/L2 is read as the unified code P1-L2, and P2SA as the non-unified code P2.
            Assert.Equal(2, Servicio.PostJson("lecturaArticuloEntradaBap", "{\"codBarra\":\"P1/L2\"}").Count);
            Assert.Equal("LP-300", Servicio.PostJson("lecturaArticuloEntradaBap", "{\"codBarra\":\"P2SA\"}")[0]["lote"]);
            // 123 is numeric: neither the EAN lookup nor the unified lookup of 123 finds anything,
            // so the reply is the error message.
            Assert.Equal("No existe información del código leído.", Servicio.PostJson("lecturaArticuloEntradaBap", "{\"codBarra\":\"123\"}")[0]["mensaje"]);
        }

        [Fact]
        public void GuardadoEntradaBapSumaLasCajasYRegistraElMovimiento()
        {
            Assert.Equal("ok", Servicio.PostJson("guardadoEntradaBap", Entrada)[0]["respuesta"]);
            // The second post sends only the first item: Substring up to the first "},{" plus one
            // keeps the L1 object, and "]" closes the array.
            Assert.Equal("ok", Servicio.PostJson("guardadoEntradaBap", Entrada.Substring(0, Entrada.IndexOf("},{") + 1) + "]")[0]["respuesta"]);

            // L1 received 3 twice, giving 6, in a single row: the count of 2 below shows that the
            // second entry updated the keyed row rather than inserting a new one.
            Assert.Equal(6, Servicio.Valor("select lu_stock from PL_Lote_Ub where lu_codigo='P1' and lu_ubicacion_bap='A-01' and lu_lote_bap='L1' and lu_fecha_cad='2027-05-01'"));
            Assert.Equal(5, Servicio.Valor("select lu_stock from PL_Lote_Ub where lu_codigo='P1' and lu_ubicacion_bap='A-01' and lu_lote_bap='L2'"));
            Assert.Equal(2L, Servicio.Valor("select count(*) from PL_Lote_Ub"));
            var bodega = Servicio.Consultar("select b.stock_proveedor, b.stock from PL_BODEGA b join UBICACION_BAP u on u.UB_ID=b.ub_id where b.PR_COD='P1' and u.nombre='A-01'").Rows;
            Assert.Single(bodega);
            // 11 is 6 + 5 boxes; stock is 11 times upa 24, which is 264.
            Assert.Equal(11, bodega[0]["stock_proveedor"]);
            Assert.Equal(11 * 24, bodega[0]["stock"]);
            Assert.Equal(2L, Servicio.Valor("select count(*) from ABASTESIMIENTO_UBICACION_CAB where tipo='ENTRADA'"));
            // Every movement line points at an existing header. One line per post gives two lines,
            // and one PL_PerchadoMovil row per posted item gives three.
            Assert.Equal(0L, Servicio.Valor("select count(*) from ABASTESIMIENTO_UBICACION l left join ABASTESIMIENTO_UBICACION_CAB c on c.id_movimiento=l.id_movimiento where c.id_movimiento is null"));
            Assert.Equal(2L, Servicio.Valor("select count(*) from ABASTESIMIENTO_UBICACION"));
            Assert.Equal(3L, Servicio.Valor("select count(*) from PL_PerchadoMovil where pm_tarea_realizada='Entrada'"));
        }

        [Fact]
        public void GuardadoEntradaBapQueFallaNoCambiaNada()
        {
            // The location Z-99 makes the save reply error.
            Assert.Equal("error", Servicio.PostJson("guardadoEntradaBap", Entrada.Replace("A-01", "Z-99"))[0]["respuesta"]);
            // una descripción que no cabe en PL_PerchadoMovil hace fallar el guardado a medias: la transacción lo deshace todo
            Assert.Equal("error", Servicio.PostJson("guardadoEntradaBap", Entrada.Replace("PARACETAMOL 500", new String('X', 300)))[0]["respuesta"]);
            // Nothing from either failed post remains: the lot and header counts add up to zero.
            Assert.Equal(0L, Servicio.Valor("select (select count(*) from PL_Lote_Ub) + (select count(*) from ABASTESIMIENTO_UBICACION_CAB)"));
        }
    }
}
