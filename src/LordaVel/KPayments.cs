/*
 * Handles purchase-transaction commands passed in as XML. A dispatcher sends each command name to
 * one of four handlers. Each handler reads its values from /jalnofen/parameters, opens its own
 * MySQL connection and returns a result string built by KHelper.fnGenerateReturnXML. Creating a
 * transaction removes the key's NEW rows and inserts a fresh NEW row whose ID is returned. A later
 * payment notification quoting that ID as item_number is stored or updated by txn_id and sets the
 * transaction's status. When the payment is COMPLETED and covers the stored amount, it writes an
 * individual_license row, updates keysdata and sends a mail. The handlers share no fields, close
 * their reader and connection in finally, and rethrow any exception to the caller.
 */
namespace LordaVel
{
    using System;
    using System.Collections.Generic;

    using System.Web.Services;
    using System.Xml;
    using System.Xml.Serialization;

    using JALNOFENAuth;
    using System.Reflection;

    using MySql.Data.MySqlClient;
    using KHelperFunctions;

    /// <summary>
    /// Holds no fields, so every call works only from its XML argument and the database, and
    /// separate calls do not affect each other through the instance.
    /// </summary>
    public class KPayments
    {
        #region FUNCTION_EXECUTE_COMMAND

        /// <summary>
        /// Routes strCommand to the handler with the matching name and returns that handler's XML
        /// unchanged. The match ignores case because the name is upper-cased first, so "get_txn_id"
        /// also selects the transaction-creation handler. An unknown name gives a result with
        /// success "false" rather than an exception. Exceptions raised by a handler reach the
        /// caller.
        /// </summary>
        public string fnExecuteCommand(string strCommand, string strXMLParameters)
        {
            string strReturn = "";

            try
            {
                XmlDocument xmlDoc = new XmlDocument();

                // A null strCommand throws here, before any handler runs, because ToUpper is
                // called on it directly.
                switch (strCommand.ToUpper())
                {
                    case "GET_TXN_ID":
                        strReturn = JALNOFEN_get_txn_id(strXMLParameters);
                        break;

                    case "PROCESS_NOTIFY":
                        strReturn = JALNOFEN_process_notify(strXMLParameters);
                        break;

                    case "GET_TXN_LIST":
                        strReturn = JALNOFEN_get_txn_list(strXMLParameters);
                        break;

                    case "UPDATE_PURCHASE_TRANSACTION_ADDRESS_DETAILS":
                        strReturn = update_purchase_transaction_address_details(strXMLParameters);
                        break;


                    default:
                        // The last argument is an empty return code, unlike the handler failures,
                        // which pass a KReturnCodes value.
                        strReturn = KHelper.fnGenerateReturnXML("jalnofen", "false", "Command not recognised.", "");
                        break;
                }
            }
            catch (Exception exc1)
            {
                // A bare throw rethrows the same exception with its original stack trace, so
                // callers see where in the handler it failed.
                throw;
            }

            return strReturn;
        }

        #endregion

        #region FUNCTION_JALNOFEN_GET_TXN_ID

