/*
 * Adds computed columns to XML result rows and answers related account, domain and licence lookups
 * against a MySQL database. The methods taking strRows wrap the fragment in a temporary root
 * element so it parses as one document. They then visit each row_data element under that root,
 * read an id child, call a lookup and append the answer to the row. Finally they serialize the
 * document and strip the wrapper tags off again. Lookups that open their own connection read the
 * "quatefendb" connection string and close the connection in finally.
 * fnGetInvitationAcceptanceStatus, fnIsCompanyNameUnique and fnIsDomainUnique use the caller's
 * open connection and leave it open.
 */
using System;
using System.Linq;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;


using System.Xml.Serialization;
using System.Security.Cryptography;

using MySql.Data.MySqlClient;
using KHelperFunctions;
using ConfigReader;
namespace LordaVel
{
    public partial class KSupportFunctions
    {
        bool fnUpdatePasswordsOnKeys(long nUserID, string oldPassword, string newPassword)
        {
            bool bResult = true;
            return bResult;
        }





        /// <summary>
        /// For each row, appends an active_corporate_accounts element holding
        /// fnGetActiveCorporateAccounts(user_master_id) as text. Only that one element is added per
        /// row. The input must be well-formed XML once wrapped in a single root element.
        /// </summary>
        public static string fnGetActiveCorporateAndIndividualAccountCounts(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                // Wrapping lets LoadXml accept several top-level row_data elements, which on their
                // own would be rejected as multiple roots. An empty strRows gives a root with no
                // rows, so the loop does nothing.
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                // Only row_data elements that are direct children of the wrapper match. Nested
                // row_data elements are left as they are.
                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string nUserMasterId = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    // SelectSingleNode returns null when a row has no user_master_id child, so
                    // reading InnerText throws. The catch below rethrows it and the whole call
                    // fails with no partial output.
                    nUserMasterId = xnCurrentRow.SelectSingleNode("user_master_id").InnerText;


                    XmlElement resultelement_active_corport_accounts = xmlresultdoc.CreateElement("active_corporate_accounts");
                    // The lookup result is set as InnerText, so any markup characters in it are
                    // escaped as text rather than parsed.
                    resultelement_active_corport_accounts.InnerText = KSupportFunctions.fnGetActiveCorporateAccounts(nUserMasterId);




                    // AppendChild puts the new element after the row's existing columns.
                    xnCurrentRow.AppendChild(resultelement_active_corport_accounts);




                }

