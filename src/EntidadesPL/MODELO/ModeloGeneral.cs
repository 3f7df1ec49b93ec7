/*
 * Request body for LN_GENERAL lookups, which read ubOrigen, codBarra, bodega and usuario; the
 * tests also post the item fields to guardadoEntradaBap.
 */
using System;

namespace EntidadesPL.MODELO
{
    public class ModeloGeneral
    {
        public String ubOrigen { get; set; }
        public String codBarra { get; set; }
        public String articuloBap { get; set; }
        public String descripcionBap { get; set; }
        public String loteasignado { get; set; }
        public String lote { get; set; }
        public int upa { get; set; }
        public int cantidad { get; set; }
        public String caducidad { get; set; }
        public String elaboracion { get; set; }
        public String usuario { get; set; }
        public String codigoUnificadoBarra { get; set; }
        public String aprovisionamiento { get; set; }
        public String bodega { get; set; }
    }
}
