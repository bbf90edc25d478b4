/*
 * Provides SQL Server data access for the program through lObj.con, a connection held on lObj that
 * all instances of this class share. Each method calls Connect when that connection is closed;
 * Connect builds the connection string from lObj's server, database and user settings and opens
 * it. Methods that load DataSets or DataTables, and ExecuteQuery without a transaction, close the
 * connection afterwards. Transactional, scalar, count and reader calls leave it open.
 * SqlBulkInsert reads the target's column layout first and copies only the columns found there.
 */
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;

namespace DalvaTix
{
    public class Sqlf : ISqlf
    {
        
        /// <summary>
        /// Replaced on every Connect call and used only in Connect, for the server-name check and
        /// for logging a failed open.
        /// </summary>
        private ILib lib;
        public bool Connect()
        {
            lib = new Lib();
            try
            {
                lib.CheckServerName();
                // MultipleActiveResultSets lets a reader from ExecuteDataReader stay open while
                // other commands run on this same shared connection.
                lObj.con.ConnectionString = "Data Source= " + lObj.gServerName + ";Initial Catalog= " + lObj.gDBaseName +
                     
                    ";Persist Security Info=True;User ID=" + lObj.gServerUserID + ";password = " + lObj.gServerUserPWD + ";MultipleActiveResultSets=True";
                if (lObj.con.State == ConnectionState.Closed)
                    lObj.con.Open();
                return true;
            }
            catch (SqlException ex)
            {
                // Only SqlException is caught: it is logged, the connection is closed if it
                // opened, and false is returned. Other exceptions go to the caller.
                lib.WriteErroLog(ex);
                if (lObj.con.State == ConnectionState.Open)
                    lObj.con.Close();
                return false;
            }
        }
        /// <summary>
        /// Closes the shared connection after the statement, so the next call reopens it via
        /// Connect. Returns true whenever ExecuteNonQuery does not throw, regardless of rows
        /// affected.
        /// </summary>
        public bool ExecuteQuery(string sql)
        {
            if (lObj.con.State == ConnectionState.Closed)
                Connect();

            using (SqlCommand com = new SqlCommand(sql, lObj.con))
            {
                com.CommandTimeout = 1000;
                com.ExecuteNonQuery();
                com.Dispose();
                lObj.con.Close();
                return true;
            }
        }

