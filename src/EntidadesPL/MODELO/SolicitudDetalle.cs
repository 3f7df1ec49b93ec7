/*
 * One stocked BAP lot offered for an extraordinary line, filled by solicitudExtraordinariaP with
 * the lot, dates as yyyy-MM-dd text, ERP codes and both locations.
 */
using System;
using System.Collections.Generic;

namespace EntidadesPL.MODELO
{
    public class SolicitudDetalle
    {
        public String lote { get; set; }
        /// <summary>
        /// solicitudExtraordinariaP sets actual and cantidad to 0.
        /// </summary>
        public int actual { get; set; }
        public String lote_producto { get; set; }
        public String fecha_caducidad { get; set; }
        public String fecha_elaboracion { get; set; }
        public String fecha { get; set; }
        public String codunif { get; set; }
        public int stock { get; set; }
        public String ean { get; set; }
        public String estado { get; set; }
        public String descripcion { get; set; }
        public int cantidad { get; set; }
        public String codigo { get; set; }
        public int valor_proveedor { get; set; }
        public String ub_bap { get; set; }
        public String ub_picking { get; set; }
        public String bodega { get; set; }
        public int ub_id { get; set; }
    }
}