                // InnerXml serializes the whole document including the wrapper element, so the two
                // Replace calls below remove its opening and closing tags.
                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                // A bare throw keeps the original stack trace. strResult is returned only when
                // every row succeeded.
                throw;
            }
            return strResult;
        }


        /// <summary>
        /// Works like fnGetActiveCorporateAndIndividualAccountCounts but takes the value from
        /// fnGetActiveCorporateAccountsForDistributor. It writes the same element name, so the
        /// output does not show which lookup produced it.
        /// </summary>
        internal static string fnGetActiveCorporateAndIndividualAccountCountsForDistributor(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string nUserMasterId = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    nUserMasterId = xnCurrentRow.SelectSingleNode("user_master_id").InnerText;


                    XmlElement resultelement_active_corport_accounts = xmlresultdoc.CreateElement("active_corporate_accounts");
                    resultelement_active_corport_accounts.InnerText = KSupportFunctions.fnGetActiveCorporateAccountsForDistributor(nUserMasterId);



                    xnCurrentRow.AppendChild(resultelement_active_corport_accounts);




                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }
        /// <summary>
        /// Appends emails_count to each row from its domain_id. fnGetActiveEmailsCountForDomainID
        /// opens and closes its own connection on every call, so a fragment of N rows makes N
        /// connections one after another.
        /// </summary>
        public static string fnGetEmailCountsForTheDomains(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strDomainID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strDomainID = xnCurrentRow.SelectSingleNode("domain_id").InnerText;


                    // The element written is emails_count, whatever the local variable is called.
                    XmlElement resultelement_max_emails_allowed = xmlresultdoc.CreateElement("emails_count");
                    resultelement_max_emails_allowed.InnerText = KSupportFunctions.fnGetActiveEmailsCountForDomainID(strDomainID);




                    xnCurrentRow.AppendChild(resultelement_max_emails_allowed);




                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }

        /// <summary>
        /// Marks each row's keys_id as "Accepted" when at least one r_retail_users_keys row has
        /// that keys_id, and "Not accepted" otherwise. The connection must already be open; it is
        /// used for every row and is not closed here.
        /// </summary>
        public static string fnGetInvitationAcceptanceStatus(string strRows,MySqlConnection connection)
        {
            string strResult = strRows;

            MySqlDataReader dr = null;

            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strKeysID= "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strKeysID = xnCurrentRow.SelectSingleNode("keys_id").InnerText;


                    XmlElement resultelement_invitation_status = xmlresultdoc.CreateElement("invitation_status");

                    string strInvitationCommand = "SELECT user_master_id from r_retail_users_keys WHERE keys_id=@keys_id";
                    MySqlCommand invitationCommand = new MySqlCommand(strInvitationCommand, connection);
                    // keys_id is passed as the string read from the XML, not converted to a
                    // number.
                    invitationCommand.Parameters.AddWithValue("@keys_id", strKeysID);

                    dr = invitationCommand.ExecuteReader();
                    // Only whether a row exists matters; the user_master_id value returned is
                    // never read.
                    if (dr.Read())
                    {
                        resultelement_invitation_status.InnerText = "Accepted";
                        
                    }
                    else
                    {
                        resultelement_invitation_status.InnerText = "Not accepted";
                    }

                    // The reader must be closed before the next row's ExecuteReader, because a
                    // MySqlConnection allows only one open reader at a time. Without this the
                    // second row would fail.
                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }



                    xnCurrentRow.AppendChild(resultelement_invitation_status);




                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                // This covers an exception thrown while a reader is open. The caller's connection
                // is still left open.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            return strResult;
        }

        /// <summary>
        /// Unlike the other row enrichers, appends raw XML text rather than a single element. The
        /// string from fnGetGWADetailsForTheDomainID is concatenated onto the row's content.
        /// </summary>
        public static string fnGetGWADetailsForTheDomains(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strDomainID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strDomainID = xnCurrentRow.SelectSingleNode("domain_id").InnerText;


                    // Assigning InnerXml reparses the row's whole content with the GWA elements
                    // after the existing children. A malformed returned string throws
                    // XmlException. Only the row's children are replaced, so the row node stays in
                    // xnlNodes and the loop goes on.
                    xnCurrentRow.InnerXml = xnCurrentRow.InnerXml + fnGetGWADetailsForTheDomainID(strDomainID);



                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }
        /// <summary>
        /// Joins r_domains_gwa to gwa for the domain and returns parameter XML from
        /// KParameterXmlGenerator. Both branches add bGWAConfigured followed by the same ten fields
        /// in the same order, so a consumer always finds the same set of parameters. A NULL column
        /// or a missing row gives an empty value.
        /// </summary>
        public static string fnGetGWADetailsForTheDomainID(string strDomainID)
        {
            string strResult = "";

            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader dr = null;

            try
            {

                string strTempConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strTempConnection);
                connection.Open();

                KParameterXmlGenerator xmlparameters = new KParameterXmlGenerator();


                string strTemp = "SELECT gwa.* FROM r_domains_gwa, gwa WHERE r_domains_gwa.domain_id=@domain_id AND r_domains_gwa.gwa_id=gwa.gwa_id";
                command = new MySqlCommand(strTemp, connection);
                command.Parameters.AddWithValue("@domain_id", strDomainID);

                dr = command.ExecuteReader();
                // If several gwa rows are linked to the domain, only the first one the server
                // returns is used.
                if (dr.Read())
                {

                    xmlparameters.fnAddParameter("bGWAConfigured", "True", true);
                    // Each column is checked for DBNull so a NULL is written as an empty parameter
                    // value rather than read as data.
                    if (!DBNull.Value.Equals(dr["url"]))
                    {
                        xmlparameters.fnAddParameter("url", dr["url"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("url", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["type"]))
                    {
                        xmlparameters.fnAddParameter("type", dr["type"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("type", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["exchangeurl"]))
                    {
                        xmlparameters.fnAddParameter("exchangeurl", dr["exchangeurl"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("exchangeurl", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["exchangedomain"]))
                    {
                        xmlparameters.fnAddParameter("exchangedomain", dr["exchangedomain"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("exchangedomain", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["server"]))
                    {
                        xmlparameters.fnAddParameter("server", dr["server"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("server", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["port"]))
                    {
                        xmlparameters.fnAddParameter("port", dr["port"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("port", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["isssl"]))
                    {
                        xmlparameters.fnAddParameter("isssl", dr["isssl"].ToString(), true);
                    }
                    else
                    {
                        xmlparameters.fnAddParameter("isssl", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["smtpserver"]))
                    {
                        xmlparameters.fnAddParameter("smtpserver", dr["smtpserver"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("smtpserver", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["smtpport"]))
                    {
                        xmlparameters.fnAddParameter("smtpport", dr["smtpport"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("smtpport", "", true);
                    }
                    if (!DBNull.Value.Equals(dr["smtpissecured"]))
                    {
                        xmlparameters.fnAddParameter("smtpissecured", dr["smtpissecured"].ToString(), true);
                    }
                    else {
                        xmlparameters.fnAddParameter("smtpissecured", "", true);
                    }

                }
                else
                {

                    // With no linked row, the flag is "False" and every field is empty, keeping
                    // the same order as the found branch.
                    xmlparameters.fnAddParameter("bGWAConfigured", "False", true);

                    xmlparameters.fnAddParameter("url", "", true);
                    xmlparameters.fnAddParameter("type", "", true);
                    xmlparameters.fnAddParameter("exchangeurl", "", true);
                    xmlparameters.fnAddParameter("exchangedomain", "", true);
                    xmlparameters.fnAddParameter("server", "", true);
                    xmlparameters.fnAddParameter("port", "", true);
                    xmlparameters.fnAddParameter("isssl", "", true);
                    xmlparameters.fnAddParameter("smtpserver", "", true);
                    xmlparameters.fnAddParameter("smtpport", "", true);
                    xmlparameters.fnAddParameter("smtpissecured", "", true);

                }


                strResult = xmlparameters.fnGetXml("");
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                // The reader is closed before the connection, on both success and failure.
                if (connection != null)
                {
                    connection.Close();
                }

            }
            return strResult;
        }

        /// <summary>
        /// Counts keysdata rows linked to the domain through r_domain_keys whose deleted flag is
        /// false, and returns the count as a string. For example, three linked keys with one
        /// deleted give "2".
        /// </summary>
        public static string fnGetActiveEmailsCountForDomainID(string strDomainID)
        {
            // "0" is the starting value, but count(*) without GROUP BY returns one row even when
            // nothing matches, so the read below normally replaces it.
            string strResult = "0";

            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader dr = null;

            try
            {

                string strTempConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strTempConnection);
                connection.Open();


                string strTemp = "SELECT count(*) as c FROM r_domain_keys,keysdata WHERE keysdata.deleted = false AND r_domain_keys.keys_id=keysdata.keys_id AND r_domain_keys.domain_id=@domain_id";

                command = new MySqlCommand(strTemp, connection);
                command.Parameters.AddWithValue("@domain_id", strDomainID);

                dr = command.ExecuteReader();
                if (dr.Read())
                {
                    strResult = dr["c"].ToString();
                }
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return strResult;
        }

        /// <summary>
        /// Appends two elements to each row: managed_by, holding the owner's name, and
        /// max_emails_allowed. Both are added in that order after the existing columns.
        /// </summary>
        public static string fnGetOwnerNames(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strOwnerID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strOwnerID = xnCurrentRow.SelectSingleNode("owner_id").InnerText;


                    XmlElement resultelement_owner_name = xmlresultdoc.CreateElement("managed_by");
                    // Trim means an owner_id of only spaces is treated as empty and skips
                    // fnGetOwnerName, leaving managed_by empty.
                    if (strOwnerID.Trim() != "")
                        resultelement_owner_name.InnerText = fnGetOwnerName(strOwnerID);
                    else
                        resultelement_owner_name.InnerText = "";



                    xnCurrentRow.AppendChild(resultelement_owner_name);


                    XmlElement resultelement_max_emails_allowed = xmlresultdoc.CreateElement("max_emails_allowed");
                    // max_emails_allowed is set to the fixed text "0" with no lookup.
                    resultelement_max_emails_allowed.InnerText = "0";




                    xnCurrentRow.AppendChild(resultelement_max_emails_allowed);




                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }


        /// <summary>
        /// Appends strGSGUsageData to each row from fnGetGSGUsage, called with user_master_id
        /// converted to a long.
        /// </summary>
        internal static string fnGetGSGUsageData(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strID = xnCurrentRow.SelectSingleNode("user_master_id").InnerText;


                    XmlElement resultelement_gsg_usage = xmlresultdoc.CreateElement("strGSGUsageData");
                    // A blank or whitespace-only id skips the lookup. A non-numeric id such as
                    // "12a" makes Convert.ToInt64 throw FormatException and fails the whole call.
                    if(strID.Trim()!="")
                        resultelement_gsg_usage.InnerText = fnGetGSGUsage( Convert.ToInt64( strID));
                    else
                        resultelement_gsg_usage.InnerText = "";



                    xnCurrentRow.AppendChild(resultelement_gsg_usage);

                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }


        /// <summary>
        /// Appends domains to each row with a comma-separated list of the user's non-deleted
        /// domains.
        /// </summary>
        public static string fnGetDomainsOwned(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strID = xnCurrentRow.SelectSingleNode("user_master_id").InnerText;


                    XmlElement resultelement_ownedby = xmlresultdoc.CreateElement("domains");
                    // IsNullOrEmpty is used here instead of Trim, so an id made only of spaces is
                    // still passed to the lookup.
                    if (!string.IsNullOrEmpty(strID))
                        resultelement_ownedby.InnerText = fnGetDomainsOwnedByUserMasterID(strID);
                    else
                        resultelement_ownedby.InnerText = "";



                    xnCurrentRow.AppendChild(resultelement_ownedby);

                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }
        /// <summary>
        /// Builds a comma-separated list of every non-deleted domain for the user. The query has no
        /// ORDER BY, so the order is whatever the server returns.
        /// </summary>
        public static string fnGetDomainsOwnedByUserMasterID(string strUserMasterID)
        {
            string strResult = "";

            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader dr = null;

            try
            {

                string strTempConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strTempConnection);
                connection.Open();


                string strTemp = "SELECT * FROM domains WHERE user_master_id =@user_master_id AND deleted=false";

                command = new MySqlCommand(strTemp, connection);
                command.Parameters.AddWithValue("@user_master_id", strUserMasterID);

                dr = command.ExecuteReader();
                while (dr.Read())
                {
                    // Each domain is followed by a comma, e.g. rows a and b give "a,b," before
                    // trimming. No rows leave the result as "".
                    strResult+=dr["domain"].ToString()+",";
                }
                // TrimEnd drops the trailing comma, turning "a,b," into "a,b".
                if (!string.IsNullOrEmpty(strResult))
                    strResult = strResult.TrimEnd(",".ToCharArray());

                // Closing here as well as in finally is harmless: the reader is set to null, so
                // finally skips it.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return strResult;
        }


        /// <summary>
        /// Appends license to each row with the label from fnGetValidLicenseName. A blank or
        /// whitespace-only user_master_id writes an empty label.
        /// </summary>
        internal static string fnGetLicensingDetails(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strID = xnCurrentRow.SelectSingleNode("user_master_id").InnerText;


                    XmlElement resultelement_license = xmlresultdoc.CreateElement("license");
                    if (strID.Trim() != "")
                        resultelement_license.InnerText = fnGetValidLicenseName(strID);
                    else
                        resultelement_license.InnerText = "";



                    xnCurrentRow.AppendChild(resultelement_license);

                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }
        /// <summary>
        /// Reads the user's corp_license rows with status 0. The first row's license_type picks the
        /// label, and every further row is counted and added as "+N". With no rows the label is
        /// "Add license". The query has no ORDER BY, so which row counts as first depends on the
        /// server.
        /// </summary>
        public static string fnGetValidLicenseName(string strID)
        { 
            string license_name = "";
            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader dr = null;
            try
            {
                string strTempConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strTempConnection);
                connection.Open();

                string command2 = "SELECT * FROM corp_license WHERE user_master_id =@user_master_id AND status=0";

                command = new MySqlCommand(command2, connection);
                command.Parameters.AddWithValue("@user_master_id", strID);
                dr = command.ExecuteReader();
                // HasRows separates "no licence at all" from "licence rows exist" before reading
                // any row.
                if (dr.HasRows)
                {
                    bool flag = false;

                    int count = 0;
                    while (dr.Read())
                    {
                        // flag is false only on the first row. That row sets the label, and every
                        // later row just increments count.
                        if (flag == false)
                        {
                            flag = true;
                            // license_type is read as text then parsed, so a NULL value becomes ""
                            // and Convert.ToInt32 throws FormatException.
                            int iLicenseType = Convert.ToInt32(dr["license_type"].ToString());
                            switch (iLicenseType)
                            {
                                case 0:
                                    license_name = "Free Trial - Max 5 Identities for 30 days";
                                    break;
                                case 1:
                                    license_name = "Proof of Concept - Max 25 Identities for 30 days";
                                    break;
                                case 2:
                                    license_name = "Pilot - Max 50 Identities for 60 days";
                                    break;
                                case 3:
                                    license_name = "Subscription - Paid 365 days";
                                    break;
                                // An unmapped type gives an empty label. With extra rows, the
                                // result is only the suffix, e.g. "+1".
                                default:
                                    license_name = "";
                                    break;
                            }
                            
                        }
                        else count++;
                    }
                    // count excludes the first row. Three rows whose first has type 2 give "Pilot
                    // - Max 50 Identities for 60 days+2".
                    if (count != 0) license_name += "+" + count.ToString();
                }
                else
                {
                    license_name = "Add license";
                }


            }
            catch (Exception)
            {
                throw;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return license_name;
        }

        /// <summary>
        /// Opens one connection for all rows and, for each non-blank keys_id, copies the matching
        /// service_accounts columns into the row as child elements. Every row then gets
        /// bIsServiceAccount as "True" or "False". The caller's XML and this connection are the
        /// only state shared across iterations.
        /// </summary>
        public static string fnGetServiceAccountDetails(string strRows)
        {


            string strResult = strRows;
            MySqlConnection connection = null;
            MySqlDataReader dr = null;
            MySqlCommand command = null;

            try
            {

                string strTempConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strTempConnection);
                connection.Open();

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");



                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strKeysID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {

                    strKeysID = xnCurrentRow.SelectSingleNode("keys_id").InnerText;

                    bool bIsServiceAccount = false;
                    if (strKeysID.Trim() != "")
                    {
                        string strTemp = "SELECT * FROM service_accounts WHERE keys_id=@keys_id";


                        command = new MySqlCommand(strTemp, connection);
                        // The parameter is typed Int64 here, unlike the string parameters used
                        // elsewhere. A non-numeric keys_id throws FormatException and fails the
                        // whole call.
                        command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysID);


                        dr = command.ExecuteReader();
                        // HasRows decides the flag. Any match makes the row a service account even
                        // before its columns are read.
                        if (dr.HasRows)
                        {

                            bIsServiceAccount = true;
                            while (dr.Read())
                            {


                                // Each column name becomes an element name, so every column must
                                // have a name that is valid in XML or CreateElement throws. If
                                // several service_accounts rows match, their columns are appended
                                // again for each row.
                                for (int i = 0; i < dr.FieldCount; i++)
                                {

                                    string strColumnName = dr.GetName(i);

                                    // keys_id and user_master_id are skipped from the copy.
                                    if(strColumnName!="keys_id" && strColumnName!="user_master_id")
                                    {
                                    string strFieldValue = dr[strColumnName].ToString();

                                    XmlElement resultelement_fieldname = xmlresultdoc.CreateElement(strColumnName);
                                    resultelement_fieldname.InnerText = strFieldValue;
                                    xnCurrentRow.AppendChild(resultelement_fieldname);
                                    }
                                }


                            }
                        }

                        // The reader is closed before the next row's query, because the shared
                        // connection can hold only one open reader.
                        if (dr != null)
                        {
                            dr.Close();
                            dr = null;
                        }
                    }
// Added whether or not keys_id was blank, so every row ends with this flag, after any copied
// columns.
XmlElement resultelement_isserviceaccount = xmlresultdoc.CreateElement("bIsServiceAccount");
                    resultelement_isserviceaccount.InnerText = bIsServiceAccount.ToString();
                    xnCurrentRow.AppendChild(resultelement_isserviceaccount);


                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;



            }
            catch (Exception)
            {

                throw;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
            return strResult;
        }



        /// <summary>
        /// Adds subscription_no, license_id, valid_until and quatefenringcount to each row, in that
        /// order, from its keys_id.
        /// </summary>
        public static string fnGetSubscriptionNoAndQuatefenRingDetails(string strRows)
        {
            string strResult = strRows;
            try
            {

                XmlDocument xmlresultdoc = new XmlDocument();
                xmlresultdoc.LoadXml("<dummy>" + strRows + "</dummy>");

                XmlNodeList xnlNodes = xmlresultdoc.SelectNodes("/dummy/row_data");


                string strKeysID = "";

                foreach (XmlNode xnCurrentRow in xnlNodes)
                {
                    // These are reset on every row, so a row with a blank keys_id gets "", "", ""
                    // and 0 rather than the previous row's values. The "Assign" and "-1" defaults
                    // apply only when fnGetSubscriptionNoForKeyID is called.
                    string strSubscriptionNo= "";
string license_no="";
string validuntil="";
int nQuatefenRingKeyCount=0;
                    strKeysID = xnCurrentRow.SelectSingleNode("keys_id").InnerText;
                    // A blank keys_id skips the lookup and the connection it would open.
                    if (strKeysID.Trim() != "")
                    {
                        fnGetSubscriptionNoForKeyID( strKeysID, out strSubscriptionNo, out license_no,out validuntil,out nQuatefenRingKeyCount);
                    }
                    


                    XmlElement resultelement_subscriptionno = xmlresultdoc.CreateElement("subscription_no");//license_type+user_master_id+license_id
                    resultelement_subscriptionno.InnerText = strSubscriptionNo;



                    xnCurrentRow.AppendChild(resultelement_subscriptionno);




                    XmlElement resultelement_license_no = xmlresultdoc.CreateElement("license_id");
                    resultelement_license_no.InnerText = license_no;



                    xnCurrentRow.AppendChild(resultelement_license_no);



                    XmlElement resultelement_validuntil = xmlresultdoc.CreateElement("valid_until");
                    resultelement_validuntil.InnerText = validuntil;



                    xnCurrentRow.AppendChild(resultelement_validuntil);




                    XmlElement resultelement_quatefenringcount = xmlresultdoc.CreateElement("quatefenringcount");
                    // The count is written in decimal form, e.g. "0" when the key has no
                    // quatefenring rows.
                    resultelement_quatefenringcount.InnerText = nQuatefenRingKeyCount.ToString();



                    xnCurrentRow.AppendChild(resultelement_quatefenringcount);



                }

                strRows = xmlresultdoc.InnerXml;

                strRows = strRows.Replace("<dummy>", "");
                strRows = strRows.Replace("</dummy>", "");
                strResult = strRows;
            }
            catch (Exception)
            {

                throw;
            }
            return strResult;
        }

        /// <summary>
        /// Looks up the licence linked to a key and how many quatefenring rows that key has.
        /// Defaults are set before the connection opens, so they hold whenever no licence row is
        /// found.
        /// </summary>
        public static void fnGetSubscriptionNoForKeyID(string strKeysID, out string strSubscriptionNo, out string license_no, out string validuntil, out int nQuatefenRingKeyCount)
        {

            MySqlConnection connection = null;
            MySqlCommand command = null;
            MySqlDataReader dr = null;
            strSubscriptionNo = "Assign"; 
            license_no="-1";
            validuntil="";
            nQuatefenRingKeyCount=0;

            try
            {

                string strTempConnection = ConfigReader.ConfigReader.fnReadConnectionString("quatefendb");
                connection = fnMySqlConnection(strTempConnection);
                connection.Open();

                string strTemp = "SELECT corp_license.license_type,corp_license.user_master_id, corp_license.license_id,corp_license.days,corp_license.start_date FROM corp_license,license_keys WHERE license_keys.keys_id=@keys_id AND corp_license.license_id=license_keys.license_id";

                command = new MySqlCommand(strTemp, connection);
                command.Parameters.AddWithValue("@keys_id", strKeysID);

                dr = command.ExecuteReader();
                // Only the first joined row is used if the key is linked to several licences.
                if (dr.Read())
                {
                    // The three values are joined without separators, so license_type 3, user 42
                    // and licence 7 give "3427".
                    strSubscriptionNo = dr["license_type"].ToString() + dr["user_master_id"].ToString() + dr["license_id"].ToString();
                    license_no = dr["license_id"].ToString();
                    // days is parsed from text, so a NULL becomes "" and Convert.ToInt32 throws.
                    int days = Convert.ToInt32(dr["days"].ToString());
                    DateTime dStartDate = KHelper.fnConvertToDateTimeAsDateTime(dr["start_date"].ToString());

                    // The end date is start_date plus days. For example, 30 days gives the date 30
                    // days after the start, written as day/month/year.
                    DateTime dEndDate = dStartDate.AddDays(days);
                    validuntil = dEndDate.ToString("dd/MM/yyyy");
                    // An end date earlier than the current UTC time gets " ~ Expired!" appended to
                    // the formatted date.
                    if (dEndDate < DateTime.UtcNow)
                    {
                        validuntil = validuntil + " ~ Expired!";
                    }
                }
                // The first reader must be closed before the count query runs on the same
                // connection.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                strTemp = "SELECT count(*) as c FROM quatefenring WHERE keys_id=@keys_id";

                command = new MySqlCommand(strTemp, connection);
                
                // This query types keys_id as Int64, so a non-numeric key that passed the string
                // parameter above throws FormatException here.
                command.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(strKeysID);



                dr = command.ExecuteReader();
                // count(*) returns exactly one row, so the read succeeds and sets the count, zero
                // included.
                if (dr.Read())
                {
                    nQuatefenRingKeyCount = Convert.ToInt32(dr["c"].ToString());
                }
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {

                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
                if (connection != null)
                {
                    connection.Close();
                }
            }
        }

        /// <summary>
        /// Returns true when no non-deleted user_master row has this company_name. Given
        /// strCompanyUsersID, that user's own row is excluded, so an account can keep its current
        /// name when updated. Uses the caller's open connection and does not close it.
        /// </summary>
        public static bool fnIsCompanyNameUnique(string strCompanyName, MySqlConnection connection, string strCompanyUsersID = "")
        {
            bool bResult = false;
            MySqlDataReader dr = null;
            try
            {


                string strTemp;
                MySqlCommand commandEmail;
                // The query text and the @user_master_id parameter are chosen by the same check,
                // so the parameter is added only when the query refers to it.
                if (strCompanyUsersID != "")
                {
                    strTemp = @"SELECT company_name FROM user_master WHERE user_master_id != @user_master_id AND company_name=@company_name and deleted=false";
                }
                else
                {
                    strTemp = @"SELECT company_name FROM user_master WHERE company_name=@company_name and deleted=false";
                }

                commandEmail = new MySqlCommand(strTemp, connection);
                if (strCompanyUsersID != "")
                {
                    commandEmail.Parameters.AddWithValue("@user_master_id", strCompanyUsersID);
                }
                commandEmail.Parameters.AddWithValue("@company_name", strCompanyName);
                dr = commandEmail.ExecuteReader();
                // Any returned row means another active account already uses the name.
                if (dr.HasRows)
                {
                    bResult = false;//means is not unique....

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                }
                else
                {
                    bResult = true;//means no such company name exists and it is unique
                }
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;

                }
            }

            return bResult;

        }

        /// <summary>
        /// Checks a domain in up to two steps and reports through bDomainExistsInKeysData whether
        /// the second step is what rejected it. The first step looks in domains, excluding
        /// strDomainID when one is given. Uses the caller's open connection and leaves it open.
        /// </summary>
        public static bool fnIsDomainUnique(string strDomainName, MySqlConnection connection,ref bool bDomainExistsInKeysData, string strDomainID = "")
        {
            bool bResult = false;
            // The ref flag is reset first, so the caller never reads a value left from an earlier
            // call.
            bDomainExistsInKeysData = false;
            MySqlDataReader dr = null;
            try
            {


                string strTemp;
                MySqlCommand commandEmail;
                if (strDomainID != "")
                {
                    strTemp = @"SELECT domain FROM domains WHERE domain_id != @domain_id AND domain=@domain and deleted=false";
                }
                else
                {
                    strTemp = @"SELECT domain FROM domains WHERE domain=@domain and deleted=false";
                }

                commandEmail = new MySqlCommand(strTemp, connection);
                if (strDomainID != "")
                {
                    commandEmail.Parameters.AddWithValue("@domain_id", strDomainID);
                }
                commandEmail.Parameters.AddWithValue("@domain", strDomainName);
                dr = commandEmail.ExecuteReader();
                // Any non-deleted domains row with the same name, other than the excluded id,
                // makes the domain not unique.
                if (dr.HasRows)
                {
                    bResult = false;//means is not unique....

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                }
                else
                {
                    bResult = true;///means no domain exists here and unique for assign
                }

                // The reader is closed before the possible keysdata query, because the connection
                // can hold only one open reader.
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }

                // The keysdata check runs only for a new domain, meaning no strDomainID, and only
                // when the domains check passed.
                if (bResult && string.IsNullOrEmpty(strDomainID) )
                {
                    //Part 2 is to check in keysdata table for any impacted domain that they may have in sub domain..

                    strTemp = "SELECT * FROM keysdata where email like '%@"+MySqlHelper.EscapeString(strDomainName)+"'";
               // The LIKE pattern matches emails ending in "@" directly followed by the domain. An
               // email whose host is a longer name ending in the domain, without "@" right before
               // it, does not match.
               commandEmail = new MySqlCommand(strTemp, connection);
                dr = commandEmail.ExecuteReader();
                // A match makes the result false and sets bDomainExistsInKeysData true, so the
                // caller can tell this case from a clash in domains.
                if (dr.HasRows)
                {
                    bResult = false;//means is not unique....
                    bDomainExistsInKeysData = true;

                    if (dr != null)
                    {
                        dr.Close();
                        dr = null;
                    }
                }
                }
            }
            catch (Exception)
            {

                throw;
            }
            finally
            {
                if (dr != null)
                {
                    dr.Close();
                    dr = null;
                }
            }

            return bResult;

        }

    }
}
