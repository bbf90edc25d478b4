using System;
using System.Data;
using System.Linq;

namespace DalvaTix
{
   /// <summary>
   /// Extension helpers for DataTables, substrings and financial-year dates.
   /// </summary>
   public static class stringTxt
    {
       /// <summary>
       /// Rewrites every cell of every string column with its string form; a DBNull value becomes
       /// "" because DBNull.ToString() returns an empty string. Other columns keep their values.
       /// Changes the table in place and returns the same instance.
       /// </summary>
       public static DataTable ConvertNullToString(this DataTable dt)
		{
		    var stringColumns = dt.Columns.Cast<DataColumn>().Where(x => x.DataType == typeof(string)).Select(x => x.ColumnName).ToList();
		    foreach (DataRow row in dt.Rows)
		    {
		        foreach (var col in stringColumns)
		            row[col] = row[col]==null ? "" : row[col].ToString();
		    }

		    return dt;
		}
       /// <summary>
       /// A null input is treated as "". Example: "abcdef".Truncate(4) gives "abcd"; strings no
       /// longer than maxLength come back unchanged.
       /// </summary>
       public static string Truncate(this string str, int maxLength)
       {
           str = str ?? string.Empty;

           return str.Length <= maxLength ? str : str.Substring(0, maxLength);
       }
       /// <summary>
       /// Takes the last length characters, or the whole string if it is shorter. Example:
       /// "abcdef".Right(2) gives "ef"; "ab".Right(5) gives "ab".
       /// </summary>
       public static string Right(this string str, int length)
       {
           str = str ?? string.Empty;
           return str.Substring(str.Length - Math.Min(str.Length, length));
       }
       /// <summary>
       /// Takes the first length characters, or the whole string if it is shorter.
       /// </summary>
       public static string Left(this string str, int length)
       {
           str = str ?? string.Empty;

           return str.Substring(0, Math.Min(length, str.Length));
       }
       /// <summary>
       /// If startIndex is past the end, this falls back to the leading characters instead of
       /// throwing. Example: "abcdef".Mid(1,3) gives "bcd"; "abc".Mid(5,2) gives "ab".
       /// </summary>
       public static string Mid(this string str, int startIndex, int length)
       {
           str = str ?? string.Empty;

           return startIndex > str.Length ? str.Substring(0, Math.Min(length, str.Length)) : str.Substring(startIndex, Math.Min(length, str.Length - startIndex));
       }
       /// <summary>
       /// Returns the text strictly between the first strStart and the next strEnd after it, with
       /// both markers excluded. Example: "x[ab]y".Mid("[", "]") gives "ab". If either marker is
       /// absent, or no end marker follows the start, the result is "".
       /// </summary>
       public static string Mid(this string strSource, string strStart, string strEnd)
       {
           if (strSource.Contains(strStart) && strSource.Contains(strEnd))
           {
               var startIndex = strSource.IndexOf(strStart, 0) + strStart.Length;
               var endIndex = strSource.IndexOf(strEnd, startIndex);

               return endIndex < 0 ? "" : strSource.Substring(startIndex, endIndex - startIndex);
           }

           return "";
       }
       /// <summary>
       /// Unlike Mid, the start marker is kept in the result. If only one marker is present, or
       /// no end marker follows the start, the result runs from that marker to the end of the
       /// string. Example: "x[ab]y".Between("[", "]") gives "[ab".
       /// </summary>
       public static string Between(this string strSource, string strStart, string strEnd)
       {
           strSource = strSource ?? string.Empty;

           if (strSource.Contains(strStart) && strSource.Contains(strEnd))
           {
               var startIndex = strSource.IndexOf(strStart);
               var endIndex = strSource.IndexOf(strEnd, startIndex);

               return endIndex < 0 ? strSource.Substring(startIndex) : strSource.Substring(startIndex, endIndex - startIndex);
           }
           else if (strSource.Contains(strStart))
           {
               return strSource.Substring(strSource.IndexOf(strStart));
           }
           else if (strSource.Contains(strEnd))
           {
               return strSource.Substring(strSource.IndexOf(strEnd));
           }

           return "";
       }
       /// <summary>
       /// The financial year starts in April, so January to March belong to the previous year.
       /// Example: 15 Mar 2024 gives 2023 and 1 Apr 2024 gives 2024.
       /// </summary>
       public static int GetFinancialYearStartYear(DateTime date)
       {
           var startMonth = 4;
           if (date.Month < startMonth || (date.Month == startMonth && date.Day < 1))
           {
               return date.Year - 1;
           }

           return date.Year;
       }
   }
}
