using EntidadesPL.MODELO;
using System;
using System.Data;

namespace Bodega.LogicaNegocios
{
    /// <summary>
    /// Lógica de negocio sobre la base de datos de la bodega.
    /// </summary>
    public class LN_GENERAL
    {
        public DataTable EjecutarConsulta(String sql) { throw new NotImplementedException(); }

        public DateTime FechaServer() { throw new NotImplementedException(); }

        public bool ejecutarUpdate(String sql) { throw new NotImplementedException(); }

        public String GrabarTabla(object[] tablas) { throw new NotImplementedException(); }

        public String obtenerUbicacionesBap() { throw new NotImplementedException(); }

        public String obtenerUbicacionBapCodigo(ModeloGeneral obj) { throw new NotImplementedException(); }

        public String obtenerBodegas() { throw new NotImplementedException(); }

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
