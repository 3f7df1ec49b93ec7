using System;
using System.Collections.Generic;

namespace EntidadesPL.MODELO
{
    /// <summary>
    /// A product with its codes and description, origin and destination locations, user, a
    /// modificar flag and its list of lot entries.
    /// </summary>
    public class UnificacionUbicacionesDetalle
    {
        public String codigo { get; set; }
        public String descripcion { get; set; }
        public String codunif { get; set; }
        public String ean { get; set; }
        public int valor_proveedor { get; set; }
        public String ubOrigen { get; set; }
        public String ubDestino { get; set; }
        public String usuario { get; set; }
        public bool modificar { get; set; }
        public List<UnificacionDetalle> UnificacionDetalles { get; set; }
    }
}
