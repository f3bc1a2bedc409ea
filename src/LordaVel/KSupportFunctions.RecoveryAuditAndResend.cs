/*
 * Key recovery, audit logging, reseller branding lookup, login checks and invitation resending,
 * all run on an open MySqlConnection supplied by the caller. Every query follows the same pattern:
 * execute a reader, copy the needed values into locals or a list, close the reader, and only then
 * issue the next command. The MySQL connector allows one open reader per connection, so this order
 * must be kept. Each method also closes any reader left open in its finally block.
 * fnResendInvitation is the main consumer of the rest: for domain keys it calls the numeric-ID
 * overload of fnGetResellerLogoURLAndURLToReplace for branding.
 */
using System;
using System.Web;
using MySql.Data.MySqlClient;
using System.Collections.Generic;

namespace LordaVel
{
	public partial class KSupportFunctions
	{
		/// <summary>
		/// Re-protects the domain keys of a user master with strPasswordPlain, in two phases. First
		/// it handles keys flagged generated_new_admin_key through the transaction, then the S/MIME
		/// records marked admin_needs_to_secure_key for every non-deleted domain key. Returns true
		/// when flagged keys were found and the user was marked to back up keys.
		/// </summary>
		static bool fnCheckKeysForRecuperation(
			long nUserMasterID,
			string strPasswordPlain,
			MySql.Data.MySqlClient.MySqlConnection connection)
		{
			// rv becomes true only in the final need_to_back_up_keys step; an exception resets it
			// to false.
			bool rv = false;
			MySqlCommand cmd = null;
			MySqlDataReader dr = null;

			// myTrans is passed by ref to fnReplacePasswordOnSingleKey, so that call may change
			// the variable. Every later commit or rollback checks it for null first, and setting
			// it to null after use is how the method marks the transaction as finished.
			MySqlTransaction myTrans = connection.BeginTransaction();
			try
			{
				string strSQL = "SELECT keysdata.* FROM r_domain_keys,domains,keysdata WHERE keysdata.keys_id=r_domain_keys.keys_id AND r_domain_keys.domain_id=domains.domain_id AND domains.user_master_id=@user_master_id AND keysdata.deleted=false AND keysdata.generated_new_admin_key=true";
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
				dr = cmd.ExecuteReader();

				// IDs are copied into a list and the reader is closed before the loop, because
				// each iteration runs further commands on the same connection.
				List<string> listKeysIDs = new List<string>();
				while (dr.Read())
				{
					string strKeysID = dr["keys_id"].ToString();
					listKeysIDs.Add(strKeysID);
				}
				if (dr != null) { dr.Close(); dr = null; }

				// Process back up of the keys in domains
				bool bBackedUpBit = false;
				// bBackedUpBit turns true as soon as any flagged key exists, before the
				// replacement result for that key is known.
				foreach (string _strKeysID in listKeysIDs)
				{
					bBackedUpBit = true;
					if (!KMaintenance.fnReplacePasswordOnSingleKey(
						ref myTrans,
						connection,
						"<KEY_PASSPHRASE>",
						strPasswordPlain, 
						false, 
						nUserMasterID,
						3L, 
						_strKeysID, 
						false)) 
					{
						// Rollback followed by setting null keeps the finally block from rolling
						// back a second time; break then abandons the remaining flagged keys.
						if (myTrans != null) { myTrans.Rollback(); myTrans = null; }

						string strErr = "Could not replace the password on the key for user master id:" + nUserMasterID.ToString();
						KHelperFunctions.KHelper.fnCaptureInfoToLogs("<Potential Error>: " + strErr);
						break;
					}
					else
					{
						// Clearing generated_new_admin_key keeps this key out of the first query
						// on a later run.
						strSQL = "UPDATE keysdata SET generated_new_admin_key=false,modified=@modified WHERE keys_id=@keys_id";
						cmd = new MySqlCommand(strSQL, connection);
						cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(_strKeysID);
						cmd.Parameters.Add("@modified", MySqlDbType.Datetime).Value = DateTime.UtcNow;
						cmd.ExecuteNonQuery();

						// Only the first successful key reaches Commit. Once myTrans is null, the
						// commits after later keys and in the phases below are skipped.
						if(myTrans != null) 
						{ 
							myTrans.Commit();
							myTrans = null;
						}
					}
				}

				// The second phase covers every non-deleted domain key of the user master, not
				// only those flagged in the first query.
				strSQL = "SELECT keysdata.* FROM r_domain_keys,domains,keysdata WHERE keysdata.keys_id=r_domain_keys.keys_id AND r_domain_keys.domain_id=domains.domain_id AND domains.user_master_id=@user_master_id AND keysdata.deleted=false";
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
				dr = cmd.ExecuteReader();

				List<string> listDomainsKeysIDs = new List<string>();
				while (dr.Read())
				{
					string strKeysID = dr["keys_id"].ToString();
					listDomainsKeysIDs.Add(strKeysID);
				}
				if (dr != null) { dr.Close(); dr = null; }

				foreach(string _strKeysID in listDomainsKeysIDs)
				{
					// -1 means no pending quatefenring row. The && below then short-circuits, so
					// the password is replaced only when a row was read. Only the first matching
					// row per key is used.
					long nKeysID = -1;
					strSQL = "SELECT * from quatefenring where keys_id=@keys_id AND admin_needs_to_secure_key=true";
					cmd = new MySqlCommand(strSQL, connection);
					cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(_strKeysID);
					dr = cmd.ExecuteReader();
					if(dr.Read())
					{
						// Holds quatefenring_id, not keys_id, and is passed as such to
						// fnReplacePasswordOnSMIMEKey and the update.
						nKeysID = Convert.ToInt64(dr["quatefenring_id"].ToString());
					}
					if(dr != null) { dr.Close(); dr = null; }
					
					// The final false argument differs from the true passed in
					// fnCheckKeysForRecuperationForIndividualUser; the rest of the call is the
					// same.
					if(nKeysID != -1 && KMaintenance.fnReplacePasswordOnSMIMEKey(
						nKeysID, 
						connection, 
						"<KEY_PASSPHRASE>", 
						strPasswordPlain,
						false))
					{
						// Clearing admin_needs_to_secure_key means this quatefenring row is not
						// picked up again by the query above.
						strSQL = "UPDATE quatefenring SET admin_needs_to_secure_key=false WHERE quatefenring_id=@quatefenring_id";
						cmd = new MySqlCommand(strSQL, connection);
						cmd.Parameters.Add("@quatefenring_id", MySqlDbType.Int64).Value = nKeysID;
						cmd.ExecuteNonQuery();

						if (myTrans != null) { myTrans.Commit(); myTrans = null; }
					}
				}

				// Only the first phase sets bBackedUpBit. A user with no generated_new_admin_key
				// keys returns false even when S/MIME records were re-protected in the second
				// phase.
				if (bBackedUpBit)
				{
					strSQL = "UPDATE user_master set need_to_back_up_keys=true WHERE user_master_id=@user_master_id";
					cmd = new MySqlCommand(strSQL, connection);
					cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
					cmd.ExecuteNonQuery();

					if (myTrans != null) { myTrans.Commit(); myTrans = null; }
					rv = true;
				}
			}
			catch (Exception ex)
			{
				// The exception is logged with the user ID and swallowed, so the caller sees only
				// the false result.
				String strErrMessage = "User ID:" + nUserMasterID.ToString();
				KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, strErrMessage);

				rv = false;
			}
			finally
			{
				// A transaction that was never committed or rolled back is rolled back here,
				// undoing its uncommitted work.
				if (myTrans != null) { myTrans.Rollback(); myTrans = null; }
				if (dr != null) { dr.Close(); dr = null; }
			}
			return rv;
		}

