using System;
using System.Data;

namespace Bodega.LogicaNegocios
{
    /// <summary>
    /// Lógica de negocio sobre la base de datos del ERP (EASYGESTIONEMPRESARIAL).
    /// </summary>
    public class LN_EASY
    {
        readonly BaseDatos bd = new BaseDatos("EASYGESTIONEMPRESARIAL");

        public DataTable EjecutarSQL(String sql) { return bd.Consultar(sql); }
    }
}
