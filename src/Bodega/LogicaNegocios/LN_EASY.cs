using System;
using System.Data;

namespace Bodega.LogicaNegocios
{
    /// <summary>
    /// Lógica de negocio sobre la base de datos del ERP (EASYGESTIONEMPRESARIAL).
    /// </summary>
    public class LN_EASY
    {
        public DataTable EjecutarSQL(String sql) { throw new NotImplementedException(); }
    }
}
