/*
 * One lot entry of UnificacionUbicacionesDetalle: assigned lot, dates as text, quantity and stock.
 */
using System;

namespace EntidadesPL.MODELO
{
    public class UnificacionDetalle
    {
        public int cantidad { get; set; }
        public String lote_asignado { get; set; }
        public String fecha_caducidad { get; set; }
        public String fecha_elaboracion { get; set; }
        public int stock { get; set; }
    }
}
