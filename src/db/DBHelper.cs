/*
 * Keeps the app's SQLite database in one file beside the executable and maps model objects to its
 * tables by reflection. Instance builds one helper whose constructor creates the file if needed
 * and runs UpdateTable, which reads the stored version from TABLE_CONFIG, builds or migrates the
 * schema, then stamps DB_CURRENT_VER. Each helper call opens its own connection from the shared
 * connection string. ExecuteNonQuery runs a write inside a transaction and returns the new rowid,
 * Execute runs one without, and ExecuteReader hands back a reader that closes its connection when
 * closed. SaveData, UpdateDataById and QueryDatas only touch properties whose names match a column
 * of the table.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using VODRecorder2.Core;
using VODRecorder2.Models;

namespace VODRecorder2.db
{
    /// <summary>
    /// Callers reach it through Instance, since the constructor is private and it sets up the
    /// schema.
    /// </summary>
    public class DBHelper
    {
        /// <summary>
        /// The file lives in the executable folder, so launching from another working directory
        /// opens the same database.
        /// </summary>
        static String dbpath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.db");
        /// <summary>
        /// Pooling lets the connection that every helper call opens reuse a pooled handle instead
        /// of reopening the file each time.
        /// </summary>
        static String LocalDbConnectionString = $"Data Source={dbpath};Version=3;Pooling=true;UseUTF16Encoding=True;";
        /// <summary>
        /// Table names are spliced straight into SQL text, and callers pass these same strings as
        /// tableName to the generic methods.
        /// </summary>
        public static String TABLE_RECORDVIDEO = "TABLE_RECORDVIDEO";
        public static String TABLE_RECORDVIDEO_EXT = "TABLE_RECORDVIDEO_EXT";
        public static String TABLE_CLIPVIDEO = "TABLE_CLIPVIDEO";
        public static String TABLE_CONFIG = "TABLE_CONFIG";
        public static String TABLE_TASK = "TABLE_TASK";

        /// <summary>
        /// Written to TABLE_CONFIG at the end of every UpdateTable run, so it must match the newest
        /// case handled there. A stored value that matches no case, such as 3, sends UpdateTable
        /// down its drop-and-rebuild branch.
        /// </summary>
        static int DB_CURRENT_VER = 2;

        /// <summary>
        /// Set by the first Instance call and returned by every later one.
        /// </summary>
        private static DBHelper mContext=null;

        /// <summary>
        /// Case labels for the stored schema version; 0 stands for a database with no readable
        /// version.
        /// </summary>
        private const int DB_VER_1 = 1;
        private const int DB_VER_2 = 2;

        /// <summary>
        /// Any exception during file creation or schema upgrade is passed on, so no instance is
        /// returned over a missing or half-built schema.
        /// </summary>
        private DBHelper()
        {
            // A brand-new zero-length file has no TABLE_CONFIG, so QueryDBVersion fails to read it
            // and returns 0, and UpdateTable then builds the whole schema through InitTable.
            FileInfo file = new FileInfo(dbpath);
            if (!file.Exists)
            {
                if (!file.Directory.Exists)
                {
                    file.Directory.Create();
                }
                SQLiteConnection.CreateFile(file.FullName);
                UpdateTable();
            }
            else
            {
                // For an existing file the stored version alone decides which migration steps run.
                UpdateTable();
            }
        }

        /// <summary>
        /// The first call constructs the helper and so opens or creates the database and brings its
        /// schema up to DB_CURRENT_VER; later calls return the stored instance without touching the
        /// file.
        /// </summary>
        public static DBHelper Instance()
        {
            if (mContext == null)
            {
                lock(LocalDbConnectionString)
                {
                    mContext = new DBHelper();
                }
            }
            return mContext;
        }

        /// <summary>
        /// Creates the four base tables, adds the single config row, then runs the version-1 step
        /// so a new database ends up with the same schema as a migrated one.
        /// </summary>
        private void InitTable()
        {
            // Dates are stored as TEXT in yyyy-MM-dd HH:mm:ss form, so text ordering matches time
            // ordering; ORDER BY RecordStart and max(RecordEnd) elsewhere depend on that.
            string sql = $"CREATE TABLE IF NOT EXISTS {TABLE_RECORDVIDEO} (Id INTEGER  PRIMARY KEY AUTOINCREMENT ,"+
               "RoomId INTEGER ,PlatformId INTEGER,RoomUrl TEXT,RecordPath TEXT,RoomTitle TEXT,TotalSize INTEGER,Duration REAL,Anchor TEXT,RecordStart TEXT,RecordEnd TEXT,Md5 TEXT)";

            string clipVideoTable = $"CREATE TABLE IF NOT EXISTS {TABLE_CLIPVIDEO} (Id INTEGER  PRIMARY KEY AUTOINCREMENT ," +
                "RoomId INTEGER ,PlatformId INTEGER,RoomUrl TEXT,RecordPath TEXT,RoomTitle TEXT,TotalSize INTEGER,Duration REAL,Anchor TEXT,RecordStart TEXT,RecordEnd TEXT,Title TEXT,VideoId TEXT,UploadStatus INTEGER,UploadedSize INTEGER,UploadDate TEXT,Md5 TEXT,ClipDate TEXT,Status INTEGER)";

            // Expected to hold one row: VERSION, UserInfo as JSON text read by QueryUserInfo, and
            // RecPath read by QueryRecPath.
            String configTable = $"CREATE TABLE IF NOT EXISTS {TABLE_CONFIG} (Id INTEGER  PRIMARY KEY AUTOINCREMENT ,VERSION INTEGER DEFAULT(1) , UserInfo TEXT ,RecPath Text)";

            // Url is UNIQUE, so SaveTaskUrl on a duplicate makes the insert fail; SaveTaskUrl
            // ignores that failure.
            String taskTable = $"CREATE TABLE IF NOT EXISTS {TABLE_TASK} (Id INTEGER  PRIMARY KEY AUTOINCREMENT,Url TEXT UNIQUE)";            

            ExecuteNonQuery(LocalDbConnectionString, sql);
            ExecuteNonQuery(LocalDbConnectionString, clipVideoTable);
            ExecuteNonQuery(LocalDbConnectionString, configTable);
            ExecuteNonQuery(LocalDbConnectionString, taskTable);
            // This row is needed because UpdateDBVersion and UpdateUser_RecPath run UPDATE with no
            // WHERE clause; with an empty table they would change nothing.
            ExecuteNonQuery(LocalDbConnectionString, $"INSERT INTO {TABLE_CONFIG} (VERSION) VALUES ({DB_CURRENT_VER})");

            // Runs the version-1 step as well, so the freshly made tables also get
            // TABLE_RECORDVIDEO_EXT.
            InitTable_V1();
        }

        /// <summary>
        /// Adds the extension table and rewrites dates stored with slashes into the yyyy-MM-dd
        /// HH:mm:ss form. Each row is read through QueryDatas, which parses the text with
        /// DateTime.Parse, and is then written back in that format.
        /// </summary>
        private void InitTable_V1()
        {
            string recordVideoExtTable = $"CREATE TABLE IF NOT EXISTS {TABLE_RECORDVIDEO_EXT} (Id INTEGER  PRIMARY KEY AUTOINCREMENT ,"+
                "RecordVideoId INTEGER ,Memo TEXT,BarrageState INTEGER)";

            ExecuteNonQuery(LocalDbConnectionString, recordVideoExtTable);
            // Only rows whose RecordEnd text contains a slash are picked, but each picked row gets
            // both RecordStart and RecordEnd rewritten.
            List<RecordVideo> recordVideos = QueryDatas<RecordVideo>(TABLE_RECORDVIDEO,$"where RecordEnd like '%/%' ");

            

            foreach (var rv in recordVideos)
            {
                // Rows are matched by the Id read back through QueryDatas, and each update runs in
                // its own transaction.
                ExecuteNonQuery(LocalDbConnectionString, $"update {TABLE_RECORDVIDEO} set \r\n                        " +
                    $"RecordStart='{rv.RecordStart.ToString("yyyy-MM-dd HH:mm:ss")}',\r\n                        " +
                    $"RecordEnd='{rv.RecordEnd.ToString("yyyy-MM-dd HH:mm:ss")}'\r\n                       where Id={rv.Id}");
            }

            // For clips the filter is on RecordStart, and RecordStart, RecordEnd and ClipDate are
            // rewritten together.
            List<ClipVideo> clipVideos = QueryDatas<ClipVideo>(TABLE_CLIPVIDEO, "where RecordStart like '%/%'");

            foreach ( ClipVideo cv in clipVideos)
            {
                // UploadDate is added to the SET list only when the model has a value, so a clip
                // with no upload date keeps its stored text.
                String uploadDate = "";
                if(cv.UploadDate.HasValue)
                {
                    uploadDate = $",UploadDate='{cv.UploadDate.Value.ToString("yyyy-MM-dd HH:mm:ss")}'";
                }
                ExecuteNonQuery(LocalDbConnectionString, $"update {TABLE_CLIPVIDEO} set \r\n                        " +
                   $"RecordStart='{cv.RecordStart.ToString("yyyy-MM-dd HH:mm:ss")}',\r\n                        " +
                   $"RecordEnd='{cv.RecordEnd.ToString("yyyy-MM-dd HH:mm:ss")}',\r\n                        " +
                   $"ClipDate='{cv.ClipDate.ToString("yyyy-MM-dd HH:mm:ss")}' {uploadDate}              \r\n                       where Id={cv.Id}");
            }
        }

        /// <summary>
        /// Drops the clip, record and config tables only. TABLE_TASK and TABLE_RECORDVIDEO_EXT
        /// survive, and the CREATE IF NOT EXISTS statements in InitTable then leave them as they
        /// are.
        /// </summary>
        private void DropTable()
        {
            string clipVideoSql = $"drop table IF EXISTS {TABLE_CLIPVIDEO}";
            string recordVideoSql = $"drop table IF EXISTS {TABLE_RECORDVIDEO}";
            string configTable = $"drop table IF EXISTS {TABLE_CONFIG}";

            ExecuteNonQuery(LocalDbConnectionString, clipVideoSql);
            ExecuteNonQuery(LocalDbConnectionString, recordVideoSql);
            ExecuteNonQuery(LocalDbConnectionString, configTable);
        }

        /// <summary>
        /// Stored version 0 builds everything, 1 adds the extension table and normalises dates, 2
        /// needs nothing, and any other value drops and rebuilds the main tables. For example, a
        /// stored 1 runs InitTable_V1 and is then stamped 2.
        /// </summary>
        private void UpdateTable()
        {
            switch(QueryDBVersion())
            {
                case 0:
                    InitTable();
                    break;
                case DB_VER_1:
                    InitTable_V1();
                    break;
                case DB_VER_2:
                    break;
                default:
                    DropTable();
                    InitTable();
                    break;

            }
           
            // Stamped only after the switch, since a failed migration step throws before this.
            UpdateDBVersion(DB_CURRENT_VER);
        }



        /// <summary>
        /// 执行非查询命令
        /// </summary>
        /// <param name="connectionString">数据库连接方式</param>
        /// <param name="sql">sql</param>
        /// <param name="parameters">命令参数</param>
        private long ExecuteNonQuery(string connectionString, string sql, params SQLiteParameter[] parameters)
        {
            // Returns 0 when nothing was inserted; an error is rolled back and thrown.
            long id = 0;
            // An empty connection string returns 0 without running anything.
            if (connectionString == null || connectionString.Length == 0)
            {
                return 0;
            }
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                SQLiteTransaction trans = null;
                SQLiteCommand cmd = conn.CreateCommand();
                // The rowid query is appended so the same ExecuteScalar call returns the new Id.
                // On a fresh connection that inserted nothing, last_insert_rowid gives 0, which is
                // why UPDATE and DELETE calls get 0.
                cmd.CommandText = sql + ";SELECT last_insert_rowid()";

                // trans is passed by ref because PrepareCommand creates it here, and Commit or
                // Rollback below need it.
                PrepareCommand(cmd, conn, ref trans, true, cmd.CommandType, cmd.CommandText, parameters);

                try
                {
                    // SQLite returns integers as long, so the unboxing cast holds for
                    // last_insert_rowid.
                    id = (long)cmd.ExecuteScalar();
                    // Committed only after the statement and the rowid query have both succeeded.
                    trans.Commit();
                }
                catch (Exception)
                {
                    trans.Rollback();
                    throw;
                }
            }
            return id;
        }

        /// <summary>
        /// 预制Command对象
        /// </summary>
        /// <param name="cmd">Command对象</param>
        /// <param name="conn">数据库连接</param>
        /// <param name="trans">事务</param>
        /// <param name="useTrans">是否启用事务</param>
        /// <param name="cmdType">命令类型或过程名称</param>
        /// <param name="cmdText">命令文本</param>
        /// <param name="cmdParms">命令参数</param>
        private void PrepareCommand(SQLiteCommand cmd, SQLiteConnection conn, ref SQLiteTransaction trans, bool useTrans, CommandType cmdType, string cmdText, params SQLiteParameter[] cmdParms)
        {
            // Opens the connection before BeginTransaction, which needs an open connection.
            if (conn.State != ConnectionState.Open)
                conn.Open();

            cmd.Connection = conn;
            cmd.CommandText = cmdText;
            if (useTrans)
            {
                // The transaction must also be set on the command, or the command would not run
                // inside it.
                trans = conn.BeginTransaction(IsolationLevel.ReadCommitted);
                cmd.Transaction = trans;
            }

            cmd.CommandType = cmdType;

            // A call with no parameters passes an empty array, so the loop simply adds nothing.
            if (cmdParms != null)
            {
                foreach (SQLiteParameter parameter in cmdParms)
                {
                    cmd.Parameters.Add(parameter);
                }
            }
        }



        /// <summary>
        /// Throws when the connection or query fails, after closing the connection.
        /// </summary>
        private DbDataReader ExecuteReader(string connectionString, string sql)
        {
            DbDataReader returnReader = null;
            SQLiteConnection conn = null;
            try
            {
                if (connectionString == null || connectionString.Length == 0)
                    throw new ArgumentNullException("connectionString");

                conn = new SQLiteConnection(connectionString);
                SQLiteTransaction trans = null;
                SQLiteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                PrepareCommand(cmd, conn, ref trans, false,  cmd.CommandType, cmd.CommandText);
                // CloseConnection ties the connection's life to the reader. Every caller must
                // Close or dispose the reader, or the connection stays open.
                returnReader = cmd.ExecuteReader(CommandBehavior.CloseConnection);
            }
            catch(Exception)
            {
                conn?.Dispose();
                throw;
            }
            return returnReader;
        }

        /// <summary>
        /// Returns the first column of the first row, or null when the query yields no rows.
        /// ChangeMemo and ChangeBState use it for their count checks.
        /// </summary>
        private object ExecuteScalar( string connectionString, string sql)
        {
            object returnValue = null;
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                SQLiteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                conn.Open();
                returnValue = cmd.ExecuteScalar(CommandBehavior.CloseConnection);
            }
            return returnValue;
        }

        /// <summary>
        /// Unlike ExecuteNonQuery, this runs with no transaction and returns no rowid.
        /// </summary>
        private void Execute(string connectionString,string sql, params SQLiteParameter[] parameters)
        {
            using (SQLiteConnection conn = new SQLiteConnection(connectionString))
            {
                SQLiteCommand cmd = conn.CreateCommand();
                cmd.CommandText = sql;
                cmd.Parameters.AddRange(parameters);
                conn.Open();
                cmd.ExecuteNonQuery();
            }
        }

        public void SaveData<T>(ref T t,String tableName)
        {
           List<string> columns = QueryColumns(tableName);
           StringBuilder sql = new StringBuilder();
           List<SQLiteParameter> parameters = new List<SQLiteParameter>();

            PropertyInfo[] propertyInfos = t.GetType().GetProperties();


            sql.Append($"INSERT INTO {tableName}(");

            foreach(PropertyInfo p in propertyInfos)
            {
               // The id test ignores case, while column matching is case-sensitive.
               if(!p.Name.ToLower().Equals("id") && columns.Contains(p.Name))
               {
                    sql.Append(p.Name);
                    sql.Append(",");
               }
               
            }

            // Removes the comma after the last column name.
            sql.Remove(sql.Length-1,1);
            sql.Append(") VALUES (");
            // The same propertyInfos array is walked again with the same filter, so the values
            // line up with the column names written above.
            foreach(PropertyInfo p in propertyInfos)
            {
                if(!p.Name.ToLower().Equals("id") && columns.Contains(p.Name))
                {
                    if (p.PropertyType.Equals(typeof(string)))
                    {
                        sql.Append("@" + p.Name);
                        // Strings go in as parameters so quotes in the text cannot end the
                        // literal. A null string is stored as an empty string.
                        parameters.Add(new SQLiteParameter("@" + p.Name, p.GetValue(t) ?? ""));
                    }
                    else if (p.PropertyType.Equals(typeof(DateTime)))
                    {
                        sql.Append("'");
                        sql.Append(((DateTime)p.GetValue(t)).ToString("yyyy-MM-dd HH:mm:ss"));
                        sql.Append("'");
                    }
                    else if (p.PropertyType.Equals(typeof(DateTime?)))
                    {
                        DateTime? dt = p.GetValue(t) as DateTime?;
                        sql.Append("'");
                        if (dt == null || !dt.HasValue)
                        {
                            // A null nullable date appends nothing, so the column gets '' (empty
                            // text), which QueryDatas and GetModel read back as null.
                            sql.Append(p.GetValue(t));
                        }
                        else
                        {
                            sql.Append(dt.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        sql.Append("'");
                    }
                    else if (p.PropertyType.BaseType.Equals(typeof(Enum)))
                    {
                        if (p.GetValue(t)==null)
                        {
                            sql.Append(0);
                        }
                        else
                        {
                            sql.Append((int)p.GetValue(t));
                        }
                    }
                    else
                    {
                        if (p.GetValue(t) == null)
                        {
                            // A null in any other property type is written as 0.
                            sql.Append(0);
                        }
                        else
                        {
                            // Other values are written culture-invariant, so 1.5 stays "1.5" and
                            // does not break the column list.
                            sql.Append(Convert.ToString(p.GetValue(t), CultureInfo.InvariantCulture));
                        }
                    }
                    sql.Append(",");
                }
            }

            sql.Remove(sql.Length - 1, 1);
            sql.Append(")");
            long id = ExecuteNonQuery(LocalDbConnectionString, sql.ToString(), parameters.ToArray());
            // The model needs a property named exactly Id that accepts a long, because the rowid
            // is set as a long.
            t.GetType().GetProperty("Id").SetValue(t, id);
        }


        /// <summary>
        /// Relies on the reader exposing column names even when the table is empty; throws the
        /// query's error if the table does not exist.
        /// </summary>
        private List<string> QueryColumns(String tableName)
        {
            List<string> columns = new List<string>();

            string sql = $"select * from {tableName} ";
            // A select * with the reader closed right after reading the names, so no rows are
            // consumed.
            DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
            for (int i = 0; i < reader.FieldCount;i++)
            {
                columns.Add(reader.GetName(i));
            }
            reader.Close();
            return columns;
        }


        /// <summary>
        /// cmd is appended after select * from table, so it must be a clause such as where
        /// RecordEnd like '%/%'. Each row becomes a new T whose matching properties are parsed from
        /// the column's text. Properties of other types, such as double or bool, keep their default
        /// value.
        /// </summary>
        public List<T> QueryDatas<T>(String tableName, String cmd = null) where T:new()
        {
            List<T> ts = new List<T>();

            // Column names come from a separate query, so properties without a column are skipped
            // before the reader is indexed by name.
            List<string> columns = QueryColumns(tableName);

            string sql = $"select * from {tableName} ";
            if (cmd!=null)
            {
                sql += cmd;
            }
            DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
            while (reader.Read())
            {
                T t = new T();
                PropertyInfo[] propertyInfos = t.GetType().GetProperties();
                foreach (PropertyInfo p in propertyInfos)
                {
                    // A NULL column reads as empty text, so int.Parse("") throws and the catch
                    // leaves that property at its default. One bad value never drops the row.
                    try
                    {
                        if (!columns.Contains(p.Name))
                        {
                            continue;
                        }
                        if (p.PropertyType.Equals(typeof(Int64)))
                        {
                            p.SetValue(t, Int64.Parse(reader[p.Name].ToString()));
                        }
                        else if (p.PropertyType.Equals(typeof(UInt64)))
                        {
                            p.SetValue(t, UInt64.Parse(reader[p.Name].ToString()));
                        }
                        else if (p.PropertyType.Equals(typeof(string)))
                        {
                            p.SetValue(t, reader[p.Name].ToString());
                        }
                        else if (p.PropertyType.Equals(typeof(float)))
                        {
                            p.SetValue(t, float.Parse(reader[p.Name].ToString()));
                        }
                        else if (p.PropertyType.Equals(typeof(DateTime)) || p.PropertyType.Equals(typeof(DateTime?)))
                        {
                            // Empty text, as SaveData writes for a null nullable date, becomes
                            // null.
                            if (reader[p.Name].ToString().Length < 1)
                            {
                                p.SetValue(t, null);
                            }
                            else
                            {
                                // Parses with the current culture, which accepts the yyyy-MM-dd
                                // HH:mm:ss text written here.
                                p.SetValue(t, DateTime.Parse(reader[p.Name].ToString()));
                            }

                        }
                        else if (p.PropertyType.Equals(typeof(int)))
                        {
                            p.SetValue(t, int.Parse(reader[p.Name].ToString()));
                        }
                        else if (p.PropertyType.BaseType.Equals(typeof(Enum)))
                        {
                            p.SetValue(t, int.Parse(reader[p.Name].ToString()));
                        }
                    }
                    catch
                    {
                        continue;
                    }
                    
                }
                // The row is added even when some of its properties failed to parse.
                ts.Add(t);
            }
            
            reader.Close();

            return ts;

        }


        /// <summary>
        /// Deleting an Id that no row has changes nothing and does not throw.
        /// </summary>
        public void DeleteDataById(long id,String tableName)
        {
            string sql = $"delete from {tableName} where Id = {id}";
            ExecuteNonQuery(LocalDbConnectionString, sql);
        }

        public void UpdateDataById<T>(T t, string tableName)
        {
            StringBuilder command = new StringBuilder();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            command.Append(" UPDATE ");
            command.Append(tableName);
            command.Append(" SET ");
            PropertyInfo[] propertyInfos = t.GetType().GetProperties();
            int id = -1;
            List<string> columns = QueryColumns(tableName);
            foreach (PropertyInfo p in propertyInfos)
            {
                if (!p.Name.ToLower().Equals("id") && columns.Contains(p.Name))
                {
                    command.Append(p.Name);
                    command.Append("=");
                    if (p.PropertyType.Equals(typeof(string)))
                    {
                        command.Append("@" + p.Name);
                        parameters.Add(new SQLiteParameter("@" + p.Name, p.GetValue(t) ?? ""));
                    }
                    else if (p.PropertyType.Equals(typeof(DateTime)))
                    {
                        command.Append("'");
                        command.Append(((DateTime)p.GetValue(t)).ToString("yyyy-MM-dd HH:mm:ss"));
                        command.Append("'");
                    }
                    else if (p.PropertyType.Equals(typeof(DateTime?)))
                    {
                        DateTime? dt = p.GetValue(t) as DateTime?;
                        command.Append("'");
                        if (dt == null || !dt.HasValue)
                        {
                            command.Append(p.GetValue(t));
                        }
                        else
                        {
                            command.Append(dt.Value.ToString("yyyy-MM-dd HH:mm:ss"));
                        }
                        command.Append("'");
                    }
                    else if(p.PropertyType.BaseType.Equals(typeof(Enum)))
                    {
                        if(p.GetValue(t)==null)
                        {
                            command.Append(0);
                        }
                        else
                        {
                            command.Append((int)p.GetValue(t));
                        }
                    }
                    else
                    {
                        if(p.GetValue(t)==null)
                        {
                            command.Append(0);
                        }
                        else
                        {
                            command.Append(Convert.ToString(p.GetValue(t), CultureInfo.InvariantCulture));
                        }
                        
                    }
                    command.Append(",");
                }
                else if (p.Name.ToLower().Equals("id"))
                {
                    // The Id value is turned to text and parsed as an int.
                    id = int.Parse($"{p.GetValue(t)}");
                }
            }

            // Removes the comma after the last assignment.
            command.Remove(command.Length - 1, 1);
            command.Append(" where Id = ");
            command.Append(id);

            ExecuteNonQuery(LocalDbConnectionString, command.ToString(), parameters.ToArray());
        }


        /// <summary>
        /// Every recording's start time, newest first and with duplicates kept. The text sort works
        /// because of the stored date format.
        /// </summary>
        public List<DateTime> QueryRecordVideoStartDate()
        {
            List<DateTime> times = new List<DateTime>();
            string sql = $"select RecordStart from {TABLE_RECORDVIDEO} order by RecordStart desc";
            DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
            while(reader.Read())
            {
                times.Add(DateTime.Parse($"{reader["RecordStart"]}"));
            }
            reader.Close();
            return times;
        }

        /// <summary>
        /// The days clips were made on, newest first, each once, as "yyyy-MM-dd"; the clip list
        /// filters on ClipDate by these days.
        /// </summary>
        public List<String> QueryClipVideoStartDate()
        {
            List<String> times = new List<String>();
            string sql = $"select ClipDate from {TABLE_CLIPVIDEO} order by ClipDate desc ";
            DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
            while (reader.Read())
            {
                // Each stored date is reduced to its day, so several clips made on one day yield
                // one entry.
                string day = DateTime.Parse($"{reader["ClipDate"]}").ToString("yyyy-MM-dd");
                if (!times.Contains(day))
                {
                    times.Add(day);
                }
            }
            reader.Close();
            return times;
        }

        /// <summary>
        /// Same as the overload above, limited to one room.
        /// </summary>
        public List<DateTime> QueryRecordVideoStartDate(long roomId)
        {
            List<DateTime> times = new List<DateTime>();
            string sql = $"select RecordStart from {TABLE_RECORDVIDEO} where RoomId={roomId} order by RecordStart desc";
            DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
            while (reader.Read())
            {
                times.Add(DateTime.Parse($"{reader["RecordStart"]}"));
            }
            reader.Close();
            return times;
        }

        /// <summary>
        /// The inner query groups recordings by RoomId, PlatformId and RoomUrl, with a count and
        /// the latest RecordEnd. Joining back on that latest RecordEnd picks up that recording's
        /// Anchor and RoomTitle. cmd is inserted before GROUP BY, so it must be a WHERE clause on
        /// TABLE_RECORDVIDEO. If two recordings of one room share the same latest RecordEnd, that
        /// room yields two rows.
        /// </summary>
        public List<RecordRoom> QueryRecordRooms(string cmd = "")
        {
            List<RecordRoom> recordRooms = new List<RecordRoom>();
            string sql = $" select t0.*,t1.Anchor,t1.RoomTitle,t1.RecordEnd  from (\r\n                select RoomId,PlatformId,RoomUrl,count(1) VideoCount,max(RecordEnd) RecordEnd\r\n                from {TABLE_RECORDVIDEO} \r\n                {cmd} \r\n                group by RoomId,PlatformId,RoomUrl) t0, {TABLE_RECORDVIDEO} t1\r\n                where t0.RoomId=t1.RoomId and t0.PlatformId=t1.PlatformId and t0.RoomUrl=t1.RoomUrl and t0.RecordEnd=t1.RecordEnd\r\n                order by t1.RecordEnd desc";
            using (DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql))
            {
                while (reader.Read())
                {
                    RecordRoom r = new RecordRoom()
                    {
                        PlatformId = reader["PlatformId"].ToType<int>(0),
                        RoomId = reader["RoomId"].ToType<long>(0),
                        RoomTitle = reader["RoomTitle"].ToType<string>(null),
                        Anchor = reader["Anchor"].ToType<string>(null),
                        RoomUrl = reader["RoomUrl"].ToType<string>(null),
                        VideoCount = reader["VideoCount"].ToType<int>(0),
                        Time = reader["RecordEnd"].ToType<DateTime>(new DateTime())
                    };
                    recordRooms.Add(r);
                }
            }
            

            
            return recordRooms;
        }

        /// <summary>
        /// Reads names from an already open reader, so the joined result in QueryRecordVideos needs
        /// no second query.
        /// </summary>
        private List<string> QueryColumns(DbDataReader reader)
        {
            List<string> columns = new List<string>();
           
            for (int i = 0; i < reader.FieldCount; i++)
            {
                columns.Add(reader.GetName(i));
            }
            return columns;
        }

        /// <summary>
        /// Maps the row the reader is on, so the caller must have just had Read return true. Values
        /// are parsed and failures caught in the same way as in QueryDatas.
        /// </summary>
        private  T GetModel<T>(DbDataReader reader,List<String> columns) where T : new()
        {
            T t = new T();
            PropertyInfo[] propertyInfos = t.GetType().GetProperties();
            foreach (PropertyInfo p in propertyInfos)
            {
                try
                {
                    if (!columns.Contains(p.Name))
                    {
                        continue;
                    }
                    if (p.PropertyType.Equals(typeof(Int64)))
                    {
                        p.SetValue(t, Int64.Parse(reader[p.Name].ToString()));
                    }
                    else if (p.PropertyType.Equals(typeof(UInt64)))
                    {
                        p.SetValue(t, UInt64.Parse(reader[p.Name].ToString()));
                    }
                    else if (p.PropertyType.Equals(typeof(string)))
                    {
                        p.SetValue(t, reader[p.Name].ToString());
                    }
                    else if (p.PropertyType.Equals(typeof(float)))
                    {
                        p.SetValue(t, float.Parse(reader[p.Name].ToString()));
                    }
                    else if (p.PropertyType.Equals(typeof(DateTime)) || p.PropertyType.Equals(typeof(DateTime?)))
                    {
                        if (reader[p.Name].ToString().Length < 1)
                        {
                            p.SetValue(t, null);
                        }
                        else
                        {
                            p.SetValue(t, DateTime.Parse(reader[p.Name].ToString()));
                        }

                    }
                    else if (p.PropertyType.Equals(typeof(int)))
                    {
                        p.SetValue(t, int.Parse(reader[p.Name].ToString()));
                    }
                    else if (p.PropertyType.BaseType.Equals(typeof(Enum)))
                    {
                        p.SetValue(t, int.Parse(reader[p.Name].ToString()));
                    }
                }
                catch
                {
                    continue;
                }
            }
            return t;
        }

        public List<RecordVideo> QueryRecordVideos(string cmd = "")
        {
            List<RecordVideo> recordVideos = new List<RecordVideo>();
            // The left join keeps videos with no extension row. Their Memo and BarrageState come
            // back NULL, so Memo reads as empty text and BarrageState fails to parse and keeps its
            // default. cmd applies to the outer select, so it can filter or order on the extension
            // columns too.
            string sql = $" select * from ( select t1.*,t2.Memo,t2.BarrageState \r\n                from {TABLE_RECORDVIDEO} t1\r\n                left join {TABLE_RECORDVIDEO_EXT} t2 on t1.Id=t2.RecordVideoId )\r\n                {cmd}";
            using (DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql))
            {
                List<string> columns = QueryColumns(reader);
                while (reader.Read())
                {
                   recordVideos.Add(GetModel<RecordVideo>(reader,columns));
                }
            }
            return recordVideos;
        }

        /// <summary>
        /// Inserts an extension row when the video has none, with BarrageState 0, or else updates
        /// only its Memo. A null memo is stored as an empty string.
        /// </summary>
        public void ChangeMemo(long videoId, string memo)
        {
            string countSql = $"select count(1) from {TABLE_RECORDVIDEO_EXT} where RecordVideoId={videoId}";
            int count = ExecuteScalar(LocalDbConnectionString, countSql).ToType<int>(0);

            string sql = "";

            if (count == 0)
            {
                sql = $"insert into {TABLE_RECORDVIDEO_EXT} (RecordVideoId,Memo,BarrageState) values({videoId},@memo,0)";
            }
            else
            {
                sql = $"update {TABLE_RECORDVIDEO_EXT} set Memo=@memo where RecordVideoId={videoId}";   
            }
            Execute(LocalDbConnectionString, sql, new SQLiteParameter("@memo", memo ?? ""));
        }

        /// <summary>
        /// Same as ChangeMemo but for BarrageState. A new row gets an empty Memo.
        /// </summary>
        public void ChangeBState(long videoId,int state)
        {
            string countSql = $"select count(1) from {TABLE_RECORDVIDEO_EXT} where RecordVideoId={videoId}";
            int count = ExecuteScalar(LocalDbConnectionString, countSql).ToType<int>(0);

            string sql = "";

            if (count == 0)
            {
                sql = $"insert into {TABLE_RECORDVIDEO_EXT} (RecordVideoId,Memo,BarrageState) values({videoId},'',{state})";
            }
            else
            {
                sql = $"update {TABLE_RECORDVIDEO_EXT} set BarrageState={state} where RecordVideoId={videoId}";
            }
            Execute(LocalDbConnectionString, sql);
        }

        /// <summary>
        /// Every extension row with BarrageState 1 is set back to 0; rows with other states are
        /// left as they are.
        /// </summary>
        public void ErrorBState()
        {
            string sql = $"update {TABLE_RECORDVIDEO_EXT} set BarrageState=0 where BarrageState=1";
            Execute(LocalDbConnectionString, sql);
        }

        /// <summary>
        /// Returns the VERSION of the last config row read. A missing table, no rows or unparsable
        /// text all give 0, which UpdateTable treats as a database to build from scratch.
        /// </summary>
        private int QueryDBVersion()
        {
            int version = 0;
            try
            {
                String sql = $"SELECT * FROM {TABLE_CONFIG}";
                DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
                while (reader.Read())
                {
                    version = int.Parse($"{reader["VERSION"]}");
                }
                reader.Close();
            }catch(Exception e)
            {

            }
            return version;
            
        }

        /// <summary>
        /// Deserialises the UserInfo JSON of the last config row. A read or JSON error leaves the
        /// result null.
        /// </summary>
        public UserInfo QueryUserInfo()
        {
            UserInfo info =  null;
            try
            {
                String sql = $"SELECT * FROM {TABLE_CONFIG}";
                DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
                while (reader.Read())
                {
                    info = JsonConvert.DeserializeObject<UserInfo>($"{reader["UserInfo"]}");
                }
                reader.Close();
            }catch(Exception e)
            {

            }
            return info;

        }

        /// <summary>
        /// A null argument leaves that column unchanged; with both null the SET clause is empty and
        /// the statement throws.
        /// </summary>
        public void UpdateUser_RecPath(string user,string path)
        {
            StringBuilder command = new StringBuilder();
            List<SQLiteParameter> parameters = new List<SQLiteParameter>();
            command.Append($"UPDATE {TABLE_CONFIG} SET ");
            if(user!=null)
            {
                command.Append("UserInfo = @user,");
                parameters.Add(new SQLiteParameter("@user", user));
            }
            if(path!=null)
            {
                command.Append("RecPath = @path,");
                parameters.Add(new SQLiteParameter("@path", path));
            }
            // Removes the comma after the last assignment; with only user set the statement is
            // UPDATE TABLE_CONFIG SET UserInfo = @user. With no WHERE clause, every config row is
            // changed.
            command.Remove(command.Length - 1, 1);

            ExecuteNonQuery(LocalDbConnectionString, command.ToString(), parameters.ToArray());
        }

        /// <summary>
        /// Returns RecPath from the last config row, or a folder beside the executable when it is
        /// empty. If the query throws, the fallback is skipped and "" is returned.
        /// </summary>
        public string QueryRecPath()
        {
            String path = "";
            try
            {
                String sql = $"SELECT * FROM {TABLE_CONFIG}";
                DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
                while (reader.Read())
                {
                    path = $"{reader["RecPath"]}";
                }
                if(path.Length<1)
                {
                    path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "泡面番视频下载");
                }
                reader.Close();
            }
            catch (Exception e)
            {

            }
            return path;
        }

        public void UpdateDBVersion(int version)
        {
            // There is no WHERE clause, so every config row gets the new version.
            String sql = $"UPDATE {TABLE_CONFIG} SET VERSION = {version}";
            ExecuteNonQuery(LocalDbConnectionString, sql);
        }

        public void SaveTaskUrl(string url)
        {
            // A null url is stored as an empty string, which UNIQUE counts as one value like any
            // other.
            string sql = $"INSERT INTO {TABLE_TASK} (Url) VALUES (@url)";
            try
            {
                ExecuteNonQuery(LocalDbConnectionString, sql, new SQLiteParameter("@url", url ?? ""));
            }
            // A URL saved before stays saved once; the start saves every restored task again.
            catch (SQLiteException e) when (e.ResultCode == SQLiteErrorCode.Constraint)
            {
            }
        }


        public List<String> QueryTaskUrls()
        {
            List < String > urls = new List<string>();
            // There is no ORDER BY, so callers should not rely on the order of the URLs.
            String sql = $"SELECT * FROM {TABLE_TASK}";
            DbDataReader reader = ExecuteReader(LocalDbConnectionString, sql);
            while (reader.Read())
            {
                urls.Add($"{reader["Url"]}");
            }
            reader.Close();

            return urls;

        }

        public void DeleteTaskUrl(string url)
        {
            // Matches the whole URL, so a task whose URL contains this one stays.
            String sql = $"DELETE FROM {TABLE_TASK} WHERE Url = @url";
            ExecuteNonQuery(LocalDbConnectionString, sql, new SQLiteParameter("@url", url));
        }
    }


}
