/*
 * Records one audit event as a database row. Each call opens its own MySQL connection from the
 * quatefendb connection string, inserts the given fields as parameters and closes the connection,
 * so calls share no state and need no particular order.
 */
using System;
using MySql.Data.MySqlClient;

namespace AuditLibrary
{
    public static class Audit
    {
        /// <summary>
        /// Writes one quatefen_audits row, whatever bLogToSQL says: the once-a-day mail check
        /// reads these rows back. Errors are logged, not thrown.
        /// </summary>
        public static void fnWriteToAuditTrial(long nUserID, string strOwnerIdentity, string strDetails, string strAction, string strAgent, string strRecipients, string strSecuredObject, string strOldValue, string strNewValue, string strAffectedIdentity, string strDateTime, bool bLogToSQL)
        {
            try
            {
                // The using block disposes the connection whether the insert succeeds or throws.
                using (MySqlConnection connection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb")))
                {
                    connection.Open();
                    // The row's time comes from the database server's UTC clock at the moment of
                    // the insert, not from the caller.
                    MySqlCommand command = new MySqlCommand("INSERT INTO quatefen_audits (corporate_id, owner_identity, details, action, agent, recipients, secured_object, old_value, new_value, affected_identity, datetime) "
                        + "VALUES (@corporate_id, @owner_identity, @details, @action, @agent, @recipients, @secured_object, @old_value, @new_value, @affected_identity, UTC_TIMESTAMP())", connection);
                    // nUserID is stored in the corporate_id column.
                    command.Parameters.AddWithValue("@corporate_id", nUserID);
                    command.Parameters.AddWithValue("@owner_identity", strOwnerIdentity);
                    command.Parameters.AddWithValue("@details", strDetails);
                    command.Parameters.AddWithValue("@action", strAction);
                    command.Parameters.AddWithValue("@agent", strAgent);
                    command.Parameters.AddWithValue("@recipients", strRecipients);
                    command.Parameters.AddWithValue("@secured_object", strSecuredObject);
                    command.Parameters.AddWithValue("@old_value", strOldValue);
                    command.Parameters.AddWithValue("@new_value", strNewValue);
                    command.Parameters.AddWithValue("@affected_identity", strAffectedIdentity);
                    command.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                // Any failure ends here, from opening the connection to running the insert. It is
                // logged with strDetails for context, and the caller gets no sign of it.
                KHelperFunctions.KHelper.fnCaptureExceptionToLogs("AuditLibrary", "Application", "fnWriteToAuditTrial", ex, strDetails);
            }
        }
    }
}