        /// <summary>
        /// Creates a NEW purchase transaction for one key and returns the stored row as XML. The
        /// steps run in this order: validate the token, check user type 4 and key ownership, read
        /// the key's email, delete the key's older NEW rows, copy address data from the linked
        /// user, insert the row, then read it back by its generated ID. Every column of the
        /// read-back row becomes one parameter of payment_transaction_details, so adding a column
        /// to purchase_transactions changes the returned XML.
        /// </summary>
        private string JALNOFEN_get_txn_id(string strXMLParameters)
        {
            string result = "";

            MySqlConnection objMySqlConnection = null;
            MySqlDataReader objSqlDataReader = null;
            MySqlCommand objSqlCommand = null;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(strXMLParameters);

                // SelectSingleNode returns null when an element is absent, so reading InnerText
                // then throws. A request missing any of these five elements therefore ends in an
                // exception, not an error result.
                string strtoken = xmldoc.SelectSingleNode("/jalnofen/parameters/strtoken").InnerText;
                string strKeysID = xmldoc.SelectSingleNode("/jalnofen/parameters/strKeysID").InnerText;
                string validfrom = xmldoc.SelectSingleNode("/jalnofen/parameters/validfrom").InnerText;
                string validto = xmldoc.SelectSingleNode("/jalnofen/parameters/validto").InnerText;
                string amount = xmldoc.SelectSingleNode("/jalnofen/parameters/amount").InnerText;

                // Each handler opens its own connection from the connection string named
                // quatefendb and closes it in finally, so no connection outlives a call.
                string strConn = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                objMySqlConnection = KSupportFunctions.fnMySqlConnection(strConn);

                objMySqlConnection.Open();

                string strQuery = "";
                // A token that fails the check gives -1, which the test below turns into the
                // "Token is invalid" result.
                long loginUserMasterID = KSupportFunctions.fnCheckTokenValidity(strtoken, objMySqlConnection);
                // The user type is looked up even for ID -1. Its value matters only once the token
                // test below has passed.
                int iLoginUserType = KAuth.fnGetUserTypeFromUserId(loginUserMasterID, objMySqlConnection);

                if (loginUserMasterID != -1)
                {
                    // Only user type 4 passes, and only when the key's owner ID, returned as a
                    // string, equals the login ID written in decimal. For a login ID of 42, the
                    // owner lookup must return exactly "42". Any other user type or another user's
                    // key falls through to the "not available" result.
                    if (iLoginUserType == 4 && KAuth.fnGetUserMasterIDForOwnerFromKeysID(strKeysID, objMySqlConnection) == loginUserMasterID.ToString())
                    {
                        string strEmail = "";
                        // This email is stored as identity_email on the new transaction. If
                        // keysdata has no row for the key, it stays empty and the insert still
                        // proceeds.
                        strQuery = "SELECT email FROM keysdata WHERE keys_id='" + MySqlHelper.EscapeString(strKeysID) + "'";
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlDataReader = objSqlCommand.ExecuteReader();
                        if (objSqlDataReader.Read())
                        {
                            strEmail = objSqlDataReader["email"].ToString();
                        }
                        if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }

                        string strgeneratedTXNID = "";

                        //Cancel other transactions
                        strQuery = "DELETE FROM purchase_transactions WHERE keys_id='" + MySqlHelper.EscapeString(strKeysID) + "' AND status='NEW'";
                        // Rows of this key whose status is anything other than NEW, such as
                        // COMPLETED, are kept. The transaction list later reads those COMPLETED
                        // rows.
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlCommand.ExecuteNonQuery();

                        //Get users retail data
                        string address1 = "", address2 = "", city = "", country = "", email1 = "", name = "", zip = "", state = "";
                        // Only the first user linked to the key is read. If no user is linked,
                        // every address field stays empty and the transaction is still created
                        // with blank address data.
                        strQuery = "SELECT user_master.* FROM user_master, r_retail_users_keys WHERE r_retail_users_keys.keys_id='" + MySqlHelper.EscapeString(strKeysID) + "' AND r_retail_users_keys.user_master_id=user_master.user_master_id";
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlDataReader = objSqlCommand.ExecuteReader();
                        if (objSqlDataReader.Read())
                        {
                            address1 = objSqlDataReader["address1"].ToString();
                            address2 = objSqlDataReader["address2"].ToString();
                            city = objSqlDataReader["city"].ToString();
                            country = objSqlDataReader["country"].ToString();
                            email1 = objSqlDataReader["email1"].ToString();
                            name = objSqlDataReader["name"].ToString();
                            zip = "";
                            state = objSqlDataReader["state"].ToString();
                            // zip takes the user's postcode column. The earlier empty assignment
                            // is overwritten whenever a row is read.
                            zip = objSqlDataReader["postcode"].ToString();
                        }
                        if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }

                        strQuery = "INSERT INTO purchase_transactions ";
                        // Columns and values are matched by position. The new row starts with
                        // txn_used false, tax 0, status NEW, an empty invoice_no, created at the
                        // database's UTC time, the user's whole name in first_name and an empty
                        // last_name. Every change to this list needs the matching change in the
                        // values below.
                        strQuery += "(keys_id,validfrom,validto,identity_email,txn_used,amount,tax,status,invoice_no,created,address1,address2,city,country,email,first_name,last_name,state,zip)";
                        strQuery += "VALUES";
                        strQuery += "(";
                        strQuery += "'" + MySqlHelper.EscapeString(strKeysID) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(validfrom) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(validto) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(strEmail) + "',";
                        strQuery += "false,";
                        strQuery += "'" + MySqlHelper.EscapeString(amount) + "',";
                        strQuery += "0,";
                        strQuery += "'NEW',";
                        strQuery += "'',";
                        strQuery += "UTC_TIMESTAMP,";
                        strQuery += "'" + MySqlHelper.EscapeString(address1) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address2) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(city) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(country) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(email1) + "',";
                        // The single name field goes to first_name. The next value, an empty
                        // string, fills last_name.
                        strQuery += "'" + MySqlHelper.EscapeString(name) + "',";
                        strQuery += "'',";
                        strQuery += "'" + MySqlHelper.EscapeString(state) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(zip) + "'";
                        // The INSERT and the SELECT run as one command on the same connection.
                        // LAST_INSERT_ID is tracked per connection, so it returns the ID this
                        // INSERT generated. The INSERT yields no result set, so the reader's first
                        // row is that ID.
                        strQuery += ");SELECT LAST_INSERT_ID()";
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlDataReader = objSqlCommand.ExecuteReader();
                        if (objSqlDataReader.Read())
                        {
                            strgeneratedTXNID = objSqlDataReader[0].ToString();
                        }
                        if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }

