/*
 * Creates the starting configuration rows for a newly registered account in MySQL, on a connection
 * the caller supplies and leaves open. One method writes a single `configurations` row for an
 * ordinary user. The other writes a `corporate_configurations` row and then a `configurations` row
 * for a corporate account. Both report failure as a false result plus a message in the ref string,
 * never by throwing.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using QuatefenShareCommon;
using KSecure;
using System.Security.Cryptography;
using MySql.Data.MySqlClient;
using LordaVel;
using System.Net.Mail;
using System.Web.Script.Serialization;
using KHelperFunctions;


namespace LordaVel
{
    public class KConfiguration
    {
        /// <summary>
        /// Returns true only when the insert reports exactly one affected row. Any exception is
        /// logged and its message returned in strError.
        /// </summary>
        public static bool fnUserCreateConfiguration(ref string strError, string strUserMasterID, MySqlConnection connection)
        {
            bool bResult = false;
            // strError is cleared first, so callers can treat an empty string as "no error" after
            // a successful call.
            strError = "";
            MySqlCommand mysqlCommand = null;

            try
            {

                string strQuery = "INSERT INTO `configurations` ";
                strQuery += "( \n";
                strQuery += "`user_master_id`,\n";
                strQuery += "`created`,\n";
                strQuery += "`modified`, \n";
                strQuery += "`deleted`) ";
                strQuery += " VALUES ";
                strQuery += "( \n";
                // The user id goes in as a bound parameter. The timestamps and the deleted flag
                // are literal SQL, so both timestamps come from the database clock.
                strQuery = strQuery + "@user_master_id,\n";

                strQuery = strQuery + "now(),\n";
                strQuery = strQuery + "now(),\n";
                strQuery = strQuery + "false); ";
                mysqlCommand = new MySqlCommand(strQuery, connection);
                mysqlCommand.Parameters.AddWithValue("@user_master_id", strUserMasterID);
                // An insert that runs but affects zero rows leaves bResult false while strError
                // stays empty.
                if (mysqlCommand.ExecuteNonQuery() == 1)
                {
                    bResult = true;
                }
            }

            catch (System.Exception ex)
            {
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "");
                strError = ex.Message;
                bResult = false;
            }


            return bResult;
        }




        /// <summary>
        /// Runs two inserts one after the other on the same connection. Nothing here wraps them in
        /// a transaction, so if the second insert throws, the `corporate_configurations` row from
        /// the first stays in place.
        /// </summary>
        public static bool fnCorporateCreateConfiguration(ref string strError, string strUserMasterID, MySqlConnection connection)
        {
            bool bResult = false;
            strError = "";
            MySqlCommand mysqlCommand = null;


            try
            {
                string strQuery = "INSERT INTO `corporate_configurations` ";
                strQuery += "( \n";
                strQuery += "`user_master_id`,\n";
                strQuery += "`group_filter`, \n";

                strQuery += "`created`, \n";
                strQuery += "`modified`, \n";


                strQuery += "`deleted`) ";
                strQuery += " VALUES ";
                strQuery += "( \n";
                strQuery = strQuery + "@user_master_id,\n";
                // The group filter starts as the literal '*' for every new corporate account.
                strQuery += "'*',";
                
                strQuery = strQuery + "now(),\n";
                strQuery = strQuery + "now(),\n";
                strQuery = strQuery + "false); ";
                mysqlCommand = new MySqlCommand(strQuery, connection);
                mysqlCommand.Parameters.AddWithValue("@user_master_id", strUserMasterID);
                // The affected-row count is not checked here or after the second insert. Only an
                // exception turns the result false.
                mysqlCommand.ExecuteNonQuery();

                strQuery = "INSERT INTO `configurations` ";
                strQuery += "( \n";
                strQuery += "`user_master_id`,\n";


                strQuery += "`created`,\n";
                strQuery += "`modified`, \n";
                strQuery += "`user_group`,";
                strQuery += "`deleted`)";
                strQuery += " VALUES ";
                strQuery += "( \n";
                strQuery = strQuery + "@user_master_id,\n";
                strQuery = strQuery + "now(),\n";
                strQuery = strQuery + "now(),\n";
                // The corporate owner's own configuration row is placed in the group 'DEFAULT
                // GROUP'.
                strQuery = strQuery + "'DEFAULT GROUP',";
                strQuery = strQuery + "false); ";
                mysqlCommand = new MySqlCommand(strQuery, connection);
                mysqlCommand.Parameters.AddWithValue("@user_master_id", strUserMasterID);
                mysqlCommand.ExecuteNonQuery();
                // Reached only when neither insert threw.
                bResult = true;
            }
            catch (System.Exception ex)
            {

                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "");
                strError = ex.Message;
            }
            return bResult;
        }
    }
}