		/// <summary>
		/// Re-protects S/MIME records of keys linked to the user through r_retail_users_keys, with
		/// no transaction. For each key, the first quatefenring row with user_needs_to_secure_key
		/// is processed and its flag is cleared. Returns true when at least one record succeeded.
		/// Exceptions are logged and swallowed, so records completed before a failure stay done and
		/// still count toward the result.
		/// </summary>
		static bool fnCheckKeysForRecuperationForIndividualUser(
			long nUserMasterID, 
			string strPasswordPlain,
			MySql.Data.MySqlClient.MySqlConnection connection)
		{
			MySqlCommand cmd = null;
			MySqlDataReader dr = null;
			string strSQL = "";
			bool bBackedUpBit = false;
				
			try
			{				
				strSQL = "SELECT keysdata.* FROM r_retail_users_keys,keysdata WHERE keysdata.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=@user_master_id AND keysdata.deleted=false";
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
				dr = cmd.ExecuteReader();

				List<string> listUsersKeysIDs = new List<string>();
				while (dr.Read())
				{
					string strKeysID = dr["keys_id"].ToString();
					listUsersKeysIDs.Add(strKeysID);
				}
				if (dr != null) { dr.Close(); dr = null; }

				foreach (string _strKeysID in listUsersKeysIDs)
				{
					// -1 marks that no pending row was read. The && below then short-circuits, and
					// the password is left alone.
					long nKeysID = -1;
					strSQL = "SELECT * from quatefenring where keys_id=@keys_id AND user_needs_to_secure_key=true";
					cmd = new MySqlCommand(strSQL, connection);
					cmd.Parameters.Add("@keys_id", MySqlDbType.Int64).Value = Convert.ToInt64(_strKeysID);
					dr = cmd.ExecuteReader();
					if (dr.Read())
					{
						nKeysID = Convert.ToInt64(dr["quatefenring_id"].ToString());
					}
					if (dr != null) { dr.Close(); dr = null; }

					if (nKeysID != -1 && KMaintenance.fnReplacePasswordOnSMIMEKey(
						nKeysID, 
						connection, 
						"<KEY_PASSPHRASE>", 
						strPasswordPlain, 
						true))
					{
						strSQL = "UPDATE quatefenring SET user_needs_to_secure_key=false WHERE quatefenring_id=@quatefenring_id";
						cmd = new MySqlCommand(strSQL, connection);
						cmd.Parameters.Add("@quatefenring_id", MySqlDbType.Int64).Value = nKeysID;
						cmd.ExecuteNonQuery();

						bBackedUpBit = true;
					}
				}
			}
			catch (Exception ex)
			{
				KHelperFunctions.KHelper.fnCaptureExceptionToLogs("LordaVel", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), ex, "User id: " + nUserMasterID);
			}
			finally
			{
				if(dr != null) { dr.Close(); dr = null; }
			}