                        // An empty ID means the reader returned no row, so no transaction can be
                        // reported.
                        if (strgeneratedTXNID != "")
                        {
                            // The ID is the numeric text produced by LAST_INSERT_ID. It is
                            // compared with item_txn_id, the column the notification handler later
                            // matches against item_number.
                            strQuery = "SELECT * FROM purchase_transactions WHERE item_txn_id=" + strgeneratedTXNID; ;
                            objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                            objSqlDataReader = objSqlCommand.ExecuteReader();
                            if (objSqlDataReader.Read())
                            {
                                KParameterXmlGenerator objParameterGenerator = new KParameterXmlGenerator();
                                // Each column becomes one parameter named after the column,
                                // holding the value's string form. Database NULLs become empty
                                // strings, so callers cannot tell NULL from an empty value.
                                for (int iColCount = 0; iColCount < objSqlDataReader.FieldCount; iColCount++)
                                {
                                    string colDataType = objSqlDataReader.GetDataTypeName(iColCount);
                                    string colName = objSqlDataReader.GetName(iColCount);

                                    if (!objSqlDataReader[iColCount].Equals(DBNull.Value))
                                    {
                                        objParameterGenerator.fnAddParameter(colName, objSqlDataReader[iColCount].ToString(), true);
                                    }
                                    else
                                    {
                                        objParameterGenerator.fnAddParameter(colName, "", true);
                                    }

                                }
                                // The parameter XML is wrapped in jalnofen_data. The transaction
                                // list instead wraps its rows in a jalnofen element.
                                result = KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "<jalnofen_data>" + objParameterGenerator.fnGetXml("payment_transaction_details") + "</jalnofen_data>");
                            }
                            else
                            {
                                // The row was inserted, yet it could not be read back by the
                                // generated ID.
                                result = KHelper.fnGenerateReturnXML("jalnofen", "false", "Cannot create transaction. Please contact administrator", KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
                            }
                        }
                        else
                        {
                            result = KHelper.fnGenerateReturnXML("jalnofen", "false", "Cannot create transaction. Please contact administrator", KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
                        }
                    }
                    else
                    {
                        // The same code, ERROR_TOKEN_NOT_VALID, is returned for a wrong user type
                        // and for a key owned by someone else, so callers cannot tell the two
                        // cases apart.
                        result = KHelper.fnGenerateReturnXML("jalnofen", "false", "This function is not available for the logged in user", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                    }
                }
                else
                {
                    result = KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }
            }
            catch (Exception exc1)
            {
                throw;
            }
            finally
            {
                // Closes a reader left open when an exception interrupted a query, then the
                // connection. A failed call therefore still releases the connection before the
                // exception propagates.
                if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }
                if (objMySqlConnection != null) objMySqlConnection.Close();
            }
            return result;
        }

        #endregion

        #region FUNCTION_PROCESS_JALNOFEN_UPDATE

        /// <summary>
        /// Records one payment notification and, when it completes the purchase, activates the key.
        /// A txn_id already present in paypal_notifications leads to an UPDATE of that row; a new
        /// txn_id leads to an INSERT, but only when item_number matches a purchase_transactions
        /// row. Both paths can set activate_identity. Activation then inserts an individual_license
        /// row, updates keysdata, sends a mail and returns "OK". When activation is not triggered,
        /// the result is success with "DO NOTHING".
        /// </summary>
        private string JALNOFEN_process_notify(string strXMLParameters)
        {
            string result = "";

            MySqlConnection objMySqlConnection = null;
            MySqlDataReader objSqlDataReader = null;
            MySqlCommand objSqlCommand = null;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(strXMLParameters);


                // All 39 elements must be present, since a missing one makes SelectSingleNode
                // return null and InnerText throw. The values are kept as raw strings and only
                // escaped when they are written.
                string receiver_email = xmldoc.SelectSingleNode("/jalnofen/parameters/receiver_email").InnerText;
                string receiver_id = xmldoc.SelectSingleNode("/jalnofen/parameters/receiver_id").InnerText;
                string residence_country = xmldoc.SelectSingleNode("/jalnofen/parameters/residence_country").InnerText;
                string test_ipn = xmldoc.SelectSingleNode("/jalnofen/parameters/test_ipn").InnerText;
                string transaction_subject = xmldoc.SelectSingleNode("/jalnofen/parameters/transaction_subject").InnerText;
                string txn_id = xmldoc.SelectSingleNode("/jalnofen/parameters/txn_id").InnerText;
                string txn_type = xmldoc.SelectSingleNode("/jalnofen/parameters/txn_type").InnerText;
                string payer_email = xmldoc.SelectSingleNode("/jalnofen/parameters/payer_email").InnerText;
                string payer_id = xmldoc.SelectSingleNode("/jalnofen/parameters/payer_id").InnerText;
                string payer_status = xmldoc.SelectSingleNode("/jalnofen/parameters/payer_status").InnerText;
                string first_name = xmldoc.SelectSingleNode("/jalnofen/parameters/first_name").InnerText;
                string last_name = xmldoc.SelectSingleNode("/jalnofen/parameters/last_name").InnerText;
                string address_city = xmldoc.SelectSingleNode("/jalnofen/parameters/address_city").InnerText;
                string address_country = xmldoc.SelectSingleNode("/jalnofen/parameters/address_country").InnerText;
                string address_country_code = xmldoc.SelectSingleNode("/jalnofen/parameters/address_country_code").InnerText;
                string address_name = xmldoc.SelectSingleNode("/jalnofen/parameters/address_name").InnerText;
                string address_state = xmldoc.SelectSingleNode("/jalnofen/parameters/address_state").InnerText;
                string address_status = xmldoc.SelectSingleNode("/jalnofen/parameters/address_status").InnerText;
                string address_street = xmldoc.SelectSingleNode("/jalnofen/parameters/address_street").InnerText;
                string address_zip = xmldoc.SelectSingleNode("/jalnofen/parameters/address_zip").InnerText;
                string custom = xmldoc.SelectSingleNode("/jalnofen/parameters/custom").InnerText;
                string handling_amount = xmldoc.SelectSingleNode("/jalnofen/parameters/handling_amount").InnerText;
                string item_name = xmldoc.SelectSingleNode("/jalnofen/parameters/item_name").InnerText;
                string item_number = xmldoc.SelectSingleNode("/jalnofen/parameters/item_number").InnerText;
                string mc_currency = xmldoc.SelectSingleNode("/jalnofen/parameters/mc_currency").InnerText;
                string mc_fee = xmldoc.SelectSingleNode("/jalnofen/parameters/mc_fee").InnerText;
                string mc_gross = xmldoc.SelectSingleNode("/jalnofen/parameters/mc_gross").InnerText;
                string payment_date = xmldoc.SelectSingleNode("/jalnofen/parameters/payment_date").InnerText;
                string payment_fee = xmldoc.SelectSingleNode("/jalnofen/parameters/payment_fee").InnerText;
                string payment_gross = xmldoc.SelectSingleNode("/jalnofen/parameters/payment_gross").InnerText;
                string payment_status = xmldoc.SelectSingleNode("/jalnofen/parameters/payment_status").InnerText;
                string payment_type = xmldoc.SelectSingleNode("/jalnofen/parameters/payment_type").InnerText;
                string protection_eligibility = xmldoc.SelectSingleNode("/jalnofen/parameters/protection_eligibility").InnerText;
                string quantity = xmldoc.SelectSingleNode("/jalnofen/parameters/quantity").InnerText;
                string shipping = xmldoc.SelectSingleNode("/jalnofen/parameters/shipping").InnerText;
                string tax = xmldoc.SelectSingleNode("/jalnofen/parameters/tax").InnerText;
                string notify_version = xmldoc.SelectSingleNode("/jalnofen/parameters/notify_version").InnerText;
                string charset = xmldoc.SelectSingleNode("/jalnofen/parameters/charset").InnerText;
                string verify_sign = xmldoc.SelectSingleNode("/jalnofen/parameters/verify_sign").InnerText;


                string strConn = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                objMySqlConnection = KSupportFunctions.fnMySqlConnection(strConn);

                objMySqlConnection.Open();

                // The notification's item_number is matched against
                // purchase_transactions.item_txn_id, the ID returned when the transaction was
                // created, in every later query.
                string itemtxnid = item_number;

                string strQuery = "";

                bool alreadyprocessed = false;
                bool activate_identity = false;


                // Counting rows with this txn_id decides between the update and insert branches. A
                // repeated notification for the same txn_id therefore refreshes one row instead of
                // adding a second.
                strQuery = "SELECT count(*) as C from paypal_notifications WHERE txn_id='" + MySqlHelper.EscapeString(txn_id) + "'";
                objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                objSqlDataReader = objSqlCommand.ExecuteReader();
                // Read() is checked first, so an empty result leaves alreadyprocessed false. COUNT
                // always returns one row, so in practice the count decides.
                if (objSqlDataReader.Read() && Convert.ToInt32(objSqlDataReader["C"].ToString()) > 0)
                {
                    alreadyprocessed = true;
                }
                if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }

                /**************************************************
                 * UPDATE                                         *
                 **************************************************/
                if (alreadyprocessed)
                {
                    // Every stored notification field is overwritten with the new values, but
                    // item_txn_id and keys_id are left as written by the first notification.
                    // txn_id serves only as the row selector.
                    strQuery = "UPDATE paypal_notifications";
                    strQuery += " SET ";
                    strQuery += "receiver_email = '" + MySqlHelper.EscapeString(receiver_email) + "',";
                    strQuery += "receiver_id = '" + MySqlHelper.EscapeString(receiver_id) + "',";
                    strQuery += "residence_country = '" + MySqlHelper.EscapeString(residence_country) + "',";
                    strQuery += "test_ipn = '" + MySqlHelper.EscapeString(test_ipn) + "',";
                    strQuery += "transaction_subject = '" + MySqlHelper.EscapeString(transaction_subject) + "',";
                    strQuery += "txn_type = '" + MySqlHelper.EscapeString(txn_type) + "',";
                    strQuery += "payer_email = '" + MySqlHelper.EscapeString(payer_email) + "',";
                    strQuery += "payer_id = '" + MySqlHelper.EscapeString(payer_id) + "',";
                    strQuery += "payer_status = '" + MySqlHelper.EscapeString(payer_status) + "',";
                    strQuery += "first_name = '" + MySqlHelper.EscapeString(first_name) + "',";
                    strQuery += "last_name = '" + MySqlHelper.EscapeString(last_name) + "',";
                    strQuery += "address_city = '" + MySqlHelper.EscapeString(address_city) + "',";
                    strQuery += "address_country = '" + MySqlHelper.EscapeString(address_country) + "',";
                    strQuery += "address_country_code = '" + MySqlHelper.EscapeString(address_country_code) + "',";
                    strQuery += "address_name = '" + MySqlHelper.EscapeString(address_name) + "',";
                    strQuery += "address_state = '" + MySqlHelper.EscapeString(address_state) + "',";
                    strQuery += "address_status = '" + MySqlHelper.EscapeString(address_status) + "',";
                    strQuery += "address_street = '" + MySqlHelper.EscapeString(address_street) + "',";
                    strQuery += "address_zip = '" + MySqlHelper.EscapeString(address_zip) + "',";
                    strQuery += "custom = '" + MySqlHelper.EscapeString(custom) + "',";
                    strQuery += "handling_amount = '" + MySqlHelper.EscapeString(handling_amount) + "',";
                    strQuery += "item_name = '" + MySqlHelper.EscapeString(item_name) + "',";
                    strQuery += "item_number = '" + MySqlHelper.EscapeString(item_number) + "',";
                    strQuery += "mc_currency = '" + MySqlHelper.EscapeString(mc_currency) + "',";
                    strQuery += "mc_fee = '" + MySqlHelper.EscapeString(mc_fee) + "',";
                    strQuery += "mc_gross = '" + MySqlHelper.EscapeString(mc_gross) + "',";
                    strQuery += "payment_date = '" + MySqlHelper.EscapeString(payment_date) + "',";
                    strQuery += "payment_fee = '" + MySqlHelper.EscapeString(payment_fee) + "',";
                    strQuery += "payment_gross = '" + MySqlHelper.EscapeString(payment_gross) + "',";
                    strQuery += "payment_status = '" + MySqlHelper.EscapeString(payment_status) + "',";
                    strQuery += "payment_type = '" + MySqlHelper.EscapeString(payment_type) + "',";
                    strQuery += "protection_eligibility = '" + MySqlHelper.EscapeString(protection_eligibility) + "',";
                    strQuery += "quantity = '" + MySqlHelper.EscapeString(quantity) + "',";
                    strQuery += "shipping = '" + MySqlHelper.EscapeString(shipping) + "',";
                    strQuery += "tax = '" + MySqlHelper.EscapeString(tax) + "',";
                    strQuery += "notify_version = '" + MySqlHelper.EscapeString(notify_version) + "',";
                    strQuery += "charset = '" + MySqlHelper.EscapeString(charset) + "',";
                    strQuery += "verify_sign = '" + MySqlHelper.EscapeString(verify_sign) + "'";
                    strQuery += " WHERE txn_id='" + MySqlHelper.EscapeString(txn_id) + "'";

                    objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                    objSqlCommand.ExecuteNonQuery();


                    //Check transaction is completed.
                    string get_status = "";
                    decimal get_amount = 0;
                    // When no transaction matches, status stays empty and amount stays 0. An empty
                    // status is not COMPLETED, so the test below then depends only on the
                    // notification.
                    strQuery = "SELECT status, amount FROM purchase_transactions WHERE item_txn_id='" + MySqlHelper.EscapeString(itemtxnid) + "'";
                    objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                    objSqlDataReader = objSqlCommand.ExecuteReader();
                    if (objSqlDataReader.Read())
                    {
                        get_status = objSqlDataReader["status"].ToString();
                        // Convert.ToDecimal throws on a NULL amount, and that exception ends the
                        // whole notification.
                        get_amount = Convert.ToDecimal(objSqlDataReader["amount"]);
                    }
                    if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }

                    // All three conditions must hold: the stored status is not yet COMPLETED, the
                    // new status is COMPLETED in any case, and the gross covers the stored amount.
                    // For stored NEW, a status of "Completed", a gross of "10.00" and an amount of
                    // 10, activation runs. Once the stored status is COMPLETED, repeats with the
                    // same txn_id are ignored, so the key is not licensed twice. In this branch,
                    // any other status leaves purchase_transactions unchanged.
                    if (get_status.ToUpper() != "COMPLETED" && payment_status.ToUpper() == "COMPLETED" && fnIsPaidInFull(mc_gross, get_amount))
                    {
                        // payment_status is known to be COMPLETED here, so the stored status
                        // becomes exactly "COMPLETED", the value the transaction list filters on.
                        strQuery = "UPDATE purchase_transactions SET status='" + MySqlHelper.EscapeString((payment_status).ToUpper()) + "' WHERE item_txn_id='" + MySqlHelper.EscapeString(itemtxnid) + "'";
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlCommand.ExecuteNonQuery();
                        activate_identity = true;
                    }
                }
                /**************************************************
                 * NEW ENTRY                                      *
                 **************************************************/
                else
                {
                    string keysid = "";
                    decimal get_amount = 0;

                    // keys_id and amount come from the transaction the notification names. An
                    // empty keys_id afterwards means no such transaction, and nothing is written.
                    strQuery = "SELECT keys_id, amount FROM purchase_transactions WHERE item_txn_id='" + MySqlHelper.EscapeString(itemtxnid) + "'";
                    objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                    objSqlDataReader = objSqlCommand.ExecuteReader();
                    if (objSqlDataReader.Read())
                    {
                        keysid = objSqlDataReader["keys_id"].ToString();
                        get_amount = Convert.ToDecimal(objSqlDataReader["amount"]);
                    }
                    if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }

                    if (keysid != "")
                    {
                        // Columns and values are matched by position. The first two values,
                        // item_txn_id and keys_id, come from the database, not the notification.
                        strQuery = "INSERT INTO paypal_notifications";
                        strQuery += "(item_txn_id,";
                        strQuery += "keys_id,";
                        strQuery += "receiver_email,";
                        strQuery += "receiver_id,";
                        strQuery += "residence_country,";
                        strQuery += "test_ipn,";
                        strQuery += "transaction_subject,";
                        strQuery += "txn_id,";
                        strQuery += "txn_type,";
                        strQuery += "payer_email,";
                        strQuery += "payer_id,";
                        strQuery += "payer_status,";
                        strQuery += "first_name,";
                        strQuery += "last_name,";
                        strQuery += "address_city,";
                        strQuery += "address_country,";
                        strQuery += "address_country_code,";
                        strQuery += "address_name,";
                        strQuery += "address_state,";
                        strQuery += "address_status,";
                        strQuery += "address_street,";
                        strQuery += "address_zip,";
                        strQuery += "custom,";
                        strQuery += "handling_amount,";
                        strQuery += "item_name,";
                        strQuery += "item_number,";
                        strQuery += "mc_currency,";
                        strQuery += "mc_fee,";
                        strQuery += "mc_gross,";
                        strQuery += "payment_date,";
                        strQuery += "payment_fee,";
                        strQuery += "payment_gross,";
                        strQuery += "payment_status,";
                        strQuery += "payment_type,";
                        strQuery += "protection_eligibility,";
                        strQuery += "quantity,";
                        strQuery += "shipping,";
                        strQuery += "tax,";
                        strQuery += "notify_version,";
                        strQuery += "charset,";
                        strQuery += "verify_sign)";
                        strQuery += "VALUES";
                        strQuery += "(";
                        strQuery += "'" + MySqlHelper.EscapeString(itemtxnid) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(keysid) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(receiver_email) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(receiver_id) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(residence_country) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(test_ipn) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(transaction_subject) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(txn_id) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(txn_type) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payer_email) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payer_id) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payer_status) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(first_name) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(last_name) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_city) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_country) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_country_code) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_name) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_state) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_status) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_street) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(address_zip) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(custom) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(handling_amount) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(item_name) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(item_number) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(mc_currency) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(mc_fee) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(mc_gross) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payment_date) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payment_fee) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payment_gross) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payment_status) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(payment_type) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(protection_eligibility) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(quantity) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(shipping) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(tax) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(notify_version) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(charset) + "',";
                        strQuery += "'" + MySqlHelper.EscapeString(verify_sign) + "'";
                        strQuery += ");";

                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlCommand.ExecuteNonQuery();

                        //update purchase_transaction; the amount asked stays, so that the payment is measured against it
                        strQuery = "UPDATE purchase_transactions SET status='" + MySqlHelper.EscapeString((payment_status).ToUpper()) + "', tax='" + MySqlHelper.EscapeString(tax) + "' WHERE item_txn_id='" + MySqlHelper.EscapeString(itemtxnid) + "'";
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlCommand.ExecuteNonQuery();

                        // No check of the previous status is needed on this path, because this
                        // txn_id has not been recorded before.
                        if (payment_status.ToUpper() == "COMPLETED" && fnIsPaidInFull(mc_gross, get_amount))
                        {
                            activate_identity = true;
                        }
                    }
                    else
                    {
                        string strErrorMessage = "Cannot get keys_id for notify transaction";
                        // The failure is only logged. activate_identity stays false, so the caller
                        // still gets a success result with "DO NOTHING".
                        KHelper.fnCaptureExceptionToLogs(GetType().Name, "Application", MethodBase.GetCurrentMethod().ToString(), null, strErrorMessage);
                    }
                }

                // Reached from either branch. The transaction is read again here because the
                // update branch never loaded keys_id or the validity dates.
                if (activate_identity)
                {
                    string keysid = "";
                    string get_validfrom = "";
                    string get_validto = "";

                    strQuery = "SELECT keys_id,validfrom,validto FROM purchase_transactions WHERE item_txn_id='" + MySqlHelper.EscapeString(itemtxnid) + "'";
                    objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                    objSqlDataReader = objSqlCommand.ExecuteReader();
                    if (objSqlDataReader.Read())
                    {
                        keysid = objSqlDataReader["keys_id"].ToString();
                        // Both dates are parsed from their string form and rewritten with the time
                        // part set to 00:00:00. The license start and the key's new expiry
                        // therefore always fall at midnight.
                        DateTime dt1 = KHelper.fnConvertToDateTimeAsDateTime(objSqlDataReader["validfrom"].ToString());
                        DateTime dt2 = KHelper.fnConvertToDateTimeAsDateTime(objSqlDataReader["validto"].ToString());
                        get_validfrom = dt1.ToString("yyyy-MM-dd 00:00:00");
                        get_validto = dt2.ToString("yyyy-MM-dd 00:00:00");
                    }
                    if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }


                    // Uses the same owner lookup as the ownership check during transaction
                    // creation. An empty result means the key has no owner.
                    string userMasterID = KAuth.fnGetUserMasterIDForOwnerFromKeysID(keysid, objMySqlConnection);

                    // Missing owner or key makes the method throw after the purchase status and
                    // notification row were already written. Nothing here undoes those writes, so
                    // the caller receives an exception even though part of the work is stored.
                    if (userMasterID != "" && keysid != "")
                    {
                        //entry in individual_license
                        strQuery = "INSERT INTO individual_license";
                        strQuery += "(user_master_id,";
                        strQuery += "keys_id,";
                        strQuery += "start_date,";
                        strQuery += "days,";
                        strQuery += "status,";
                        strQuery += "created,";
                        strQuery += "modified)";
                        strQuery += "VALUES";
                        strQuery += "(";
                        // The owner ID and keys_id are inserted without quotes, as numbers. The
                        // start date is the purchase's validfrom at midnight.
                        strQuery += userMasterID + ",";
                        strQuery += keysid + ",";
                        strQuery += "'" + get_validfrom + "',";
                        // The row records 365 in days and 0 in status, written literally,
                        // regardless of the purchase's validto.
                        strQuery += "365,";
                        strQuery += "0" + ",";
                        strQuery += "UTC_TIMESTAMP,";
                        strQuery += "UTC_TIMESTAMP";
                        strQuery += ");";
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlCommand.ExecuteNonQuery();

                        //reset renew in keysdata
                        strQuery = "UPDATE keysdata SET renew=false, validto='" + get_validto + "', modified=UTC_TIMESTAMP WHERE keys_id=" + keysid;
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlCommand.ExecuteNonQuery();

                        //Send identity upgraded mail
                        string email1 = KAuth.fnGetEmail1FromUserMasterID(userMasterID, objMySqlConnection);
                        string identity_email = "";
                        strQuery = "SELECT email from keysdata where keys_id=" + keysid;
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlDataReader = objSqlCommand.ExecuteReader();
                        if (objSqlDataReader.Read())
                        {
                            identity_email = objSqlDataReader["email"].ToString();
                        }
                        if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }
                        KMailManager.sendMail_IdentityUpgradedToPremium(email1, identity_email, false);
                        // The success result is built only after the mail call returns. An
                        // exception from the mail call therefore reaches the caller even though
                        // the license and key updates are already stored.
                        result = KHelper.fnGenerateReturnXML("jalnofen", "true", "OK", KReturnCodes.JALNOFEN_SUCCESS);
                    }
                    else
                    {
                        string strErrorMessage = "Problem when making entry in individual_license";
                        throw new System.Exception(strErrorMessage);
                    }
                }
                else
                {
                    // Success is reported even when nothing was activated, such as an unknown
                    // item_number, a non-COMPLETED status or an underpaid amount.
                    result = KHelper.fnGenerateReturnXML("jalnofen", "true", "DO NOTHING", KReturnCodes.JALNOFEN_SUCCESS);
                }
            }
            catch (Exception exc1)
            {
                throw;
            }
            finally
            {
                if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }
                if (objMySqlConnection != null) objMySqlConnection.Close();
            }
            return result;
        }

        #endregion

        /// <summary>
        /// True when the gross amount paid, in the notification's invariant number form, covers the amount asked.
        /// </summary>
        private static bool fnIsPaidInFull(string mc_gross, decimal amount)
        {
            decimal paid;
            // Parsing uses InvariantCulture, so the decimal point must be "." whatever the
            // server's culture. Number style allows a sign, surrounding spaces and thousands
            // separators, but no currency symbol. "10.00" against 10 gives true, "9.99" against 10
            // gives false, and an empty, non-numeric or "$10" gross fails to parse and gives
            // false. Equal amounts count as paid.
            return decimal.TryParse(mc_gross, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out paid) && paid >= amount;
        }

        #region FUNCTION_GET_TXN_LIST

        /// <summary>
        /// Lists the COMPLETED purchase transactions of every key linked to the token's user,
        /// limited to keys with key_type 1. Each key's rows come newest first, grouped key by key
        /// in the order the keys were read. Each row becomes one row_data element.
        /// </summary>
        private string JALNOFEN_get_txn_list(string strXMLParameters)
        {
            string result = "";

            MySqlConnection objMySqlConnection = null;
            MySqlDataReader objSqlDataReader = null;
            MySqlCommand objSqlCommand = null;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(strXMLParameters);
                string strtoken = xmldoc.SelectSingleNode("/jalnofen/parameters/strtoken").InnerText;

                string strConn = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                objMySqlConnection = KSupportFunctions.fnMySqlConnection(strConn);

                objMySqlConnection.Open();

                string strQuery = "";

                long loginUserMasterID = KSupportFunctions.fnCheckTokenValidity(strtoken, objMySqlConnection);
                int iLoginUserType = KAuth.fnGetUserTypeFromUserId(loginUserMasterID, objMySqlConnection);

                if (loginUserMasterID != -1)
                {
                    // Unlike transaction creation, there is no per-key ownership check here. The
                    // keys are taken from the user's own link rows, so only that user's keys are
                    // listed.
                    if (iLoginUserType == 4)
                    {
                        List<KKeyEmailPair> keysIDList = new List<KKeyEmailPair>();



                        string return_xml = "";

                        strQuery = "SELECT ";
                        strQuery += "r_retail_users_keys.keys_id as keys_id,";
                        strQuery += "keysdata.email as email ";
                        strQuery += "FROM ";
                        strQuery += "r_retail_users_keys, ";
                        strQuery += "keysdata ";
                        strQuery += "WHERE ";
                        // The login ID is a long, so it is written into the query as plain digits.
                        strQuery += "r_retail_users_keys.user_master_id = " + loginUserMasterID.ToString() + " ";
                        strQuery += "AND r_retail_users_keys.keys_id = keysdata.keys_id ";
                        strQuery += "AND keysdata.key_type = 1 ";

                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlDataReader = objSqlCommand.ExecuteReader();

                        // All key and email pairs are gathered before any transaction query runs.
                        // The connection can only have one open reader at a time, and the per-key
                        // queries below need readers of their own.
                        while (objSqlDataReader.Read())
                        {
                            string onekeysid = objSqlDataReader["keys_id"].ToString();
                            string oneemail = objSqlDataReader["email"].ToString();

                            KKeyEmailPair keyemailpair = new KKeyEmailPair(onekeysid, oneemail);
                            keysIDList.Add(keyemailpair);
                        }
                        if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }

                        foreach (var item in keysIDList)
                        {
                            // Only COMPLETED rows are returned. NEW rows and any other status
                            // never appear in the list.
                            strQuery = "SELECT * FROM purchase_transactions WHERE keys_id=" + item.strKeysID + " AND status='COMPLETED' ORDER BY created DESC";
                            objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                            objSqlDataReader = objSqlCommand.ExecuteReader();
                            while (objSqlDataReader.Read())
                            {
                                KParameterXmlGenerator objParameterGenerator = new KParameterXmlGenerator();
                                for (int iColCount = 0; iColCount < objSqlDataReader.FieldCount; iColCount++)
                                {
                                    string colDataType = objSqlDataReader.GetDataTypeName(iColCount);
                                    string colName = objSqlDataReader.GetName(iColCount);

                                    if (!objSqlDataReader[iColCount].Equals(DBNull.Value))
                                    {
                                        // Only values whose runtime type name is DateTime take
                                        // this path. They are rewritten in the fixed 24-hour
                                        // yyyy-MM-dd HH:mm:ss form instead of the server culture's
                                        // default text. If the culture-formatted text cannot be
                                        // parsed back, the original text is sent instead.
                                        if (objSqlDataReader[iColCount].GetType().Name.ToUpper() == "DATETIME")
                                        {
                                            DateTime onedt;
                                            if (DateTime.TryParse(objSqlDataReader[iColCount].ToString(), out onedt))
                                            {
                                                objParameterGenerator.fnAddParameter(colName, onedt.ToString("yyyy-MM-dd HH:mm:ss"), true);
                                            }
                                            else
                                            {
                                                objParameterGenerator.fnAddParameter(colName, objSqlDataReader[iColCount].ToString(), true);
                                            }
                                        }
                                        else
                                        {
                                            objParameterGenerator.fnAddParameter(colName, objSqlDataReader[iColCount].ToString(), true);
                                        }
                                    }
                                    else
                                    {
                                        objParameterGenerator.fnAddParameter(colName, "", true);
                                    }

                                }
                                // Rows from all keys are appended into one string. With no keys,
                                // or no COMPLETED rows, the result carries an empty jalnofen
                                // element.
                                return_xml += objParameterGenerator.fnGetXml("row_data");
                            }
                            if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }
                        }

                        // Rows are wrapped in a jalnofen element inside the result, unlike the
                        // jalnofen_data wrapper used for a single created transaction.
                        result = KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", "<jalnofen>" + return_xml + "</jalnofen>");
                    }
                    else
                    {
                        result = KHelper.fnGenerateReturnXML("jalnofen", "false", "This function is not available for the logged in user", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                    }
                }
                else
                {
                    result = KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }
            }
            catch (Exception exc1)
            {

                throw;
            }
            finally
            {
                // Releases any reader still open after an exception part-way through the per-key
                // loop, then the connection.
                if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }
                if (objMySqlConnection != null) objMySqlConnection.Close();
            }
            return result;
        }

        #endregion

        #region FUNCTION_UPDATE_PURCHASE_TRANSCATION_ADDRESS_DETAILS

        /// <summary>
        /// Lets a user of type 4 replace the name and address on one of their purchase
        /// transactions. The UPDATE is parameterized and selects the row by item_number. It changes
        /// a row only when the row's key is linked to the token's user.
        /// </summary>
        private string update_purchase_transaction_address_details(string strXMLParameters)
        {
            string result = "";

            MySqlConnection objMySqlConnection = null;
            MySqlDataReader objSqlDataReader = null;
            MySqlCommand objSqlCommand = null;
            try
            {
                XmlDocument xmldoc = new XmlDocument();
                xmldoc.LoadXml(strXMLParameters);
                string strtoken = xmldoc.SelectSingleNode("/jalnofen/parameters/strtoken").InnerText;
                // item_number must be numeric text. It is converted with Convert.ToInt64 before
                // the update, and non-numeric input throws FormatException to the caller.
                string item_number = xmldoc.SelectSingleNode("/jalnofen/parameters/item_number").InnerText;
                string strFirstName = xmldoc.SelectSingleNode("/jalnofen/parameters/strFirstName").InnerText;
                string strLastName = xmldoc.SelectSingleNode("/jalnofen/parameters/strLastName").InnerText;
                string strAddress1 = xmldoc.SelectSingleNode("/jalnofen/parameters/strAddress1").InnerText;
                string strAddress2 = xmldoc.SelectSingleNode("/jalnofen/parameters/strAddress2").InnerText;
                string strCity = xmldoc.SelectSingleNode("/jalnofen/parameters/strCity").InnerText;
                string strZip = xmldoc.SelectSingleNode("/jalnofen/parameters/strZip").InnerText;
                string strCountry = xmldoc.SelectSingleNode("/jalnofen/parameters/strCountry").InnerText;
                string strState = xmldoc.SelectSingleNode("/jalnofen/parameters/strState").InnerText;


                string strConn = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                objMySqlConnection = KSupportFunctions.fnMySqlConnection(strConn);

                objMySqlConnection.Open();

                string strQuery = "";

                long loginUserMasterID = KSupportFunctions.fnCheckTokenValidity(strtoken, objMySqlConnection);
                int iLoginUserType = KAuth.fnGetUserTypeFromUserId(loginUserMasterID, objMySqlConnection);

                if (loginUserMasterID != -1)
                {
                    if (iLoginUserType == 4)
                    {
                        // The IN subquery keeps a user from changing another user's transaction. A
                        // non-matching item_number or key changes zero rows.
                        strQuery = "UPDATE purchase_transactions SET address1=@address1, address2=@address2, city=@city, state=@state, country=@country, first_name=@first_name, last_name=@last_name, zip=@zip WHERE item_txn_id=@item_txn_id AND keys_id IN (SELECT keys_id FROM r_retail_users_keys WHERE user_master_id=@user_master_id)";
                        objSqlCommand = new MySqlCommand(strQuery, objMySqlConnection);
                        objSqlCommand.Parameters.Add("@item_txn_id", MySqlDbType.Int64).Value = Convert.ToInt64(item_number);
                        objSqlCommand.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = loginUserMasterID;
                        objSqlCommand.Parameters.Add("@first_name", MySqlDbType.VarChar).Value = strFirstName;
                        objSqlCommand.Parameters.Add("@last_name", MySqlDbType.VarChar).Value = strLastName;
                        objSqlCommand.Parameters.Add("@address1", MySqlDbType.VarChar).Value = strAddress1;
                        objSqlCommand.Parameters.Add("@address2", MySqlDbType.VarChar).Value = strAddress2;
                        objSqlCommand.Parameters.Add("@city", MySqlDbType.VarChar).Value = strCity;
                        objSqlCommand.Parameters.Add("@zip", MySqlDbType.VarChar).Value = strZip;
                        objSqlCommand.Parameters.Add("@country", MySqlDbType.VarChar).Value = strCountry;
                        objSqlCommand.Parameters.Add("@state", MySqlDbType.VarChar).Value = strState;
                        // The affected-row count is not read, so zero updated rows still produces
                        // the success result below.
                        objSqlCommand.ExecuteNonQuery();


                        result = KHelper.fnGenerateReturnXML("jalnofen", "true", "ok", KReturnCodes.JALNOFEN_SUCCESS);
                    }
                    else
                    {
                        result = KHelper.fnGenerateReturnXML("jalnofen", "false", "This function is not available for the logged in user", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                    }
                }
                else
                {
                    result = KHelper.fnGenerateReturnXML("jalnofen", "false", "Token is invalid", KReturnCodes.ERROR_TOKEN_NOT_VALID);
                }
            }
            catch (Exception exc1)
            {

                throw;
            }
            finally
            {
                // No reader is opened in this handler, so only the connection close has an effect.
                if (objSqlDataReader != null) { objSqlDataReader.Close(); objSqlDataReader = null; }
                if (objMySqlConnection != null) objMySqlConnection.Close();
            }
            return result;
        }

        #endregion
    }
}
