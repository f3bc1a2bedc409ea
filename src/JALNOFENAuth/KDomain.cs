/*
 * Serves three client commands on the domain_keys table: listing a user's domains, changing their
 * status and mode, and returning their current and earlier decryption keys. fnExecuteCommand picks
 * the handler from the upper-cased command name and passes on the raw XML parameters; only the
 * list command has its token pulled out before the call. Each handler reads the quatefendb
 * connection string and turns the token into a user id before it queries anything. The key lookup
 * calls fnGetOldKeysForDomain once per key row, which opens a further connection while the outer
 * reader is still open. Exceptions go to the caller unchanged.
 */
using System;

using KHelperFunctions;
using LordaVel;
using System.Xml;
using System.Xml.Serialization;

using MySql.Data;
using MySql.Data.MySqlClient;
using System.Security.Cryptography;

namespace JALNOFENAuth
{
    /// <summary>
    /// Every entry point opens its own connection, works only on the user id returned for the
    /// session token, and returns a jalnofen reply envelope.
    /// </summary>
    public class KDomain
        //  ============================ Domain Functions ========================
    {
        /// <summary>
        /// Upper-casing makes the match case-insensitive, so get_domain_list is accepted too; a
        /// null command throws before any handler runs. An unknown name gives a false envelope
        /// rather than an exception.
        /// </summary>
        public string fnExecuteCommand(string strCommand, string strXMLParameters)
            //  Executes the command sent in by the client
        {
            string strReturn = "";

            try
            {
                XmlDocument myDoc = new XmlDocument();

                switch (strCommand.ToUpper())
                {
                    case "GET_DOMAIN_LIST":
                        myDoc.LoadXml(strXMLParameters);
                        // If the parameters have no strtoken element, the indexer returns null and
                        // reading InnerText throws a NullReferenceException, which the catch
                        // rethrows.
                        string strToken = myDoc.GetElementsByTagName("strtoken")[0].InnerText;
                        strReturn = JALNOFEN_get_domain_list(strToken);
                        break;
                    case "SET_DOMAIN_STATUS_AND_MODE":
                        strReturn = JALNOFEN_set_domain_status_and_mode(strXMLParameters);
                        break;
                    case "GET_DECRYPTION_KEY_FOR_DOMAIN":
                        strReturn = JALNOFEN_get_decryption_key(strXMLParameters);
                        break;
                    default: // Unknown Command
                        strReturn = KHelper.fnGenerateReturnXML("jalnofen", "false", "Command not recognised.", "");
                        break;
                }
            }
            catch (System.Exception)
            {
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }

            return strReturn;
        }


        /// <summary>
        /// Builds a domains element for the token's user, in which each undeleted row becomes one
        /// fnGetXml("domain") block holding name, status, mode, validfrom, validto and
        /// licensedusers. With no matching rows the reply is still a success, with an empty domains
        /// element.
        /// </summary>
        private string JALNOFEN_get_domain_list(string strToken)
        {
            string strReturn = "";
            KParameterXmlGenerator myParamGenerator;

            MySqlConnection oConnection = null;
            MySqlCommand oCommand = null;
            MySqlDataReader oDataReader = null;
            // -1 is the value that every token check in this class treats as an invalid token.
            long lUserid = -1;

            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                oConnection = KSupportFunctions.fnMySqlConnection(strConnectionString);
                oConnection.Open();
                // The token check runs on the same open connection before any domain data is read,
                // so an invalid token never reaches the query.
                lUserid = KSupportFunctions.fnCheckTokenValidity(strToken, oConnection);
                if (lUserid != -1)
                {                    
                    string strSelectCommand;
                    strSelectCommand = "SELECT * FROM domain_keys " + 
                                        " WHERE deleted=false AND user_id=@user_id";
                    oCommand = new MySqlCommand(strSelectCommand, oConnection);
                    // The user id is bound as a parameter, so the query only returns rows owned by
                    // the token's user.
                    oCommand.Parameters.AddWithValue("@user_id", lUserid);
                    oDataReader = oCommand.ExecuteReader();
                    string strDomains = "<domains>";
                    while (oDataReader.Read())
                    {
                        myParamGenerator = new KParameterXmlGenerator();

                        // DBNull columns are written as empty strings, so every domain entry
                        // carries all six fields in the same order.
                        if (!System.DBNull.Value.Equals(oDataReader["domain"]))
                        {
                            myParamGenerator.fnAddParameter("name",
                                oDataReader["domain"].ToString(),
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("name", "",
                                true);
                        }
                        if (!System.DBNull.Value.Equals(oDataReader["status"]))
                        {
                            myParamGenerator.fnAddParameter("status",
                                oDataReader["status"].ToString(),
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("status", "",
                                true);
                        }
                        if (!System.DBNull.Value.Equals(oDataReader["mode"]))
                        {
                            myParamGenerator.fnAddParameter("mode",
                                oDataReader["mode"].ToString(),
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("mode", "",
                                true);
                        }
                        if (!System.DBNull.Value.Equals(oDataReader["validfrom"]))
                        {
                            DateTime dtDate = new DateTime();
                            string strDate = oDataReader["validfrom"].ToString();
                            // A value that parses as a date is rewritten as yyyy-MM-dd HH:mm:ss;
                            // otherwise the raw ToString text is sent unchanged. No format
                            // provider is given, so the parse uses the current culture.
                            if (DateTime.TryParse(strDate, out dtDate))
                            {
                                strDate = dtDate.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            myParamGenerator.fnAddParameter("validfrom",
                                strDate,
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("validfrom", "",
                                true);
                        }
                        // validto goes through the same parse-and-reformat step as validfrom.
                        if (!System.DBNull.Value.Equals(oDataReader["validto"]))
                        {
                            DateTime dtDate = new DateTime();
                            string strDate = oDataReader["validto"].ToString();
                            if (DateTime.TryParse(strDate, out dtDate))
                            {
                                strDate = dtDate.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            myParamGenerator.fnAddParameter("validto", strDate,
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("validto", "",
                                true);
                        }
                        if (!System.DBNull.Value.Equals(oDataReader["licensedusers"]))
                        {
                            myParamGenerator.fnAddParameter("licensedusers",
                                oDataReader["licensedusers"].ToString(),
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("licensedusers", "",
                                true);
                        }
                        // Blocks are concatenated in the order the reader returns them, and the
                        // query has no ORDER BY.
                        strDomains += myParamGenerator.fnGetXml("domain");
                    }
                    strDomains += "</domains>";
                    strReturn = KHelper.fnGenerateReturnXML("jalnofen",  
                        "true", "ok", strDomains);
                }
                else
                {
                    // An invalid token gives a false envelope with ERROR_TOKEN_NOT_VALID in the
                    // data slot instead of an exception.
                    strReturn = KHelper.fnGenerateReturnXML("jalnofen",  "false", "Token is invalid",
                        KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }
            }
            catch (System.Exception )
            {
                throw;
            }
            finally
            {
                // The null checks cover a failure that happens before the reader or the connection
                // exists, such as an error while opening.
                if (oDataReader != null)
                {
                    oDataReader.Close();
                    oDataReader = null;
                }
                if (oConnection != null)
                {
                    oConnection.Close();
                }
            }
            return strReturn;
        }

        /// <summary>
        /// Applies a status and a mode to each domain element in the parameters inside one
        /// transaction, so the batch is all or nothing: the first domain that matches no row stops
        /// the loop, and every earlier update is rolled back. A request with no domain elements
        /// updates nothing and still reports success.
        /// </summary>
        private string JALNOFEN_set_domain_status_and_mode(string strXMLParameters)
        {
            string strReturn = "";

            MySqlConnection oConnection = null;
            MySqlTransaction oMySQLTransaction = null;
            MySqlCommand oUpdateCommand = null;
            MySqlDataReader oDataReader = null;
            try
            {
                // extract the token, validate it and extract the userid.
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                oConnection = KSupportFunctions.fnMySqlConnection(strConnectionString);
                oConnection.Open();
                // The transaction starts before the token check, so both the invalid-token branch
                // and the finally block have to end it.
                oMySQLTransaction = oConnection.BeginTransaction();
                XmlDocument myDoc = new XmlDocument();
                myDoc.LoadXml(strXMLParameters);
                // The //strtoken path finds the token at any depth; if it is absent,
                // SelectSingleNode returns null and InnerText throws.
                string strToken = myDoc.SelectSingleNode("//strtoken").InnerText;
                long lUserid = KSupportFunctions.fnCheckTokenValidity(strToken, oConnection);
                if (lUserid != -1)
                {
                    XmlNodeList nodedomains;
                    // Each domain node needs name, status and mode children; a missing one throws,
                    // and the finally block rolls back every update made so far.
                    nodedomains = myDoc.SelectNodes("//domain");
                    foreach (XmlNode node in nodedomains)
                    {
                        string strName, strStatus, strMode;
                        strName = node.SelectSingleNode("name").InnerText;
                        strStatus = node.SelectSingleNode("status").InnerText;
                        strMode = node.SelectSingleNode("mode").InnerText;
                        // modified is taken from the database's UTC clock, and the deleted and
                        // user_id conditions confine the update to the caller's own undeleted
                        // rows.
                        string strUpdateCommand =  "UPDATE domain_keys set modified=UTC_TIMESTAMP, status=@status" +
                            ", mode=@mode" +
                            " WHERE deleted=false and domain=@domain" +
                            " AND user_id=@user_id";

                        oUpdateCommand = new MySqlCommand(strUpdateCommand, oConnection);
                        oUpdateCommand.Parameters.AddWithValue("@status", strStatus);
                        oUpdateCommand.Parameters.AddWithValue("@mode", strMode);
                        oUpdateCommand.Parameters.AddWithValue("@domain", strName);
                        oUpdateCommand.Parameters.AddWithValue("@user_id", lUserid);
                        // Attaching the transaction ties this update to the batch commit or
                        // rollback.
                        oUpdateCommand.Transaction = oMySQLTransaction;
                        int iRows = oUpdateCommand.ExecuteNonQuery();
                        // Zero rows means that no undeleted row with this domain name was updated
                        // for this user.
                        if (iRows == 0)
                        {
                            strReturn = KHelper.fnGenerateReturnXML("jalnofen", 
                                "false", "Domain name not found", 
                                KReturnCodes.JALNOFEN_ERROR_DOMAIN_DOES_NOT_EXISTS_OR_INVALID);
                            // The batch stops here, and the finally block rolls it back.
                            break;
                        }
                        // The audit entry is written once per updated domain before the commit,
                        // and it is given neither the connection nor the transaction.
                        KSupportFunctions.fnWriteToAuditTrial(lUserid, 
                            "Domain status for domain: " + strName + " has been set to status=" + strStatus +
                            ", mode=" + strMode,
                            "", "", "Quatefen Portal", "", "", "", "", "", "", false);
                    }
                    // An empty strReturn means no domain failed, because inside the loop only the
                    // not-found branch sets it.
                    if (strReturn == "")
                    {
                        oMySQLTransaction.Commit();
                        // Clearing the reference after Commit stops the finally block from calling
                        // Rollback on a finished transaction.
                        oMySQLTransaction = null;
                        strReturn = KHelper.fnGenerateReturnXML("jalnofen", "true", "ok",
                            KReturnCodes.JALNOFEN_SUCCESS);
                    }
                }
                else
                {
                    oMySQLTransaction.Rollback();
                    // Nulling the reference after the explicit rollback stops the finally block
                    // from rolling back a second time.
                    oMySQLTransaction = null;
                    strReturn = KHelper.fnGenerateReturnXML("jalnofen",
                        "false", "Token is invalid",
                        KReturnCodes.ERROR_TOKEN_NOT_VALID);                    
                }
            }
            catch (System.Exception)
            {
                throw;
            }
            finally
            {
                // A transaction that is still referenced here was neither committed nor rolled
                // back, which covers the not-found break and any exception.
                if (oMySQLTransaction != null)
                {
                    oMySQLTransaction.Rollback();
                }
                if (oDataReader != null)
                {
                    oDataReader.Close();
                    oDataReader = null;
                }
                if (oConnection != null)
                {
                    oConnection.Close();
                }
            }
            return strReturn;
        }

        /// <summary>
        /// For each undeleted domain of the token's user, returns its name, current decryption key
        /// and keydate, plus the earlier keys from fnGetOldKeysForDomain, as key blocks inside a
        /// keys element.
        /// </summary>
        private string JALNOFEN_get_decryption_key(string strXMLParameters)
        {
            string strReturn = "";
            KParameterXmlGenerator myParamGenerator;

            MySqlConnection oConnection = null;
            MySqlCommand oCommand = null;
            MySqlDataReader oDataReader = null;

            try
            {
                // extract the token, validate it and extract the userid.
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                oConnection = KSupportFunctions.fnMySqlConnection(strConnectionString);
                oConnection.Open();
                XmlDocument myDoc = new XmlDocument();
                myDoc.LoadXml(strXMLParameters);
                string strToken = myDoc.SelectSingleNode("//strtoken").InnerText;
                long lUserid = KSupportFunctions.fnCheckTokenValidity(strToken, oConnection);
                if (lUserid != -1)
                {
                    string strSelectCommand;
                    strSelectCommand = "SELECT * FROM domain_keys WHERE deleted=false AND user_id=@user_id";
                    oCommand = new MySqlCommand(strSelectCommand, oConnection);
                    oCommand.Parameters.AddWithValue("@user_id", lUserid);
                    oDataReader = oCommand.ExecuteReader();
                    string strKeys = "<keys>";
                    while (oDataReader.Read())
                    {
                        myParamGenerator = new KParameterXmlGenerator();

                        string strKeyID;
                        // The row id is read without a DBNull check and is used only to look up
                        // this row's earlier keys.
                        strKeyID = oDataReader["domain_keys_id"].ToString();
                        
                        if (!System.DBNull.Value.Equals(oDataReader["domain"]))
                        {
                            myParamGenerator.fnAddParameter("name",
                                oDataReader["domain"].ToString(),
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("name", "",
                                true);
                        }
                        if (!System.DBNull.Value.Equals(oDataReader["decryptionkey"]))
                        {
                            myParamGenerator.fnAddParameter("decryptionkey",
                                oDataReader["decryptionkey"].ToString(),
                                false);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("decryptionkey", "",
                                true);
                        }
                        if (!System.DBNull.Value.Equals(oDataReader["keydate"]))
                        {
                            DateTime dtDate = new DateTime();
                            string strDate = oDataReader["keydate"].ToString();
                            // Same culture-dependent reformatting as in the domain list; text that
                            // does not parse is passed through as it is.
                            if (DateTime.TryParse(strDate, out dtDate))
                            {
                                strDate = dtDate.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            myParamGenerator.fnAddParameter("keydate", strDate,
                                true);
                        }
                        else
                        {
                            myParamGenerator.fnAddParameter("keydate", "",
                                true);
                        }
                        // The nested result is already a run of key blocks and, like a non-empty
                        // decryption key, is added with false as the third argument. This call
                        // uses a separate connection per row, because a MySqlConnection cannot run
                        // another command while oDataReader is still open on it.
                        myParamGenerator.fnAddParameter("old_keys", fnGetOldKeysForDomain(strKeyID), 
                            false);


                        strKeys += myParamGenerator.fnGetXml("key");
                    }
                    strKeys += "</keys>";
                    strReturn = KHelper.fnGenerateReturnXML("jalnofen",
                        "true", "ok", strKeys);
                }
                else
                {                    
                    strReturn = KHelper.fnGenerateReturnXML("jalnofen",
                        "false", "Token is invalid",
                        KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }
            }
            catch (System.Exception )
            {
                throw;
            }
            finally
            {
                if (oDataReader != null)
                {
                    oDataReader.Close();
                    oDataReader = null;
                }
                if (oConnection != null)
                {
                    oConnection.Close();
                }
            }
            return strReturn;
        }

        /// <summary>
        /// Returns the concatenated key blocks for every domain_keys_old row linked to the given
        /// id, with no wrapping element. With no rows it returns an empty string, and old_keys is
        /// then empty.
        /// </summary>
        private string fnGetOldKeysForDomain(string strDomainKeysID)
        {
            string strReturn = "";
            MySqlConnection oConnection = null;
            MySqlCommand oCommand = null;
            MySqlDataReader oDataReader = null;

            try
            {
                string strConnectionString = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                oConnection = KSupportFunctions.fnMySqlConnection(strConnectionString);
                oConnection.Open();
                string strSelectCommand;
                strSelectCommand = "SELECT * FROM domain_keys_old WHERE domain_keys_id=@domain_keys_id";
                oCommand = new MySqlCommand(strSelectCommand, oConnection);
                // The id is bound as text; a DBNull id from the caller arrives here as an empty
                // string.
                oCommand.Parameters.AddWithValue("@domain_keys_id", strDomainKeysID.ToString());
                oDataReader = oCommand.ExecuteReader();
                string strKeys = "";
                while (oDataReader.Read())
                {
                    KParameterXmlGenerator myParamGenerator = new KParameterXmlGenerator();

                    if (!System.DBNull.Value.Equals(oDataReader["decryptionkey"]))
                    {
                        myParamGenerator.fnAddParameter("decryptionkey",
                            oDataReader["decryptionkey"].ToString(),
                            false);
                    }
                    else
                    {
                        myParamGenerator.fnAddParameter("decryptionkey", "",
                            true);
                    }
                    if (!System.DBNull.Value.Equals(oDataReader["keydate"]))
                    {
                        DateTime dtDate = new DateTime();
                        string strDate = oDataReader["keydate"].ToString();
                        if (DateTime.TryParse(strDate, out dtDate))
                        {
                            strDate = dtDate.ToString("yyyy-MM-dd HH:mm:ss");
                        }
                        myParamGenerator.fnAddParameter("keydate", strDate,
                            true);
                    }
                    else
                    {
                        myParamGenerator.fnAddParameter("keydate", "",
                            true);
                    }                    
                    strKeys += myParamGenerator.fnGetXml("key");
                }
                strReturn = strKeys;
            }
            catch (System.Exception )
            {
                throw;
            }
            finally
            {
                if (oDataReader != null)
                {
                    oDataReader.Close();
                    oDataReader = null;
                }
                if (oConnection != null)
                {
                    oConnection.Close();
                }
            }
            return strReturn;
        }
    }
}
