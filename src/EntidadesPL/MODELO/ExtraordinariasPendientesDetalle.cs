/*
 * One pending extraordinary-request line as solicitudExtraordinariaP serializes it, with its
 * stocked lots in SolicitudDetalles.
 */
using System;
using System.Collections.Generic;

namespace EntidadesPL.MODELO
{
    public class ExtraordinariasPendientesDetalle
    {
        public String usuario { get; set; }
        public String solicitud { get; set; }
        public String producto { get; set; }
        public int cantidad { get; set; }
        public List<SolicitudDetalle> SolicitudDetalles { get; set; }
    }
}
