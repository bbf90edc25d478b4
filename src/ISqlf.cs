/*
 * Declares a SQL Server data-access contract: connecting, running statements with or without a
 * caller's transaction, counting rows, reading results as scalars, readers, DataSets or
 * DataTables, calling procedures with parameters, and bulk inserting a DataTable.
 */
using System;
using System.Data;
using System.Data.SqlClient;

namespace DalvaTix
{
    interface ISqlf
    {
        bool Connect();
        bool ExecuteQuery(string sql);

        /// <summary>
        /// Because lTrn is passed by ref, an implementation can replace the caller's transaction.
        /// lRecordsAffected is passed by value, so no count comes back through it.
        /// </summary>
        bool ExecuteQuery(string lstr, ref SqlTransaction lTrn, long lRecordsAffected = 0);
        int RecordCount(string str, ref SqlTransaction lTrn);

        DataSet ExecuteProc(string CommText, System.Data.SqlClient.SqlParameter[] SqlParam);

        string GetDate(string str);

        string ExecuteScalar(string str);
        int RecordCount(string str);
        DataSet ExecuteCmd(string sql);

        SqlDataReader ExecuteDataReader(string Sql);

        // Executes the query and returns resulting data
        DataTable ExecuteDataTable(string sql);
        void SqlBulkInsert(DataTable ldt, string lTableName, string lStr);

        long FinancialYear(DateTime ldt);
        void DropTable(string ltableName);
    }
}
