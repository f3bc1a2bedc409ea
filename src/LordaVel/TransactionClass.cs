/*
 * Keeps an in-memory undo log for changes made over a MySQL connection and replays it in reverse
 * on request. Each recorded change is either a row to delete by table, key column and numeric key,
 * or a ready-made reverse statement, such as the UPDATE that fnGetRollBackQuery builds from a row
 * read before it changed. Callers record each change after making it; Commit only forgets the log,
 * while Rollback runs the undo steps newest first and throws if any could not be undone.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using KHelperFunctions;

using MySql.Data.MySqlClient;

namespace LordaVel
{
    /// <summary>
    /// An empty strReverseQuery selects delete-by-key mode and a non-empty one selects
    /// reverse-query mode; Rollback branches on exactly this.
    /// </summary>
    public class TransactionDetails
    {
        public String strTableName { get; set; }
        public String strPrimaryFieldName { get; set; }
        public long nPrimaryKeyValue { get; set; }
        public String strReverseQuery { get; set; }
        public TransactionDetails(String _strTableName, String _strPrimaryFieldName, long _nPrimaryKeyValue)
        {
            strTableName = _strTableName;
            strPrimaryFieldName = _strPrimaryFieldName;
            nPrimaryKeyValue = _nPrimaryKeyValue;
            strReverseQuery = "";
        }

        /// <summary>
        /// In reverse-query mode, the empty names and the -1 key are not read by Rollback.
        /// </summary>
        public TransactionDetails(String _strReverseQuery)
        {
            strTableName = "";
            strPrimaryFieldName = "";
            nPrimaryKeyValue = -1;
            strReverseQuery = _strReverseQuery;
        }
    }
    /// <summary>
    /// No database transaction is opened; every recorded change is already written, and undoing it
    /// depends on the statements this log replays.
    /// </summary>
    public class Transactions
    {
        private List<TransactionDetails> lstTransactions { get; set; }

        /// <summary>
        /// The connection must still be open when Rollback runs, since every undo statement
        /// executes on it.
        /// </summary>
        private MySqlConnection connection { get; set; }
        
        public Transactions(MySqlConnection _connection)
        {
            connection = _connection;
            lstTransactions = new List<TransactionDetails>();
        }

        public void fnAddTransaction(String _strTableName, String _strPrimaryFieldName, long _nPrimaryKeyValue)
        {
            TransactionDetails td = new TransactionDetails(_strTableName, _strPrimaryFieldName, _nPrimaryKeyValue);
            lstTransactions.Add(td);
        }

        public void fnAddTransaction(String _strReverseQuery)
        {
            TransactionDetails td = new TransactionDetails( _strReverseQuery);
            lstTransactions.Add(td);
        }

        /// <summary>
        /// The database is not touched; after Commit a Rollback finds nothing to undo.
        /// </summary>
        public void Commit()
        {
            lstTransactions.Clear();
            lstTransactions = new List<TransactionDetails>();
        }


        public void Rollback()
        {
            try
            {
                // Newest entries are undone first, so later changes are reversed before the
                // earlier ones they may build on. Walking from the end also means RemoveAt leaves
                // the indices still to visit unchanged.
                for (int nIndex = lstTransactions.Count-1; nIndex >= 0; nIndex--)
                {
                    try
                    {
                        TransactionDetails td = lstTransactions[nIndex];
                        if (String.IsNullOrEmpty(td.strReverseQuery))
                        {
                            // The table and key column names are placed into the SQL text as
                            // recorded; only the key value is passed as a parameter.
                            String strQuery = "DELETE FROM " + td.strTableName + " WHERE " + td.strPrimaryFieldName + "=@primaryFieldValue";
                            MySqlCommand command = new MySqlCommand(strQuery, connection);
                            command.Parameters.Add("@primaryFieldValue", MySqlDbType.Int64).Value = td.nPrimaryKeyValue;
                            command.ExecuteNonQuery();
                        }
                        else
                        {
                            // A reverse query is executed as stored, without parameters.
                            MySqlCommand command = new MySqlCommand(td.strReverseQuery, connection);                            
                            command.ExecuteNonQuery();
                        }
                        // Only undone entries are removed. A failed entry is logged and kept, so a
                        // later Rollback tries it again; this one throws once the walk is done.
                        lstTransactions.RemoveAt(nIndex);
                    }
                    catch (Exception ex)
                    {
                        KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
                    }

                }
            }
            catch (Exception ex)
            {
                // Failures outside a single entry are logged here; the count check below still
                // reports any entries left undone.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
            }
            if (lstTransactions.Count > 0)
            {
                throw new Exception("Rollback could not undo " + lstTransactions.Count + " recorded changes");
            }
        }

        /// <summary>
        /// Builds an UPDATE that restores the reader's current row, so the reader must already be
        /// positioned on the row as it was before the change. Key "id" with value "5" and columns
        /// id, name "O'Neil", note NULL gives: UPDATE t SET `name`='O\'Neil',`note`=null WHERE
        /// `id`='5'.
        /// </summary>
        internal static String fnGetRollBackQuery(MySqlDataReader reader, String strTableName,String strPrimaryKey, String strPrimaryKeyValue)
        {
            String strQry = "UPDATE " + strTableName + " SET ";
            try
            {


                for (int nIndex = 0; nIndex < reader.FieldCount; nIndex++)
                {
                    String strColumnName = reader.GetName(nIndex);
                    // The key column is matched case-insensitively and left out of the SET list.
                    if (!strColumnName.Equals(strPrimaryKey, StringComparison.InvariantCultureIgnoreCase))
                    {
                        if (!DBNull.Value.Equals(reader.GetValue(nIndex)))
                        {
                            // DATETIME, DATE and TIMESTAMP values are written in MySQL literal
                            // form, yyyy-MM-dd HH:mm:ss.
                            if (reader.GetValue(nIndex) is DateTime)
                            {
                                DateTime dt = KHelper.fnConvertToDateTimeAsDateTime(reader[nIndex].ToString());
                                strQry += "`" + strColumnName + "`='" + dt.ToString("yyyy-MM-dd HH:mm:ss") + "'";
                            }                            
                            else if (reader.GetDataTypeName(nIndex).Equals("TINYINT", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // TINYINT values are written unquoted, as the reader's value
                                // prints.
                                strQry += "`" + strColumnName + "`=" + reader.GetValue(nIndex);
                            }
                            else
                            {                                
                                // Every other non-null value is written as escaped, quoted text.
                                strQry += "`" + strColumnName + "`='" + MySqlHelper.EscapeString(reader.GetValue(nIndex).ToString()) + "'";                                
                            }

                        }
                        else
                        {
                            strQry += "`" + strColumnName + "`=null";
                        }
                        if (nIndex != reader.FieldCount - 1)
                        {
                            strQry += ",";
                        }
                    }
                }
                // A key read as the last column leaves a comma behind, which goes. The key value
                // is quoted and escaped, and a null key becomes ''.
                strQry = strQry.TrimEnd(',');
                strQry += " WHERE `" + strPrimaryKey + "`='" + MySqlHelper.EscapeString(strPrimaryKeyValue ?? "") + "'";
                
            }
            catch (Exception ex)
            {
                // On an exception the error is logged and the partly built query is returned as it
                // stands.
                KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", MethodBase.GetCurrentMethod().ToString(), ex, "");
            }
            return strQry;
        }
    }
}