        /// <summary>
        /// Does not close the connection, because lTrn is tied to it and closing would end the
        /// transaction. Returns true only when at least one row changed. lRecordsAffected is a
        /// value parameter, so the caller never receives the count.
        /// </summary>
        public bool ExecuteQuery(string lstr, ref SqlTransaction lTrn, long lRecordsAffected=0)
        {
            bool returnvalue = false;
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand cmd = new SqlCommand(lstr, lObj.con, lTrn))
            {
                cmd.CommandTimeout = 1000;
                lRecordsAffected = cmd.ExecuteNonQuery();
                returnvalue = lRecordsAffected > 0;
            }

            
            return returnvalue;
        }
        /// <summary>
        /// The first cell must be a non-null SQL int, as from SELECT COUNT(*). No rows, NULL or a
        /// bigint make the unboxing cast throw. The connection stays open for the transaction.
        /// </summary>
        public int RecordCount(string str,ref SqlTransaction lTrn)
        {
            int value = 0;
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand com = new SqlCommand(str, lObj.con, lTrn))
            {
                com.CommandTimeout = 200;
                value = (int)com.ExecuteScalar();
            }
            return value;
        }
        /// <summary>
        /// Executes a stored procedure with the default timeout, with one DataTable per result set,
        /// e.g. two SELECTs fill Tables[0] and Tables[1]. Then it closes the connection.
        /// </summary>
        public DataSet ExecuteProc(string CommText, SqlParameter[] SqlParam)
        {
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand cmd = new SqlCommand())
            {
                cmd.Connection = lObj.con;
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.CommandText = CommText;
                cmd.Parameters.AddRange(SqlParam);
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataSet ds = new DataSet();
                ds.Clear();
                da.Fill(ds);
                lObj.con.Close();
                return ds;

            }

        }
        /// <summary>
        /// Formats the first cell as dd-MMM-yyyy, e.g. 2024-03-05 becomes "05-Mar-2024" under an
        /// English culture. Parsing goes through the value's string form and the current culture.
        /// No rows or NULL give "". The connection stays open.
        /// </summary>
        public string GetDate(string str)
        {
            var value = "";
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand com = new SqlCommand(str, lObj.con))
            {
                com.CommandTimeout = 200;
                var a = com.ExecuteScalar();
                value = (a == null || a == DBNull.Value ? "" : DateTime.Parse(a.ToString()).ToString("dd-MMM-yyyy"));
            }
            return value ?? "";
        }
        /// <summary>
        /// Expects a string in the first cell. No rows gives null, converted to "" by the final ??.
        /// NULL gives "", and any non-string throws on the cast. The connection stays open.
        /// </summary>
        public string ExecuteScalar(string str)
        {
            string value = "";
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand com = new SqlCommand(str, lObj.con))
            {
                com.CommandTimeout = 200;
                var a = com.ExecuteScalar();
                value = a == DBNull.Value ? "" : (string)a;
            }
            return value ?? "";
        }
        /// <summary>
        /// Same int-cast rule as the transactional overload, without a transaction; the connection
        /// is left open.
        /// </summary>
        public int RecordCount(string str)
        {
            int value = 0;
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand com = new SqlCommand(str, lObj.con))
            {
                com.CommandTimeout = 200;
                value = (int)com.ExecuteScalar();
            }
            return value;
        }

        /// <summary>
        /// Runs text SQL with the default timeout, returns one table per result set, and closes the
        /// connection.
        /// </summary>
        public DataSet ExecuteCmd(string sql)
        {
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand cmd = new SqlCommand(sql, lObj.con))
            {
                cmd.CommandType = CommandType.Text;
                using (SqlDataAdapter da = new SqlDataAdapter(cmd))
                {
                    DataSet ds = new DataSet();
                    ds.Clear();
                    da.Fill(ds);
                    lObj.con.Close();
                    return ds;

                }
            }
        }

        /// <summary>
        /// Hands back an open reader and leaves the shared connection open; the caller must close
        /// the reader. Disposing the command when the using block ends does not close it.
        /// </summary>
        public SqlDataReader ExecuteDataReader(string Sql)
        {
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand cmd = new SqlCommand(Sql, lObj.con))
            {
                cmd.CommandTimeout = 200;
                return cmd.ExecuteReader();
            }
        }

        /// <summary>
        /// Reads only the first result set into one DataTable, with a 1000-second timeout, and
        /// closes the connection.
        /// </summary>
        public DataTable ExecuteDataTable(string sql)
        {
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlCommand cmd = new SqlCommand(sql, lObj.con))
            {
                cmd.CommandTimeout = 1000;
                SqlDataAdapter da = new SqlDataAdapter(cmd);
                DataTable dt = new DataTable();
                da.Fill(dt);
                lObj.con.Close();
                return dt;
            }
        }

        /// <summary>
        /// lStr serves only to discover the server's columns. Example: ldt with Id, Name and Temp
        /// against a result with Id and Name maps Id→Id and Name→Name, and Temp is not sent.
        /// </summary>
        public void SqlBulkInsert(DataTable ldt, string lTableName, string lStr)
        {
            DataTable ldtServer = ExecuteDataTable(lStr);

            // ExecuteDataTable closed the connection, so it is reopened for the bulk copy and
            // stays open after it.
            if (lObj.con.State == ConnectionState.Closed)
                Connect();
            using (SqlBulkCopy sqlBC = new SqlBulkCopy(lObj.con))
            {
                string lvarCol;
                for (int i = 0; i <= ldt.Columns.Count - 1; i++)
                {
                    lvarCol = ldt.Columns[i].ToString();
                    if (ldtServer.Columns.Contains(lvarCol))
                    {
                         int myIndex = ldtServer.Columns.IndexOf(lvarCol);
                        var strCol = ldtServer.Columns[myIndex].ToString();
                        // The server's column name is used for both source and destination. With
                        // no matches, no mappings exist and SqlBulkCopy maps by ordinal position.
                        sqlBC.ColumnMappings.Add(strCol, strCol);
                    }
                }
                sqlBC.DestinationTableName = lTableName;
                sqlBC.WriteToServer(ldt);
            }

        }

        /// <summary>
        /// Errors, such as dropping a table that does not exist, are swallowed. On success
        /// ExecuteQuery closes the connection.
        /// </summary>
        public void DropTable(string ltableName)
        {
            try
            {
                ExecuteQuery("drop table " + ltableName + "");
            }
            catch
            {
            }
        }

        /// <summary>
        /// Uses an April-to-March financial year: 31 Mar 2024 gives 2023, and 1 Apr 2024 gives
        /// 2024.
        /// </summary>
        public long FinancialYear(DateTime mDate)
        {
            int myear = mDate.Year;
            int mMonth = mDate.Month;
            if (mMonth < 4)
                myear = myear - 1;
            return myear;
        }

        
       
    }
}
