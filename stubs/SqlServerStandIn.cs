// Stand-in for SQL Server (not to be had here): an ADO.NET provider that web.config registers for
// the Master connection strings. It runs the site's SQL on SQLite through Mono.Data.Sqlite and
// translates only the T-SQL forms the site sends: concat(…), isnull(a,b), convert(varchar(n),x,111),
// declare @v type, set @v=(select …) if @v=N begin … end else begin … end, and ? parameters bound
// by position (as ODBC does) beside @name parameters bound by name.
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Stubs
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();
        internal static readonly DbProviderFactory Sqlite = DbProviderFactories.GetFactory("Mono.Data.Sqlite");

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }
    }

    public class SqlServerConnection : DbConnection
    {
        private readonly DbConnection m_Inner = SqlServerFactory.Sqlite.CreateConnection();

        public override string ConnectionString { get { return m_Inner.ConnectionString; } set { m_Inner.ConnectionString = value; } }
        public override string Database { get { return m_Inner.Database; } }
        public override string DataSource { get { return m_Inner.DataSource; } }
        public override string ServerVersion { get { return m_Inner.ServerVersion; } }
        public override ConnectionState State { get { return m_Inner.State; } }
        public override void ChangeDatabase(string databaseName) { m_Inner.ChangeDatabase(databaseName); }
        public override void Open() { m_Inner.Open(); }
        public override void Close() { m_Inner.Close(); }
        /// <summary>
        /// The isolation level is ignored and a plain SQLite transaction on the inner connection is
        /// returned, whereas SQL Server providers begin the transaction at the requested level.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel) { return m_Inner.BeginTransaction(); }
        protected override DbCommand CreateDbCommand() { return new SqlServerCommand(m_Inner.CreateCommand()); }
    }

    public class SqlServerCommand : DbCommand
    {
        private static readonly Regex s_Declare = new Regex(@"\bdeclare\s+@\w+\s+\w+(\s*\(\s*\d+\s*\))?", RegexOptions.IgnoreCase);
        private static readonly Regex s_SetIf = new Regex(@"\bset\s+@(\w+)\s*=\s*\((?<scalar>.*?)\)\s*if\s+@\1\s*=\s*(?<n>\d+)\s+begin\b(?<then>.*?)\bend\s+else\s+begin\b(?<else>.*?)\bend\b\s*;?", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex s_Function = new Regex(@"\b(concat|isnull|convert)\s*\(", RegexOptions.IgnoreCase);
        private readonly DbCommand m_Inner;
        //ODBC's parameter list: in order, and two may have one name
        private readonly DbParameterCollection m_Params = new OdbcCommand().Parameters;
        private Dictionary<string, object> m_Values;

        public SqlServerCommand(DbCommand inner)
        {
            m_Inner = inner;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        /// <summary>
        /// CommandTimeout and CommandType are only stored: every text runs as plain SQL with no
        /// timeout applied, unlike a real provider, which honors both.
        /// </summary>
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        /// <summary>
        /// Connection and Transaction are only stored and never passed to the inner SQLite command,
        /// while a real provider command runs on the connection and transaction assigned to it.
        /// </summary>
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return m_Params; } }
        public override void Cancel() { m_Inner.Cancel(); }
        /// <summary>
        /// Prepare does nothing here, whereas a real provider prepares the statement on the server.
        /// </summary>
        public override void Prepare() { }
        protected override DbParameter CreateDbParameter() { return new OdbcParameter(); }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            return Bind(Translate()).ExecuteReader(behavior);
        }

        public override object ExecuteScalar()
        {
            return Bind(Translate()).ExecuteScalar();
        }

        /// <summary>A batch: plain statements run as they are, each set/if block runs its scalar, then the branch it chooses.</summary>
        public override int ExecuteNonQuery()
        {
            string sSql = s_Declare.Replace(Translate(), "");
            int iCount = 0, iPos = 0;
            foreach (Match m in s_SetIf.Matches(sSql))
            {
                iCount += Run(sSql.Substring(iPos, m.Index - iPos));
                object objValue = Bind("select (" + m.Groups["scalar"].Value + ")").ExecuteScalar();
                iCount += Run(System.Convert.ToString(objValue) == m.Groups["n"].Value ? m.Groups["then"].Value : m.Groups["else"].Value);
                iPos = m.Index + m.Length;
            }
            return iCount + Run(sSql.Substring(iPos));
        }

        private int Run(string sSql)
        {
            return sSql.Trim().Trim(';').Trim() == "" ? 0 : Bind(sSql).ExecuteNonQuery();
        }

        /// <summary>The inner command for one piece of SQL, with the parameters that it names.</summary>
        private DbCommand Bind(string sSql)
        {
            m_Inner.CommandText = sSql;
            m_Inner.Parameters.Clear();
            foreach (string sName in Regex.Matches(sSql, @"@\w+").Cast<Match>().Select(m => m.Value).Distinct())
            {
                if (!m_Values.ContainsKey(sName)) continue;
                DbParameter param = m_Inner.CreateParameter();
                param.ParameterName = sName;
                param.Value = m_Values[sName];
                m_Inner.Parameters.Add(param);
            }
            return m_Inner;
        }

        /// <summary>CommandText in SQLite's words; ? parameters become @p0, @p1, … in order.</summary>
        private string Translate()
        {
            List<DbParameter> lstParams = m_Params.Cast<DbParameter>().ToList();
            m_Values = new Dictionary<string, object>();
            StringBuilder sb = new StringBuilder();
            int iParam = 0;
            bool bQuoted = false;
            foreach (char c in CommandText)
            {
                if (c == '\'') bQuoted = !bQuoted;
                if (c != '?' || bQuoted)
                {
                    sb.Append(c);
                    continue;
                }
                m_Values["@p" + iParam] = lstParams[iParam].Value;
                sb.Append("@p" + iParam++);
            }
            if (iParam == 0)
            {
                foreach (DbParameter param in lstParams)
                {
                    m_Values[param.ParameterName.StartsWith("@") ? param.ParameterName : "@" + param.ParameterName] = param.Value;
                }
            }
            return TranslateFunctions(sb.ToString());
        }

        private static string TranslateFunctions(string sSql)
        {
            Match m = s_Function.Match(sSql);
            if (!m.Success) return sSql;
            List<string> lstArgs = new List<string>();
            int iDepth = 0, iStart = m.Index + m.Length, i = iStart;
            bool bQuoted = false;
            for (; ; i++)
            {
                char c = sSql[i];
                if (c == '\'') bQuoted = !bQuoted;
                if (bQuoted) continue;
                if (c == '(') iDepth++;
                if ((c == ',' || c == ')') && iDepth == 0)
                {
                    lstArgs.Add(TranslateFunctions(sSql.Substring(iStart, i - iStart)));
                    iStart = i + 1;
                    if (c == ')') break;
                }
                if (c == ')') iDepth--;
            }
            string sFunction;
            switch (m.Groups[1].Value.ToLower())
            {
                case "concat":
                    sFunction = "(" + string.Join("||", lstArgs.Select(s => "ifnull(" + s + ",'')")) + ")";
                    break;
                case "isnull":
                    sFunction = "ifnull(" + lstArgs[0] + "," + lstArgs[1] + ")";
                    break;
                default: //convert(varchar(n), x, 111): yyyy/mm/dd
                    sFunction = "replace(substr(" + lstArgs[1] + ",1,10),'-','/')";
                    break;
            }
            return sSql.Substring(0, m.Index) + sFunction + TranslateFunctions(sSql.Substring(i + 1));
        }
    }
}
