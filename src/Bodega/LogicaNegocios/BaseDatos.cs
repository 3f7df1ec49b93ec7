using System;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace Bodega.LogicaNegocios
{
    /// <summary>
    /// Una base de datos por el nombre de su cadena de conexión; el proveedor sale del providerName de esa cadena.
    /// Los valores van como parámetros @p0, @p1...
    /// </summary>
    internal class BaseDatos
    {
        readonly ConnectionStringSettings cadena;
        readonly DbProviderFactory fabrica;

        public BaseDatos(String nombre)
        {
            cadena = ConfigurationManager.ConnectionStrings[nombre];
            fabrica = DbProviderFactories.GetFactory(cadena.ProviderName);
        }

        DbConnection Abrir()
        {
            DbConnection cn = fabrica.CreateConnection();
            cn.ConnectionString = cadena.ConnectionString;
            cn.Open();
            return cn;
        }

        public DataTable Consultar(String sql, params object[] valores)
        {
            using (DbConnection cn = Abrir())
            using (DbCommand cmd = cn.CreateCommand())
            {
                return Consultar(cmd, sql, valores);
            }
        }

        /// <summary>Las filas como las llena un adaptador de datos, sin claves ni restricciones.</summary>
        public DataTable Consultar(DbCommand cmd, String sql, params object[] valores)
        {
            DbDataAdapter da = fabrica.CreateDataAdapter();
            da.SelectCommand = Preparar(cmd, sql, valores);
            DataTable dt = new DataTable();
            da.Fill(dt);
            return dt;
        }

        public static int Ejecutar(DbCommand cmd, String sql, params object[] valores)
        {
            return Preparar(cmd, sql, valores).ExecuteNonQuery();
        }

        static DbCommand Preparar(DbCommand cmd, String sql, object[] valores)
        {
            cmd.CommandText = sql;
            cmd.Parameters.Clear();
            for (int i = 0; i < valores.Length; i++)
            {
                DbParameter p = cmd.CreateParameter();
                p.ParameterName = "@p" + i;
                p.Value = valores[i] ?? DBNull.Value;
                cmd.Parameters.Add(p);
            }
            return cmd;
        }

        /// <summary>Hace el trabajo en una transacción, todo o nada: "OK" o el mensaje del fallo.</summary>
        public String Transaccion(Action<DbCommand> trabajo)
        {
            using (DbConnection cn = Abrir())
            using (DbTransaction tr = cn.BeginTransaction())
            using (DbCommand cmd = cn.CreateCommand())
            {
                try
                {
                    cmd.Transaction = tr;
                    trabajo(cmd);
                    tr.Commit();
                    return "OK";
                }
                catch (Exception e)
                {
                    tr.Rollback();
                    return e.Message;
                }
            }
        }
    }
}
