/*
 * Runs parameterized SQL through an ADO.NET connection whose provider is chosen by the
 * connection-string entry's ProviderName. Every command opens the connection lazily in
 * CreateCommand and closes it afterwards unless a transaction is open. As a result, BeginTrans
 * keeps one connection open across calls until CommitTrans or RollbackTrans. Query and ExecuteSQL
 * catch their errors, store them in Exception and return false, and each new command resets
 * Exception to null.
 */
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.Common;

namespace BaseClass.Data
{
    /// <summary>
    /// A name/value pair to bind; a null Value is sent as DBNull.
    /// </summary>
    public class DBParam
    {
        public string Name;
        public object Value;

        public DBParam(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    public class DBParams : List<DBParam>
    {
    }

    /// <summary>資料庫存取；錯誤時傳回 false，錯誤存於 Exception</summary>
    public class DB
    {
        private DbConnection m_Conn;
        /// <summary>
        /// Non-null only between BeginTrans and CommitTrans/RollbackTrans; Close and CreateCommand
        /// both depend on it.
        /// </summary>
        private DbTransaction m_Trans;

        public System.Exception Exception { get; private set; }

        /// <summary>
        /// The connection is created but not opened; a null settings throws NullReferenceException,
        /// and an unregistered provider name makes GetFactory throw.
        /// </summary>
        public static DB CreateDB(ConnectionStringSettings settings)
        {
            DB db = new DB();
            db.m_Conn = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
            db.m_Conn.ConnectionString = settings.ConnectionString;
            return db;
        }

        private DbCommand CreateCommand(string sql, DBParam[] aParams)
        {
            Exception = null;
            // Opens only when needed, so commands inside a transaction reuse the already-open
            // connection.
            if (m_Conn.State != ConnectionState.Open) m_Conn.Open();
            DbCommand cmd = m_Conn.CreateCommand();
            cmd.CommandText = sql;
            // Outside a transaction this is null; inside one, the command must carry the pending
            // transaction to run on that connection.
            cmd.Transaction = m_Trans;
            // A null parameter array is treated as no parameters.
            foreach (DBParam param in aParams ?? new DBParam[0])
            {
                DbParameter dbParam = cmd.CreateParameter();
                dbParam.ParameterName = param.Name;
                dbParam.Value = param.Value ?? System.DBNull.Value;
                cmd.Parameters.Add(dbParam);
            }
            return cmd;
        }

        /// <summary>交易外，用完即關閉連線</summary>
        private void Close()
        {
            // Skipped while a transaction is open so the connection stays open for the next
            // command and the commit.
            if (m_Trans == null) m_Conn.Close();
        }

        /// <summary>有資料時傳回 true</summary>
        public bool Query(ref DataTable dt, string sql, params DBParam[] aParams)
        {
            try
            {
                //不用 DataTable.Load：它會依來源資料表加上主鍵
                using (DbDataReader reader = CreateCommand(sql, aParams).ExecuteReader())
                {
                    // The reader's columns are appended to whatever columns dt already has; a
                    // repeated column name throws, which is caught below and returns false.
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        dt.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
                    }
                    while (reader.Read())
                    {
                        object[] aValues = new object[reader.FieldCount];
                        reader.GetValues(aValues);
                        dt.Rows.Add(aValues);
                    }
                }
                // Both an empty result and an error give false; check Exception to tell them
                // apart.
                return dt.Rows.Count > 0;
            }
            catch (System.Exception ex)
            {
                Exception = ex;
                return false;
            }
            finally
            {
                Close();
            }
        }

        /// <summary>第一列第一欄，沒有時傳回 sDefault</summary>
        public string QueryFld(string sql, DBParam[] aParams, string sDefault)
        {
            DataTable dt = new DataTable();
            // The short-circuit keeps Rows[0] from being read on an empty table; a single row
            // holding NULL, as from select max(x) over no rows, also gives sDefault.
            if (!Query(ref dt, sql, aParams) || dt.Rows[0][0] == System.DBNull.Value) return sDefault;
            return dt.Rows[0][0].ToString();
        }

        public bool ExecuteSQL(string sql, DBParam[] aParams)
        {
            try
            {
                // The affected-row count is discarded; only success or failure is reported.
                CreateCommand(sql, aParams).ExecuteNonQuery();
                return true;
            }
            catch (System.Exception ex)
            {
                Exception = ex;
                return false;
            }
            finally
            {
                Close();
            }
        }

        public void BeginTrans()
        {
            if (m_Conn.State != ConnectionState.Open) m_Conn.Open();
            m_Trans = m_Conn.BeginTransaction();
        }

        public void CommitTrans()
        {
            // Valid only after BeginTrans, because otherwise m_Trans is null; if Commit throws,
            // m_Trans stays set and the connection stays open.
            m_Trans.Commit();
            m_Trans = null;
            Close();
        }

        /// <summary>沒有交易時不做事</summary>
        public void RollbackTrans()
        {
            // Because it returns early when no transaction exists, this can be called
            // unconditionally on error paths.
            if (m_Trans == null) return;
            m_Trans.Rollback();
            m_Trans = null;
            Close();
        }
    }
}
