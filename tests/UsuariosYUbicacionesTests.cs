/*
 * Checks login, BAP location lookups and the list of stores with printed provisioning. Each runs
 * against the data left by Reiniciar: user ana with password clave, and locations A-01 and B-02.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using Xunit;

namespace Wcf_PelsaTixMovilApi.Tests
{
    public class UsuariosYUbicacionesTests
    {
        public UsuariosYUbicacionesTests()
        {
            Servicio.Reiniciar();
        }

        [Fact]
        public void VerificarUsuarioDaLaBienvenidaSoloConLaClaveCorrecta()
        {
            JObject ok = (JObject)Servicio.PostJson("verificarUsuario", "{\"usuario\":\"ana\",\"pass\":\"clave\"}")[0];
            Assert.Equal("ok", ok["respuesta"]);
            // The greeting spells the user's name in capitals.
            Assert.Equal("BIENVENIDO ANA AL PLMOVIL", ok["mensaje"]);
            Assert.Equal("error", Servicio.PostJson("verificarUsuario", "{\"usuario\":\"ana\",\"pass\":\"otra\"}")[0]["respuesta"]);
        }

        [Fact]
        public void ObtenerUbicacionesBapListaTodas()
        {
            JArray ubicaciones = Servicio.PostJson("obtenerUbicacionesBap", "{}");
            Assert.Equal(new[] { "A-01", "B-02" }, ubicaciones.Select(u => (string)u["nombre"]));
        }

        [Fact]
        public void ObtenerUbicacionBapCodigoDaLaNombradaOError()
        {
            JArray ubicacion = Servicio.PostJson("obtenerUbicacionBapCodigo", "{\"ubOrigen\":\"B-02\"}");
            Assert.Single(ubicacion);
            Assert.Equal("B-02", ubicacion[0]["nombre"]);
            // An unknown location yields a single error object rather than an empty list.
            Assert.Equal("error", Servicio.PostJson("obtenerUbicacionBapCodigo", "{\"ubOrigen\":\"Z-99\"}")[0]["respuesta"]);
        }

        [Fact]
        public void ObtenerBodegasDaCadaBodegaImpresaUnaVez()
        {
            // Two rows share MATRIZ and one is only pendiente, so the expected list names each
            // printed store once, without the impreso prefix.
            Servicio.Sql("insert into PL_AprovisionamientoPicking (ap_mov_cab, ap_estado) values ('1', 'impreso MATRIZ'), ('1', 'impreso MATRIZ'), ('2', 'impreso SUR'), ('3', 'pendiente')");
            JArray bodegas = Servicio.PostJson("obtenerBodegas", "{}");
            Assert.Equal(new[] { "MATRIZ", "SUR" }, bodegas.Select(b => (string)b["bodega"]));
        }
    }
}
