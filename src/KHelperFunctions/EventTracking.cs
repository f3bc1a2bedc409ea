/*
 * Keeps the details of one event, fixed at construction, and inserts them as one event_tracking
 * row. The insert runs either on a connection the caller already has open or on a short-lived
 * connection of its own.
 */
using System;
using MySql.Data.MySqlClient;

namespace KHelperFunctions
{
    /// <summary>
    /// One event of an identity (for example "NEW IDENTITY"), kept in the event_tracking table.
    /// </summary>
    public class EventTracking
    {
        private readonly string strEventName;
        private readonly DateTime dtEventUtc;
        private readonly string strEmail;
        private readonly string strIP;

        /// <summary>
        /// The time goes into event_time as given; no conversion is made.
        /// </summary>
        public EventTracking(string _strEventName, DateTime _dtEventUtc, string _strEmail, string _strIP)
        {
            strEventName = _strEventName;
            dtEventUtc = _dtEventUtc;
            strEmail = _strEmail;
            strIP = _strIP;
        }

        /// <summary>
        /// Inserts the row on the given connection, or on one of its own when that is null.
        /// Errors are logged and give false.
        /// </summary>
        public bool fnInsertEventTrackingRecordToDB(MySqlConnection connection)
        {
            // Set only when this method opens the connection, so finally closes just that one and
            // leaves a passed-in connection open for the caller.
            MySqlConnection ownConnection = null;
            try
            {
                if (connection == null)
                {
                    ownConnection = new MySqlConnection(ConfigReader.ConfigReader.fnReadConnectionString("quatefendb"));
                    ownConnection.Open();
                    connection = ownConnection;
                }
                MySqlCommand command = new MySqlCommand("INSERT INTO event_tracking (event_name, event_time, email, ip) VALUES (@event_name, @event_time, @email, @ip)", connection);
                command.Parameters.Add("@event_name", MySqlDbType.VarChar).Value = strEventName;
                command.Parameters.Add("@event_time", MySqlDbType.DateTime).Value = dtEventUtc;
                command.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmail;
                command.Parameters.Add("@ip", MySqlDbType.VarChar).Value = strIP;
                // True only when exactly one row was inserted.
                return command.ExecuteNonQuery() == 1;
            }
            catch (Exception ex)
            {
                // The event name and email go into the log to identify the failed row; the caller
                // sees only false.
                KHelper.fnCaptureExceptionToLogs("EventTracking", "Application", "fnInsertEventTrackingRecordToDB", ex, strEventName + " " + strEmail);
                return false;
            }
            finally
            {
                // Runs after the return value is computed, on success and on failure alike.
                if (ownConnection != null) { ownConnection.Close(); }
            }
        }
    }
}