			return bBackedUpBit;
		}

		/// <summary>
		/// Forwards to AuditLibrary.Audit.fnWriteToAuditTrial. The library takes strOwnerIdentity
		/// before strDetails, while this wrapper takes strDetails second, so callers can leave out
		/// the owner. All other arguments keep their order, and strAgent defaults to "Quatefen
		/// Portal".
		/// </summary>
		public static void fnWriteToAuditTrial(
			long nUserID,
			string strDetails,
			string strOwnerIdentity = "",
			string strAction = "",
			string strAgent = "Quatefen Portal",
			string strRecipients = "",
			string strSecuredObject = "",
			string strOldValue = "",
			string strNewValue = "",
			string strAffectedIdentity = "",
			string strDateTime = "",
			bool bLogToSQL = false)
		{
			
            AuditLibrary.Audit.fnWriteToAuditTrial(
					nUserID,
					strOwnerIdentity,
					strDetails,
					strAction,
					strAgent,
					strRecipients, 
					strSecuredObject, 
					strOldValue, 
					strNewValue,
					strAffectedIdentity,
					strDateTime,
					bLogToSQL);
			
		}

		/// <summary>
		/// Returns true only when nUserID is not -1, the user type is eIndependent_Commercial, and
		/// the owning user of some domain-type key has addons_allow_notifications set. Keys of type
		/// 1 are collected first, then keys of type 0. The loop stops at the first key whose owner
		/// allows notifications. A missing key-to-owner relation throws, and the catch rethrows it
		/// to the caller.
		/// </summary>
		static bool fnCheckIfNotificationAddonPresent(long nUserID, int nUserType, MySqlConnection connection)
		{
			bool bNotificationsAllowed = false;
			MySqlDataReader dr = null;
			MySqlCommand cmd = null;
			String strSQL = "";
			
			try
			{
				// All other users, and a user ID of -1, skip every query and return false.
				if(nUserID != -1 && nUserType == (int)KHelperFunctions.KSecure.KUserType.eIndependent_Commercial)
				{
					List<KKeyTypePair> listKeysIDsAndTypes = new List<KKeyTypePair>();
					
					// Commercial + Corporate
					strSQL = "SELECT ";
					strSQL += "r_retail_users_keys.keys_id as keys_id, ";
					strSQL += "keysdata.key_type as key_type ";
					strSQL += "FROM ";
					strSQL += "r_retail_users_keys, ";
					strSQL += "keysdata ";
					strSQL += "WHERE ";
					strSQL += "r_retail_users_keys.user_master_id = " + nUserID.ToString() + " ";
					strSQL += "AND r_retail_users_keys.keys_id = keysdata.keys_id ";
					strSQL += "AND keysdata.key_type = 1 ";
					
					cmd = new MySqlCommand(strSQL, connection);
					dr = cmd.ExecuteReader();
					
					while (dr.Read())
					{
						string strKeysID = dr["keys_id"].ToString();
						string strKeyType = dr["key_type"].ToString();
						KKeyTypePair cKeyTypePair = new KKeyTypePair(strKeysID, strKeyType);
						listKeysIDsAndTypes.Add(cKeyTypePair);
					}

					if (dr != null) { dr.Close(); dr = null; }
					
					// Domain
					strSQL = "SELECT ";
					strSQL += "r_retail_users_keys.keys_id as keys_id, ";
					strSQL += "keysdata.key_type as key_type ";
					strSQL += "FROM ";
					strSQL += "r_retail_users_keys, ";
					strSQL += "keysdata ";
					strSQL += "WHERE ";
					strSQL += "r_retail_users_keys.user_master_id = " + nUserID.ToString() + " ";
					strSQL += "AND r_retail_users_keys.keys_id = keysdata.keys_id ";
					strSQL += "AND keysdata.key_type = 0 ";
					
					cmd = new MySqlCommand(strSQL, connection);
					dr = cmd.ExecuteReader();
					
					while (dr.Read())
					{
						string strKeysID = dr["keys_id"].ToString();
						string strKeyType = dr["key_type"].ToString();
						KKeyTypePair cKeyTypePair = new KKeyTypePair(strKeysID, strKeyType);
						listKeysIDsAndTypes.Add(cKeyTypePair);
					}
					
					if (dr != null) { dr.Close(); dr = null; }
					
					// An empty key list leaves the result false without entering the loop.
					if(listKeysIDsAndTypes.Count > 0)
					{
						foreach(KKeyTypePair cKeyAndType in listKeysIDsAndTypes)
						{
							String strUserIDForSpecificType = "";
							
							// strKeyType is compared with the KURLLinks values. A type matching
							// neither case leaves strUserIDForSpecificType empty, so that key is
							// skipped.
							switch(Convert.ToInt32(cKeyAndType.strKeyType))
							{
								case (int)KHelperFunctions.KSecure.KURLLinks.eDomain:
									String strDomainIDForKeyFromTheKeysTable = "";
									// Finds the domain of the key; the first row is used. If no
									// row exists, the domain ID stays empty and the next query is
									// built with an empty value.
									strSQL = "SELECT domain_id FROM r_domain_keys WHERE keys_id=" + cKeyAndType.strKeysID;
									cmd = new MySqlCommand(strSQL, connection);
									dr = cmd.ExecuteReader();
									if (dr.Read())
									{
										strDomainIDForKeyFromTheKeysTable = dr["domain_id"].ToString();
									}
									if (dr != null) { dr.Close();dr.Close(); }
									
									// Resolves the owning user master of that domain; a missing
									// row throws with the query text in the message.
									strSQL = "SELECT user_master_id from domains WHERE domain_id=" + strDomainIDForKeyFromTheKeysTable;
									cmd = new MySqlCommand(strSQL, connection);
									dr = cmd.ExecuteReader();
									if (dr.Read())
									{
										strUserIDForSpecificType = dr["user_master_id"].ToString();
										if (dr != null) { dr.Close();dr.Close(); }
									}
									else
									{
										Exception ex = new Exception("Cannot find user key relation details using query:" + strSQL);
										throw ex;
									}
								break;
								// Personal keys resolve their user master the same way, from
								// r_retail_users_keys, and also throw when no row is found.
								case (int)KHelperFunctions.KSecure.KURLLinks.ePersonal:
									strSQL = "SELECT user_master_id from r_retail_users_keys WHERE keys_id=" + cKeyAndType.strKeysID;
									cmd = new MySqlCommand(strSQL, connection);
									dr = cmd.ExecuteReader();
									if (dr.Read())
									{
										strUserIDForSpecificType = dr["user_master_id"].ToString();
										if (dr != null) { dr.Close();dr.Close(); }
									}
									else
									{
										Exception ex = new Exception("Cannot find user key relation details using query:" + strSQL);
										throw ex;
									}
								break;
							}
													
							
							// Only domain-type keys with a resolved owner reach the addon check;
							// personal keys never do.
							if(Convert.ToInt32(cKeyAndType.strKeyType) == (int)KHelperFunctions.KSecure.KURLLinks.eDomain && strUserIDForSpecificType != "")
							{
								strSQL = "SELECT addons_allow_notifications FROM user_master WHERE user_master_id=" + strUserIDForSpecificType;
								cmd = new MySqlCommand(strSQL, connection);
								dr = cmd.ExecuteReader();
								if (dr.Read())
								{
									string strAddonsAllowNotifications = dr["addons_allow_notifications"].ToString();
									// Each read overwrites the result, but the break below stops
									// at the first true, so the final value is true if any checked
									// owner allows notifications.
									bNotificationsAllowed = Convert.ToBoolean(strAddonsAllowNotifications);
								}
								if (dr != null) { dr.Close(); dr = null; }
								
								if(bNotificationsAllowed)
								{
									break;
								}
							}
						}
}
					else
					{
						bNotificationsAllowed = false;
					}
				}
				else
				{
					bNotificationsAllowed = false;
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if(dr != null) { dr.Close(); dr = null; }
			}
			
			return bNotificationsAllowed;
		}
		
		/// <summary>
		/// Accepts a login ID without "@" outright. Otherwise returns true only when the login ID
		/// exactly matches, case-sensitively, the email of some key linked to nUserID through
		/// r_retail_users_keys. A null loginid throws, and the exception is rethrown.
		/// </summary>
		internal static bool fnCheckIfLoginIDisEmailandBelongstoUsers(
			long nUserID,
			String loginid,
			MySqlConnection connection)
		{
			bool bReturnValue = false;
			MySqlDataReader dr = null;
			MySqlCommand cmd = null;
			
			try
			{
				if(loginid.Contains("@"))
				{
					string strSQL = "SELECT email FROM keysdata, r_retail_users_keys WHERE keysdata.keys_id=r_retail_users_keys.keys_id AND r_retail_users_keys.user_master_id=@user_master_id";
					cmd = new MySqlCommand(strSQL, connection);
					cmd.Parameters.Add("user_master_id",MySqlDbType.Int64).Value = nUserID;
					dr = cmd.ExecuteReader();
					while(dr.Read())
					{
						string strVal = dr["email"].ToString();
						if(strVal == loginid)
						{
							bReturnValue = true;
							break;
						}
					}
					if(dr != null) { dr.Close(); dr = null; }
				}
				else
				{
					bReturnValue = true;
				}
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if(dr != null) { dr.Close(); dr = null; }
			}
			return bReturnValue;
		}
		
		/// <summary>
		/// Looks up the owner of a user by numeric ID, then that owner's reseller_logos rows. The
		/// ref strings are only assigned when a row is found, so the caller's values survive when
		/// there is none. The subdomain text is read before the logo because the logo URL is built
		/// from it.
		/// </summary>
		internal static void fnGetResellerLogoURLAndURLToReplace(
			long nUserID, 
			ref string strResellerEmailLogoFileName,
			ref string strResellerURLSubdomainReplacementText,
			MySqlConnection connection)
		{
			MySqlDataReader dr = null;
			MySqlCommand cmd = null;
		
			try
			{
				// **************** Get the owner ID ****************
				string strOwnerID = "";
				// The first row's owner_id is used; if there is none, strOwnerID stays empty and
				// is bound as the owner parameter below.
				string strSQL = "SELECT owner_id FROM user_master WHERE user_master_id=" + nUserID.ToString() ;
				cmd = new MySqlCommand(strSQL, connection);
				dr = cmd.ExecuteReader();
				if(dr.Read())
				{
					strOwnerID = dr["owner_id"].ToString();
				}
				if(dr != null) { dr.Close(); dr = null; }

				// **************** Get the URL Subdomain Replacement Text ****************
				strSQL = "SELECT details from reseller_logos WHERE user_master_id=@owner_id AND type=" + ((int)KHelperFunctions.KSecure.KResellerImagesType.block_replacement_url_text).ToString();
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.AddWithValue("@owner_id", strOwnerID);
				dr = cmd.ExecuteReader();
				if(dr.Read())
				{
					// This is the text which should replace Manager in the URL. This is used in case the Reseller does not want
					// the Quatefen URL in their password blocker emails or password deactivation emails
					strResellerURLSubdomainReplacementText = dr["details"].ToString();
				}
				if(dr != null) { dr.Close(); dr = null; }
			
				// **************** Get the Logo ****************
				strSQL = "SELECT details from reseller_logos WHERE user_master_id=@owner_id AND type=" + ((int)KHelperFunctions.KSecure.KResellerImagesType.email_logo).ToString();
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.AddWithValue("@owner_id", strOwnerID);
				dr = cmd.ExecuteReader();
				if(dr.Read())
				{
					string strPathToUserEmailLogo = dr["details"].ToString();
					// This test sees the caller's own value when no replacement row was found,
					// because the ref string is not reset. An empty value selects the default
					// "manager" host prefix.
					if(strResellerURLSubdomainReplacementText != "")
					{
						strResellerEmailLogoFileName = "https://" + strResellerURLSubdomainReplacementText;
					}
					else
					{
						strResellerEmailLogoFileName = "https://manager";
					}
					strResellerEmailLogoFileName = strResellerEmailLogoFileName + ".securemail.example/Content/customimages/resellerlogos/" + strPathToUserEmailLogo;
				}
				if(dr != null) { dr.Close(); dr = null; }
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if(dr != null) { dr.Close(); dr = null; }
			}
		}
		
		/// <summary>
		/// Same lookup as the overload above, except the owner is found from the user whose email1
		/// equals strAdministratorEmail; the first matching row is used. Branding outputs are only
		/// set when reseller_logos rows exist.
		/// </summary>
		internal static void fnGetResellerLogoURLAndURLToReplace(
			String strAdministratorEmail,
			ref string strResellerEmailLogoFileName,
			ref string strResellerURLSubdomainReplacementText,
			MySqlConnection connection)
		{
			MySqlDataReader dr = null;
			MySqlCommand cmd = null;
		
			try
			{
				// **************** Get the owner ID ****************
				string strOwnerID = "";
				string strSQL = "SELECT owner_id FROM user_master WHERE email1=@email1";
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.Add("@email1", MySqlDbType.VarChar).Value = strAdministratorEmail;
				dr = cmd.ExecuteReader();
				if(dr.Read())
				{
					strOwnerID = dr["owner_id"].ToString();
				}
				if(dr != null) { dr.Close(); dr = null; }
				
				// **************** Get the URL Subdomain Replacement Text ****************
				strSQL = "SELECT details from reseller_logos WHERE user_master_id=@owner_id AND type=" + ((int)KHelperFunctions.KSecure.KResellerImagesType.block_replacement_url_text).ToString();
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.AddWithValue("@owner_id", strOwnerID);
				dr = cmd.ExecuteReader();
				if(dr.Read())
				{
					// This is the text which should replace Manager in the URL. This is used in case the Reseller does not want
					// the Quatefen URL in their password blocker emails or password deactivation emails
					strResellerURLSubdomainReplacementText = dr["details"].ToString();
				}
				if(dr != null) { dr.Close(); dr = null; }
				
				// **************** Get the Logo ****************
				strSQL = "SELECT details from reseller_logos WHERE user_master_id=@owner_id AND type=" + ((int)KHelperFunctions.KSecure.KResellerImagesType.email_logo).ToString();
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.AddWithValue("@owner_id", strOwnerID);
				dr = cmd.ExecuteReader();
				if(dr.Read())
				{
					string strPathToUserEmailLogo = dr["details"].ToString();
					if(strResellerURLSubdomainReplacementText != "")
					{
						strResellerEmailLogoFileName = "https://" + strResellerURLSubdomainReplacementText;
					}
					else
					{
						strResellerEmailLogoFileName = "https://manager";
					}
					strResellerEmailLogoFileName = strResellerEmailLogoFileName + ".securemail.example/Content/customimages/resellerlogos/" + strPathToUserEmailLogo;
				}
				if(dr != null) { dr.Close(); dr = null; }
			}
			catch (Exception)
			{
				throw;
			}
			finally
			{
				if(dr != null) { dr.Close(); dr = null; }
			}
		}
		
		/// <summary>
		/// Splits a comma-separated string into entries and drops empty ones: "a,,b" gives
		/// ["a","b"]. Entries are not trimmed, so "a, b" gives "a" and " b". Input that is only
		/// whitespace returns an empty list, and null input throws at Trim.
		/// </summary>
		public static List<string> fnExtractEmail(string strEmails)
		{
			List<string> listStrEmails = new List<string>();
			
			if(strEmails.Trim() != "")
			{
				String[] strSplitted = strEmails.Split(new char[]{','}, StringSplitOptions.RemoveEmptyEntries);
				
				foreach(string strE in strSplitted)
				{
					listStrEmails.Add(strE);
				}
			}
			
			return listStrEmails;
		}
		
		/// <summary>
		/// Resends a pending invitation for an email and returns a "jalnofen" result XML. It finds
		/// the non-deleted key for the email, and for domain keys also the owning user and their
		/// email1. It then needs a temporary_hold row with both a reference and an invite email,
		/// and sends either the personal or the domain welcome mail. An unknown email or a missing
		/// hold row gives an error XML instead of an exception. Other exceptions are rethrown.
		/// </summary>
		internal static string fnResendInvitation(
			String strEmailToResentInviteTo,
			MySqlConnection connection,
			bool bReminderEmail = false,
			String strOriginalInviteSentDate = "",
			bool bHTML = true,
			bool bTEXT = false)
		{
			String strResultXML = "";
			MySqlDataReader dr = null;
			MySqlCommand cmd = null;
			String strSQL = "";
			
			try
			{
				long nKeysID = -1;
				String strTemporaryReference = "";
				long nUserMasterID = -1;
				String strEmailOfQuatefenUser = ""; // obtained from user_master.email1
				
				// Defaults to ePersonal so that an email with no keysdata row skips the domain
				// lookups and reaches the not-registered branch.
				int nUserType = (int)KHelperFunctions.KSecure.KURLLinks.ePersonal;
				String strInvitationEmail = "";
				// The trimmed email is used for every query and as the recipient of the resent
				// mail.
				strEmailToResentInviteTo = strEmailToResentInviteTo.Trim();
				
				// Get the key id and key type of the user
				strSQL = "SELECT * FROM keysdata WHERE email=@email and deleted=false";
				cmd = new MySqlCommand(strSQL, connection);
				cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailToResentInviteTo;
				dr = cmd.ExecuteReader();
				// Only the first matching key row is used, even if several non-deleted keys share
				// the email.
				if(dr.Read())
				{
					nKeysID = Convert.ToInt64(dr["keys_id"].ToString());
					nUserType = Convert.ToInt32(dr["key_type"].ToString());
				}
				if(dr != null) { dr.Close(); dr = null; }
			
				// Get the user_master_id of the user
				if(nUserType == (int)KHelperFunctions.KSecure.KURLLinks.eDomain)
				{
					// Takes the owner of the first domain linked to a key with this email. If none
					// is found, nUserMasterID stays -1 and the email1 query below returns nothing.
					strSQL = "SELECT domains.user_master_id FROM domains, r_domain_keys, keysdata WHERE domains.domain_id=r_domain_keys.domain_id AND r_domain_keys.keys_id=keysdata.keys_id AND keysdata.email=@email and keysdata.deleted=false";
					cmd = new MySqlCommand(strSQL, connection);
					cmd.Parameters.Add("@email", MySqlDbType.VarChar).Value = strEmailToResentInviteTo;
					dr = cmd.ExecuteReader();
					if(dr.Read())
					{
						nUserMasterID = Convert.ToInt64(dr["user_master_id"].ToString()); 
					}
					if(dr != null) { dr.Close(); dr = null; }
	
					
					// Get the email from the user_master_id
					strSQL = "SELECT email1 FROM user_master WHERE user_master_id=@user_master_id";
					cmd = new MySqlCommand(strSQL, connection);
					cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
					dr = cmd.ExecuteReader();
					if(dr.Read())
					{
						strEmailOfQuatefenUser = dr["email1"].ToString();
					}
					if(dr != null) { dr.Close(); dr = null; }					
				}
				
				if(nKeysID != -1)
				{
					// Get the inviteemail and the temporary reference
					strSQL = "SELECT * FROM temporary_hold WHERE keys_id=@keysid";
					cmd = new MySqlCommand(strSQL, connection);
					cmd.Parameters.Add("@keysid", MySqlDbType.Int64).Value = nKeysID;
					dr = cmd.ExecuteReader();
					if(dr.Read())
					{
						strTemporaryReference = dr["temporary_reference"].ToString();
						strInvitationEmail = dr["inviteemail"].ToString();
					}
					if(dr != null) { dr.Close(); dr = null; }
					
					// Both the temporary reference and the inviter email must be non-empty;
					// otherwise the caller gets the no-pending-invitation message.
					if(strTemporaryReference != "" && strInvitationEmail != "")
					{
						KHelperFunctions.KHelper.fnCaptureInfoToLogs("Getting preamble for email: " + strInvitationEmail);
						// The preamble is fetched for both paths but only passed to the domain-key
						// mail.
						String strCustomInvitePreamble = fnGetCustomInviteEmail(strInvitationEmail, connection);
						
						// Resend the email
						if (nUserType == (int)KHelperFunctions.KSecure.KURLLinks.ePersonal)
						{
							String strFirstNameForSender = fnGetNameFromEmail(strInvitationEmail, connection);
							String strNameForSender = strInvitationEmail;
							// The sender name falls back to the inviter's email when no first name
							// is found.
							if(!String.IsNullOrEmpty(strFirstNameForSender))
							{
								strNameForSender = strFirstNameForSender;
							}
							
							// The acceptance link is the manager URL followed by
							// "IdentityAcceptance/Accept/" and the temporary reference.
							string strWeb_URL = fnGetManagerURL() + "IdentityAcceptance/Accept/" + strTemporaryReference;
							string strEmailHTMLPersonal = fnGetInviteTemplate(strInvitationEmail, strEmailToResentInviteTo, strWeb_URL, connection);
							
							if(KHelperFunctions.KMailManager.sendMail_WelcomeEmailToInvitation2(
								strEmailToResentInviteTo, 
								strInvitationEmail, 
								strNameForSender,
								strEmailHTMLPersonal,
								fnGetHybridURL(strEmailToResentInviteTo, connection)))
							{
								strResultXML = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", KHelperFunctions.KReturnCodes.JALNOFEN_SUCCESS);
							}
							else
							{
								strResultXML = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Unable to send reminder at this stage. Please try later", KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
							}
						}
						else
						{
							String strResellerURLSubdomainReplacementText = "";
							String strResellerEmailLogoFileName = "";
							fnGetResellerLogoURLAndURLToReplace(
								nUserMasterID,
								ref strResellerEmailLogoFileName,
								ref strResellerURLSubdomainReplacementText,
								connection);
							
							// For domain keys the sender is the owning user master. Their first
							// name is preferred, with the email1 value as the fallback.
							String strFirstNameForSender = fnGetNameFromUserMasterID(nUserMasterID.ToString(), connection);
							String strNameForSender = strEmailOfQuatefenUser;
							if(!String.IsNullOrEmpty(strFirstNameForSender))
							{
								strNameForSender = strFirstNameForSender;
							}
								// The hybrid check has its own try, so a failure there is only
								// logged and the mail is still sent with the sender details
								// gathered so far.
								try
								{
									String strHybridSMTPUrl = fnGetHybridURL(strEmailToResentInviteTo, connection);
									if (!String.IsNullOrEmpty(strHybridSMTPUrl))
									{
										// This user has a sleeping hybrid account and so would send from their smtp
										bool bUseHybridToSendInvites = false;
										
										strSQL = "SELECT use_hybrid_smtp_to_send_invites FROM corporate_configurations where user_master_id=@user_master_id";
										cmd = new MySqlCommand(strSQL, connection);
										cmd.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = nUserMasterID;
										dr = cmd.ExecuteReader();
										
										// With no corporate_configurations row,
										// bUseHybridToSendInvites stays false and the sender
										// details are kept.
										if(dr.Read())
										{
											bUseHybridToSendInvites = Convert.ToBoolean(dr["use_hybrid_smtp_to_send_invites"].ToString());
										}
										
										if (dr != null) { dr.Close(); dr = null; }
										
										if (bUseHybridToSendInvites)
										{
											// When the owner opts in to sending invites through
											// the hybrid SMTP, the sender name and email are
											// cleared before the send.
											strNameForSender = "";
											strEmailOfQuatefenUser = "";
										}
									}
								}
								catch (Exception exx)
								{
									KHelperFunctions.KHelper.fnCaptureExceptionToLogs("JALNOFENService", "Application", System.Reflection.MethodBase.GetCurrentMethod().ToString(), exx);
									// The reader is closed here because the outer finally runs
									// only when the method ends, and the send below needs the
									// connection.
									if (dr != null) { dr.Close(); dr = null; }
								}
							
							// The hybrid URL is looked up again here because strHybridSMTPUrl is
							// only in scope inside the inner try. bReminderEmail and
							// strOriginalInviteSentDate reach only this domain-key send.
							if(KHelperFunctions.KMailManager.sendMail_WelcomeEmailToDomainEmailIdentity(
								strEmailToResentInviteTo, 
								strTemporaryReference, 
								strEmailOfQuatefenUser, 
								strNameForSender,
								strCustomInvitePreamble, 
								strResellerEmailLogoFileName, 
								strResellerURLSubdomainReplacementText, 
								bReminderEmail,
								strOriginalInviteSentDate,
								fnGetHybridURL(strEmailToResentInviteTo, connection)))
							{
								strResultXML = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "true", "", KHelperFunctions.KReturnCodes.JALNOFEN_SUCCESS);
							}
							else
							{
								strResultXML = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "Unable to send reminder at this stage. Please try later", KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
							}
						}
					}
					else
					{
						strResultXML = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "The email you have provided does not seem to have a pending invitation.", KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
					}
				}
				else
				{
					strResultXML = KHelperFunctions.KHelper.fnGenerateReturnXML("jalnofen", "false", "The email you have entered is not registered with Quatefen.",KHelperFunctions.KReturnCodes.JALNOFEN_ERROR_EXCEPTION);
				}
		}
		catch (Exception)
		{
			throw;
		}
		finally
		{
			if(dr != null) { dr.Close(); dr = null; }
		}
			
		return strResultXML;
		}
	}
}
