/*
 * Turns the database records tied to an e-mail address into one XML configuration string for a
 * client. fnReadConfigurationDetails finds the address's key in keysdata and resolves it to a user
 * master id through r_domain_keys, r_retail_users_keys or domains. It then takes one of two paths.
 * The legacy path copies one configurations row and lets addon flags switch its capabilities off.
 * The group path merges several configurations rows chosen by user group. Both paths share one
 * connection and one reader variable, closing each reader before the next command runs, and then
 * append template, onsite, cloud and S/MIME parts from other helper methods.
 */
using System;
using KSecure;
using MySql.Data.MySqlClient;
using KHelperFunctions;

namespace LordaVel
{
	public partial class KSupportFunctions
	{
		/// <summary>
		/// Builds the client configuration as one XML string rooted at quatefen_config.
		/// ExecuteReader needs the connection open, and only one reader may be open on it at a
		/// time. The connection stays open and is owned by the caller. Parts are appended in this
		/// order: key settings, e-mail templates, fixed values, onsite, cloud, then S/MIME.
		/// </summary>
		public static string fnReadConfigurationDetails(string email, MySqlConnection connection)
		{
			// Accumulates the whole XML by repeated concatenation and is returned as built once
			// the root element is closed.
			string configuration_details = "";
			// One reader variable is reused for every query. Each block closes it and sets it to
			// null, so the next ExecuteReader can run on the shared connection and the finally
			// block can tell whether anything is still open.
			MySqlDataReader reader = null;
			MySqlCommand command = null;
			// Filled only in the key_type 0 branch from r_domain_keys. The geofencing lookups test
			// it for empty, so they are skipped for other key types.
			string domain_id = "";

			try
			{
				//get user group for the key.
				int key_type = -1;
				string keys_id = "";
				// Overwritten by the keysdata column when a row is found, so a NULL group becomes
				// empty text. The group path then falls back to DEFAULT GROUP.
				string user_group = "DEFAULT GROUP";

				// Chooses between the two building paths: false keeps the legacy single-row read
				// and true switches to the merged per-group read. Only the key_type 0 branch
				// without personal configuration sets it.
				bool key_group_found = false;

				// Corporate user id from fnGetCorporateUserID. It stays -1 unless key_type 0
				// allows personal configuration, and -1 skips the addon and corporate lookups on
				// the legacy path.
				long user_master_id_link = -1;

				String query = "SELECT key_type,keys_id,user_group from keysdata WHERE email=@email AND "
							   + "deleted=false";
				// The address is bound as a parameter rather than spliced into the query text, so
				// it needs no quoting.
				command = new MySqlCommand(query, connection);
				command.Parameters.Add("@email", MySqlDbType.VarChar).Value = email;
				reader = command.ExecuteReader();
				// Only the first matching row is used. If several undeleted keys share the
				// address, which one wins depends on the order the server returns them in.
				if (reader.Read())
				{
					// The value is read through ToString so that Convert parses text. A NULL
					// key_type becomes empty text, which Convert.ToInt32 rejects with an exception
					// that ends the whole build.
					key_type = Convert.ToInt32(reader["key_type"].ToString());
					keys_id = reader["keys_id"].ToString();
					user_group = reader["user_group"].ToString();
				}
				if (reader != null)
				{
					reader.Close();
					reader = null;
				}

				// The root is opened before any lookups, so even an unknown address returns a
				// well-formed, empty quatefen_config element.
				configuration_details = "<quatefen_config>";

				string emailandtemplatedetails = "";

				// key_type stays -1 when no undeleted keysdata row matches the address. Everything
				// up to the closing root tag is then skipped.
				if (key_type != -1)
				{
					// Holds the user master id as text. Most lookups bind it as VarChar, and where
					// an Int64 parameter is needed it goes through Convert.ToInt64, so it must be
					// numeric text there.
					String user_master_id_encoded = "";

					// key_type 0 resolves through the domain and key_type 1 through the retail
					// relation. Any other value matches no case: the id stays empty and the legacy
					// path looks up configurations with an empty id.
					switch (key_type)
					{
						case 0:

							// this is unique key. So check allow_personal_configuration
							// and then go to configuration table

							query = "SELECT allow_personal_configuration, domain_id FROM r_domain_keys WHERE keys_id=@keys_id";
							command = new MySqlCommand(query, connection);
							command.Parameters.Add("@keys_id", MySqlDbType.VarChar).Value = keys_id;
							// The r_domain_keys row supplies two things: whether personal settings
							// are allowed, and the domain whose templates and geofencing data are
							// used.
							reader = command.ExecuteReader();
							if (reader.Read())
							{
								bool allow_personal_configuration = Convert.ToBoolean(reader["allow_personal_configuration"].ToString());
								domain_id = reader["domain_id"].ToString();
								// The reader must be closed here because the template helper and
								// the next query run on the same connection. The second, identical
								// block finds it already null and does nothing.
								if (reader != null)
								{
									reader.Close();
									reader = null;
								}
								if (reader != null)
								{
									reader.Close();
									reader = null;
								}

								// Convert.ToInt64 needs a numeric domain_id, so a NULL one becomes
								// empty text and throws. The templates are held here and appended
								// near the end, after either path's settings.
								emailandtemplatedetails = fnGetStandardQuatefenSecuredEmailTemplate(Convert.ToInt64(domain_id), connection);
								// With personal configuration allowed, the retail user's own row
								// is read by the legacy path and the corporate id gates it through
								// addon flags. Otherwise the domain owner's group rows are merged.
								if (allow_personal_configuration)
								{
									// get the user_master
									query = "SELECT user_master_id from r_retail_users_keys WHERE keys_id=@keys_id";
									command = new MySqlCommand(query, connection);
									command.Parameters.Add("@keys_id", MySqlDbType.VarChar).Value = keys_id;
									reader = command.ExecuteReader();
									// A missing relation row throws while this reader is still
									// open, and the finally block closes it.
									if (reader.Read())
									{
										user_master_id_encoded = reader["user_master_id"].ToString();
										if (reader != null)
										{
											reader.Close();
											reader = null;
										}
									}
									else
									{
										throw new Exception("Cannot find user key relation details using query:" + query);
									}

									// ok -- get the user master id for corporate details. 
									user_master_id_link = fnGetCorporateUserID(keys_id, connection);
								}
								else
								{
									// Uses the domain owner's user master id, so every key in the
									// domain reads the same group configurations.
									query = "SELECT user_master_id from domains WHERE domain_id=@domain_id";
									command = new MySqlCommand(query, connection);
									command.Parameters.Add("@domain_id", MySqlDbType.VarChar).Value = domain_id;
									reader = command.ExecuteReader();
									if (reader.Read())
									{
										user_master_id_encoded = reader["user_master_id"].ToString();
										if (reader != null)
										{
											reader.Close();
											reader = null;
										}
									}
									else
									{
										throw new Exception("Cannot find user key relation details using query:" + query);
									}

									// since we are ignoring corporate settings for now...we are setting key_group_found = true here,
									// which means that we will read the config from configurations table and override values.
									key_group_found = true;
								}
							}
							else
							{
								// An unknown keys_id in r_domain_keys is treated as an error
								// rather than as an empty configuration.
								throw new Exception("Message: Cannot find configuration details");
							}
							break;

						// Retail keys go through the legacy path with no corporate link, so
						// digital signing is forced off further down.
						case 1:
							// get the user_master
							query = "SELECT user_master_id from r_retail_users_keys WHERE keys_id=@keys_id";
							command = new MySqlCommand(query, connection);
							command.Parameters.Add("@keys_id", MySqlDbType.VarChar).Value = keys_id;
							reader = command.ExecuteReader();
							if (reader.Read())
							{
								user_master_id_encoded = reader["user_master_id"].ToString();
								if (reader != null)
								{
									reader.Close();
									reader = null;
								}
							}
							else
							{
								throw new Exception("Cannot find user key relation details using query:" + query);
							}
							break;
					}

					// These values are shared by both paths. On the legacy path the six capability
					// flags are held back from the column loop, so addon flags can clear them
					// before they are written.
					bool digital_sign = false;
					string auto_invite_functionality = "";
					// Defaults to true, so a missing corporate_configurations row still reports
					// auto invite as enabled.
					bool auto_invite_functionality_enabled = true;
					string digital_sign_subject_prefix = "";
					string signed_body_html = "";
					string signed_body_text = "";
					bool outlook_only_mark_for_encryption = false;
					bool outlook_only_enable_attachment_review = false;
					bool outlook_only_enable_vdr = false;
					string secondary_password_message = "";
					bool allow_revoke_capability = false;
					bool allow_secure_sign_capability = false;


					// Legacy path: one configurations row per user master, copied column by column
					// into elements.
					if (!key_group_found)
					{
						digital_sign = false;

						// No user group, so legacy method
						query = "SELECT * FROM configurations WHERE user_master_id=@user_master_id";
						command = new MySqlCommand(query, connection);
						command.Parameters.Add("@user_master_id", MySqlDbType.VarChar).Value = user_master_id_encoded;
						reader = command.ExecuteReader();
						// Only the first configurations row for the id is read. If none exists, no
						// column elements are written and the capability flags keep their false
						// defaults.
						if (reader.Read())
						{
							for (int i = 0; i < reader.FieldCount; i++)
							{
								String name = reader.GetName(i);

								// Bookkeeping columns are left out of the XML. Every other column
								// becomes an element named after it, so adding a column to the
								// table adds an element without a code change.
								if ((name != "configuration_id") && (name != "user_master_id") && (name != "created") &&
									(name != "modified") && (name != "deleted"))
								{
									String value = reader[name].ToString();
									value = KParameterXmlGenerator.fnNormaliseXML(value);

									// These six flags are parsed, not written. Convert.ToBoolean
									// accepts only true or false text in any letter case, so any
									// other stored text, including empty text from NULL, throws
									// and ends the build.
									if (name.Equals("digital_sign", StringComparison.InvariantCultureIgnoreCase))
									{
										digital_sign = Convert.ToBoolean(value);
									}
									else if (name.Equals("outlook_only_mark_for_encryption", StringComparison.InvariantCultureIgnoreCase))
									{
										outlook_only_mark_for_encryption = Convert.ToBoolean(value);
									}
									else if (name.Equals("outlook_only_enable_attachment_review", StringComparison.InvariantCultureIgnoreCase))
									{
										outlook_only_enable_attachment_review = Convert.ToBoolean(value);
									}
									else if (name.Equals("outlook_only_enable_valid_from", StringComparison.InvariantCultureIgnoreCase))
									{
										outlook_only_enable_vdr = Convert.ToBoolean(value);
									}
									else if (name.Equals("allow_revoke_capability", StringComparison.InvariantCultureIgnoreCase))
									{
										allow_revoke_capability = Convert.ToBoolean(value);
									}
									else if (name.Equals("allow_secure_sign_capability", StringComparison.InvariantCultureIgnoreCase))
									{
										allow_secure_sign_capability = Convert.ToBoolean(value);
									}
									else
									{
										// print the value as is...
										configuration_details = configuration_details + "<" + name + ">" + value + "</" + name + ">";

										// For geofencing_enabled the element is written first.
										// When its value reads true, the domain's geofencing
										// template is appended right after it; domain_id is empty
										// unless key_type is 0.
										if (name.Equals("geofencing_enabled", StringComparison.InvariantCultureIgnoreCase))
										{
											if (value.Equals("true", StringComparison.InvariantCultureIgnoreCase))
											{
												if (!String.IsNullOrEmpty(domain_id))
												{
													string geofencingemailandtemplate = "";
													geofencingemailandtemplate = fnGetGeoFencingEmailAndTemplate(Convert.ToInt64(domain_id), null);

													if (!String.IsNullOrEmpty(geofencingemailandtemplate))
													{
														configuration_details = configuration_details + geofencingemailandtemplate;
													}
												}
											}
										}
									}
								}
							}
						}
						// Closed before the user_master query because only one reader may be open
						// on the connection.
						if (reader != null)
						{
							reader.Close();
							reader = null;
						}

						// Addons and corporate settings apply only to domain keys that have a
						// corporate id. Retail keys and keys without a link have digital signing
						// turned off in the else branch.
						if ((key_type == 0) && (user_master_id_link != -1))
						{
							// read addon status
							query = "SELECT * FROM user_master WHERE user_master_id=@user_master_id";
							command = new MySqlCommand(query, connection);
							command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = user_master_id_link;
							reader = command.ExecuteReader();
							if (reader.Read())
							{
								// Each addon flag can only clear a preference: addon false forces
								// the setting to false, and addon true leaves the configurations
								// value. For example, digital_sign true with
								// addons_allow_digital_signature false is written as False.
								bool addons_digital_signing_capability = Convert.ToBoolean(reader["addons_allow_digital_signature"].ToString());

								if (!addons_digital_signing_capability)
								{
									digital_sign = false;
								}

								bool addons_allow_outlook_only_mark_for_encryption = Convert.ToBoolean(reader["addons_allow_outlook_only_mark_for_encryption"].ToString());

								if (!addons_allow_outlook_only_mark_for_encryption)
								{
									// if addon is set to false, we set the preference to false
									outlook_only_mark_for_encryption = false;
								}

								bool addons_attachment_encryption_capability = Convert.ToBoolean(reader["addons_allow_outlook_review_attachments_with_secondary_password"].ToString());

								if (!addons_attachment_encryption_capability)
								{
									// if addon is set to false, we set the preference to false
									outlook_only_enable_attachment_review = false;
									// The message is still empty at this point. The corporate row
									// read next can refill it, and the check before writing blanks
									// it again while attachment review is off.
									secondary_password_message = "";
								}

								bool addons_allow_outlook_valid_from_functionality = Convert.ToBoolean(reader["addons_allow_outlook_valid_from_functionality"].ToString());

								if (!addons_allow_outlook_valid_from_functionality)
								{
									outlook_only_enable_vdr = false;
								}

								bool addons_allow_revoke_capability = Convert.ToBoolean(reader["addons_allow_revoke_capability"].ToString());

								if (!addons_allow_revoke_capability)
								{
									allow_revoke_capability = false;
								}

								bool addons_allow_secure_sign_capability = Convert.ToBoolean(reader["addons_allow_secure_sign_capability"].ToString());

								if (!addons_allow_secure_sign_capability)
								{
									allow_secure_sign_capability = false;
								}

								bool addons_allow_additional_authentication_option = Convert.ToBoolean(reader["addons_allow_additional_authentication_option"].ToString());
							}
							if (reader != null)
							{
								reader.Close();
								reader = null;
							}

							// The corporate row supplies the signing subject prefix, the auto
							// invite switch and the secondary password message. Without a row they
							// keep their defaults of empty, true and empty.
							query = "SELECT * FROM corporate_configurations WHERE user_master_id=@user_master_id";
							command = new MySqlCommand(query, connection);
							command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = user_master_id_link;
							reader = command.ExecuteReader();
							if (reader.Read())
							{
								digital_sign_subject_prefix = reader["digital_sign_subject_prefix"].ToString();
								auto_invite_functionality_enabled = Convert.ToBoolean(reader["auto_invite_functionality"].ToString());
								secondary_password_message = reader["secondary_password_message"].ToString();
							}
							if (reader != null)
							{
								reader.Close();
								reader = null;
							}

							// Signed body texts are fetched only when signing survived the addon
							// check, so with signing off the bodies are written empty.
							if (digital_sign)
							{
								// Reads the first row of an unfiltered table. NULL bodies are
								// skipped and stay empty.
								query = "SELECT * FROM quatefen_configurations";
								command = new MySqlCommand(query, connection);
								reader = command.ExecuteReader();
								if (reader.Read())
								{
									if (!DBNull.Value.Equals(reader["signed_body_html"]))
									{
										signed_body_html = reader["signed_body_html"].ToString();
									}
									if (!DBNull.Value.Equals(reader["signed_body_text"]))
									{
										signed_body_text = reader["signed_body_text"].ToString();
									}
								}
								if (reader != null)
								{
									reader.Close();
									reader = null;
								}
							}
						}

						else
						{
							// Retail keys and domain keys without a corporate id never sign,
							// whatever configurations says.
							digital_sign = false;
						}

						// Only non-empty bodies are encrypted, so an empty body is written as an
						// empty element.
						if (!String.IsNullOrEmpty(signed_body_text))
						{
							signed_body_text = SymmIOS.Encrypt(signed_body_text, Constants.IOSEXCHANGE);
						}
						if (!String.IsNullOrEmpty(signed_body_html))
						{
							signed_body_html = SymmIOS.Encrypt(signed_body_html, Constants.IOSEXCHANGE);
						}

						// The held-back flags are written after masking, in a fixed order that
						// follows the column elements copied above.
						configuration_details = configuration_details + "<digital_sign>" + Convert.ToString(digital_sign) + "</digital_sign>";
						configuration_details = configuration_details + "<auto_invite_functionality>" + Convert.ToString(auto_invite_functionality_enabled) + "</auto_invite_functionality>";
						configuration_details = configuration_details + "<digital_sign_subject_prefix>" + digital_sign_subject_prefix + "</digital_sign_subject_prefix>";
						configuration_details = configuration_details + "<signed_body_text>" + signed_body_text + "</signed_body_text>";
						configuration_details = configuration_details + "<signed_body_html>" + signed_body_html + "</signed_body_html>";
						configuration_details = configuration_details + "<outlook_only_mark_for_encryption>" + Convert.ToString(outlook_only_mark_for_encryption) + "</outlook_only_mark_for_encryption>";
						configuration_details = configuration_details + "<outlook_only_enable_attachment_review>" + Convert.ToString(outlook_only_enable_attachment_review) + "</outlook_only_enable_attachment_review>";
						configuration_details = configuration_details + "<outlook_only_enable_valid_from>" + Convert.ToString(outlook_only_enable_vdr) + "</outlook_only_enable_valid_from>";

						// The message is sent only while attachment review is on, whether review
						// was off in configurations or cleared by the addon.
						if (!outlook_only_enable_attachment_review)
						{
							secondary_password_message = "";
						}
						configuration_details = configuration_details + "<secondary_password_message>" + secondary_password_message + "</secondary_password_message>";
						configuration_details = configuration_details + "<allow_revoke_capability>" + Convert.ToString(allow_revoke_capability) + "</allow_revoke_capability>";
						configuration_details = configuration_details + "<allow_secure_sign_capability>" + Convert.ToString(allow_secure_sign_capability) + "</allow_secure_sign_capability>";

					}
					else
					{
						// Group path: the key's user_group text lists groups separated by comma,
						// semicolon or pipe. For example, "Sales; Legal|" splits into Sales and
						// Legal after trimming.
						System.Collections.Generic.List<String> user_group_list = new System.Collections.Generic.List<String>();

						if (!String.IsNullOrEmpty(user_group))
						{
							// tack them into the list...
							String[] user_group_arr = user_group.Split(new[] { ",", ";", "|" }, StringSplitOptions.RemoveEmptyEntries);
							for (int i = 0; i < user_group_arr.Length; i++)
							{
								user_group_list.Add(user_group_arr[i].Trim());
							}
						}
						else
						{
							// Used when the group text is empty, which includes a NULL column read
							// as empty text.
							user_group_list.Add("DEFAULT GROUP");
						}

						// These defaults survive only when neither the DEFAULT GROUP row nor any
						// listed group row exists.
						int login_timeout_on_clients_in_mins = 30;
						bool authenticate_while_sending = false;
						bool allow_user_to_add_personal_identity_to_corporate_account = false;
						bool store_email_to_gss_folder = true;
						String gss_mail_folder_policy = "NOTSET";
						// Rank of the cleanup policy in the order NOTSET, CLEAROLDERTHAN_7,
						// CLEAROLDERTHAN_30, CLEARBASEDONSIZE_1, CLEARBASEDONSIZE_5. It is set
						// only from listed group rows, never from the DEFAULT GROUP read.
						int gss_mail_folder_policy_id = 0;
						bool force_encryption_in_outlook = false;
						bool allow_auto_update_on_windows = true;
						bool show_send_secure_confirmation = true;
						bool gss_sync_enabled = true;
						bool geofencing_enabled = true;
						bool sender_domain_policy = false;
						// Marks that one listed group's row has been read. The first such row
						// replaces every value outright, and later rows are merged into it.
						bool first_record = false;



						// get the default group first....
						query = "SELECT * FROM configurations WHERE user_master_id=@user_master_id" +
								" AND user_group='DEFAULT GROUP'";
						command = new MySqlCommand(query, connection);
						command.Parameters.Add("@user_master_id", MySqlDbType.VarChar).Value = user_master_id_encoded;
						reader = command.ExecuteReader();
						// The DEFAULT GROUP row is only a baseline: the first listed group that
						// has a row overwrites all of it, so DEFAULT GROUP values are merged only
						// when DEFAULT GROUP is itself listed. Parse failures here are not caught
						// and end the build.
						if (reader.Read())
						{
							login_timeout_on_clients_in_mins = Convert.ToInt32(reader["login_timeout_on_clients_in_mins"].ToString());
							authenticate_while_sending = Convert.ToBoolean(reader["authenticate_while_sending"].ToString());
							allow_user_to_add_personal_identity_to_corporate_account = Convert.ToBoolean(reader["allow_user_to_add_personal_identity_to_corporate_account"].ToString());
							store_email_to_gss_folder = Convert.ToBoolean(reader["store_email_to_gss_folder"].ToString());
							gss_mail_folder_policy = reader["gss_mail_folder_policy"].ToString();
							force_encryption_in_outlook = Convert.ToBoolean(reader["force_encryption_in_outlook"].ToString());
							allow_auto_update_on_windows = Convert.ToBoolean(reader["allow_auto_update_on_windows"].ToString());
							show_send_secure_confirmation = Convert.ToBoolean(reader["show_send_secure_confirmation"].ToString());
							outlook_only_mark_for_encryption = Convert.ToBoolean(reader["outlook_only_mark_for_encryption"].ToString());
							outlook_only_enable_attachment_review = Convert.ToBoolean(reader["outlook_only_enable_attachment_review"].ToString());
							outlook_only_enable_vdr = Convert.ToBoolean(reader["outlook_only_enable_valid_from"].ToString());
							gss_sync_enabled = Convert.ToBoolean(reader["gss_sync_enabled"].ToString());
							geofencing_enabled = Convert.ToBoolean(reader["geofencing_enabled"].ToString());
							sender_domain_policy = Convert.ToBoolean(reader["sender_domain_policy"].ToString());
							digital_sign = Convert.ToBoolean(reader["digital_sign"].ToString());
							auto_invite_functionality = reader["policy"].ToString();
							allow_revoke_capability = Convert.ToBoolean(reader["allow_revoke_capability"].ToString());
							allow_secure_sign_capability = Convert.ToBoolean(reader["allow_secure_sign_capability"].ToString());

						}
						else
						{
							// The reader must be closed before ExecuteNonQuery runs on the same
							// connection.
							if (reader != null)
							{
								reader.Close();
								reader = null;
							}

							// A missing DEFAULT GROUP row is created with only the id, the group
							// and UTC timestamps, so its other columns take their table defaults.
							// For this call the values stay at the coded defaults.
							query = "INSERT INTO configurations (user_master_id,user_group,created,modified) VALUES " +
									"(@user_master_id,@user_group,@created,@modified)";
							command = new MySqlCommand(query, connection);
							// Convert.ToInt64 needs numeric id text, so non-numeric text throws
							// before the insert runs.
							command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = Convert.ToInt64(user_master_id_encoded);
							command.Parameters.Add("@user_group", MySqlDbType.VarChar).Value = "DEFAULT GROUP";
							command.Parameters.Add("@created", MySqlDbType.DateTime).Value = DateTime.UtcNow;
							command.Parameters.Add("@modified", MySqlDbType.DateTime).Value = DateTime.UtcNow;
							command.ExecuteNonQuery();
						}
						if (reader != null)
						{
							reader.Close();
							reader = null;
						}

						// Groups are visited in listed order, so the first listed group that has a
						// row sets the baseline. Groups without a row are skipped.
						for (int i = 0; i < user_group_list.Count; i++)
						{
							String curr = user_group_list[i];

							query = "SELECT * FROM configurations WHERE user_master_id=@user_master_id" +
									" AND user_group=@user_group";
							command = new MySqlCommand(query, connection);
							command.Parameters.Add("@user_master_id", MySqlDbType.VarChar).Value = user_master_id_encoded;
							command.Parameters.Add("@user_group", MySqlDbType.VarChar).Value = curr;
							reader = command.ExecuteReader();
							if (reader.Read())
							{
								if (!first_record)
								{
									login_timeout_on_clients_in_mins = Convert.ToInt32(reader["login_timeout_on_clients_in_mins"].ToString());
									authenticate_while_sending = Convert.ToBoolean(reader["authenticate_while_sending"].ToString());
									allow_user_to_add_personal_identity_to_corporate_account = Convert.ToBoolean(reader["allow_user_to_add_personal_identity_to_corporate_account"].ToString());
									store_email_to_gss_folder = Convert.ToBoolean(reader["store_email_to_gss_folder"].ToString());
									gss_mail_folder_policy = reader["gss_mail_folder_policy"].ToString();
									// IndexOf returns -1 for text not in the list, and Math.Max
									// maps that to 0, the NOTSET rank. For example,
									// CLEAROLDERTHAN_30 gives 2.
									gss_mail_folder_policy_id = Math.Max(0, Array.IndexOf(new[] { "NOTSET", "CLEAROLDERTHAN_7", "CLEAROLDERTHAN_30", "CLEARBASEDONSIZE_1", "CLEARBASEDONSIZE_5" }, gss_mail_folder_policy));
									force_encryption_in_outlook = Convert.ToBoolean(reader["force_encryption_in_outlook"].ToString());
									allow_auto_update_on_windows = Convert.ToBoolean(reader["allow_auto_update_on_windows"].ToString());
									show_send_secure_confirmation = Convert.ToBoolean(reader["show_send_secure_confirmation"].ToString());
									outlook_only_mark_for_encryption = Convert.ToBoolean(reader["outlook_only_mark_for_encryption"].ToString());
									outlook_only_enable_attachment_review = Convert.ToBoolean(reader["outlook_only_enable_attachment_review"].ToString());
									outlook_only_enable_vdr = Convert.ToBoolean(reader["outlook_only_enable_valid_from"].ToString());
									gss_sync_enabled = Convert.ToBoolean(reader["gss_sync_enabled"].ToString());
									geofencing_enabled = Convert.ToBoolean(reader["geofencing_enabled"].ToString());
									sender_domain_policy = Convert.ToBoolean(reader["sender_domain_policy"].ToString());
									digital_sign = Convert.ToBoolean(reader["digital_sign"].ToString());
									// The policy is kept as its stored text. The merge below
									// treats it as base64 of a bracketed list.
									auto_invite_functionality = reader["policy"].ToString();
									allow_revoke_capability = Convert.ToBoolean(reader["allow_revoke_capability"].ToString());
									allow_secure_sign_capability = Convert.ToBoolean(reader["allow_secure_sign_capability"].ToString());
									// Set only after every field has parsed, because any
									// conversion failure above throws out of the method.
									first_record = true;
								}
								else
								{
									// take most conservative values for most of the settings...

									// login timeout - the more secure one is smaller

									if (reader["login_timeout_on_clients_in_mins"] != null)
									{
										// The indexer returns DBNull, not null, for a NULL column,
										// and its text is empty. That text fails to convert and
										// the empty catch ignores it, so NULL or unparsable values
										// in later groups leave the merged value unchanged. The
										// same holds for every merged field below.
										int login_timeout_on_clients_in_mins_temp = 0;
										String temp = reader["login_timeout_on_clients_in_mins"].ToString();
										try
										{
											login_timeout_on_clients_in_mins_temp = Convert.ToInt32(temp);

											// The smallest timeout wins. For example, a first
											// group of 60 and a next group of 15 give 15, and a
											// later 45 leaves it at 15.
											if (login_timeout_on_clients_in_mins_temp < login_timeout_on_clients_in_mins)
											{
												login_timeout_on_clients_in_mins = login_timeout_on_clients_in_mins_temp;
											}
										}
										catch (Exception)
										{
										}
									}
									// authenticate while sending - true is more secure

									if (reader["authenticate_while_sending"] != null)
									{
										bool authenticate_while_sending_temp = false;
										var temp = reader["authenticate_while_sending"].ToString();
										try
										{
											authenticate_while_sending_temp = Convert.ToBoolean(temp);

											// Booleans where true is the stricter setting are
											// ORed: any group with true makes the result true, and
											// false never lowers it.
											if (authenticate_while_sending_temp)
											{
												authenticate_while_sending = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// allow user to add their personal ID info

									if (reader["allow_user_to_add_personal_identity_to_corporate_account"] != null)
									{
										bool allow_user_to_add_personal_identity_to_corporate_account_temp = false;

										string temp = reader["allow_user_to_add_personal_identity_to_corporate_account"].ToString();

										try
										{
											allow_user_to_add_personal_identity_to_corporate_account_temp = Convert.ToBoolean(temp);
											// This setting is ANDed instead, so a single group
											// with false makes the result false.
											if (!allow_user_to_add_personal_identity_to_corporate_account_temp)
											{
												// this being false is more secure..
												allow_user_to_add_personal_identity_to_corporate_account = false;
											}
										}
										catch (Exception)
										{
										}
									}


									// store email to GSS folder - TRUE is more secure

									if (reader["store_email_to_gss_folder"] != null)
									{
										bool store_email_to_gss_folder_temp = false;

										var temp = reader["store_email_to_gss_folder"].ToString();
										try
										{
											store_email_to_gss_folder_temp = Convert.ToBoolean(temp);
											if (store_email_to_gss_folder_temp)
											{
												store_email_to_gss_folder = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// force encryption in outlook - TRUE is more secure

									if (reader["force_encryption_in_outlook"] != null)
									{
										bool force_encryption_in_outlook_temp = false;
										string temp = reader["force_encryption_in_outlook"].ToString();

										try
										{
											force_encryption_in_outlook_temp = Convert.ToBoolean(temp);

											if (force_encryption_in_outlook_temp)
											{
												force_encryption_in_outlook = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// geofencing_enabled - TRUE is more secure

									if (reader["geofencing_enabled"] != null)
									{
										bool geofencing_enabled_temp = false;
										var temp = reader["geofencing_enabled"].ToString();

										try
										{
											geofencing_enabled_temp = Convert.ToBoolean(temp);
											if (geofencing_enabled_temp)
											{
												geofencing_enabled = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// sender_domain_policy - TRUE is more secure

									if (reader["sender_domain_policy"] != null)
									{
										bool sender_domain_policy_temp = false;
										string temp = reader["sender_domain_policy"].ToString();

										try
										{
											sender_domain_policy_temp = Convert.ToBoolean(temp);
											if (sender_domain_policy_temp)
											{
												sender_domain_policy = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// digital sign should be more secure

									if (reader["digital_sign"] != null)
									{
										bool digital_sign_temp = false;
										string temp = reader["digital_sign"].ToString();

										try
										{
											digital_sign_temp = Convert.ToBoolean(temp);

											if (digital_sign_temp)
											{
												digital_sign = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// policy

									if (reader["policy"] != null)
									{
										// Policies are combined as lists. If the current value
										// decodes to [a] and this row's to [b], each loses its
										// outer characters, the rest joins as a,b and is
										// re-encoded as [a,b]. An empty side contributes nothing,
										// so [a] plus [] stays [a]. With nothing set yet, this
										// row's stored text is taken unchanged.
										if (!(String.IsNullOrEmpty(auto_invite_functionality)))
										{
											// as there is something already set, we need to append...
											String s1 = KHelper.fnConvertFromBase64(auto_invite_functionality);
											String s2 = reader["policy"].ToString();
											s2 = KHelper.fnConvertFromBase64(s2);

											// The first and last characters are dropped whatever
											// they are. Text shorter than two characters is kept
											// whole.
											if ((!String.IsNullOrEmpty(s1)) && (s1.Length >= 2))
											{ // remove the []
												s1 = s1.Substring(1, s1.Length - 2);
												s1 = s1.Trim();
											}

											if ((!String.IsNullOrEmpty(s2)) && (s2.Length >= 2))
											{ // remove the []
												s2 = s2.Substring(1, s2.Length - 2);
												s2 = s2.Trim();
											}

											if (String.IsNullOrEmpty(s1))
											{
												auto_invite_functionality = s2;
											}
											else if (!String.IsNullOrEmpty(s2))
											{
												auto_invite_functionality = s1 + "," + s2;
											}
											else
											{
												auto_invite_functionality = s1;
											}

											auto_invite_functionality = "[" + auto_invite_functionality + "]";
											auto_invite_functionality = KHelper.fnConvertToBase64(auto_invite_functionality);
										}
										else
										{
											// not set
											auto_invite_functionality = reader["policy"].ToString();
										}
									}

									// allow auto update - TRUE is more secure

									if (reader["allow_auto_update_on_windows"] != null)
									{
										bool allow_auto_update_on_windows_temp = false;
										string temp = reader["allow_auto_update_on_windows"].ToString();

										try
										{
											allow_auto_update_on_windows_temp = Convert.ToBoolean(temp);
											if (allow_auto_update_on_windows_temp)
											{
												allow_auto_update_on_windows = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// show send secure confirmation - TRUE is more secure

									if (reader["show_send_secure_confirmation"] != null)
									{
										bool show_send_secure_confirmation_temp = false;
										string temp = reader["show_send_secure_confirmation"].ToString();
										try
										{
											show_send_secure_confirmation_temp = Convert.ToBoolean(temp);
											if (show_send_secure_confirmation_temp)
											{
												show_send_secure_confirmation = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// outlook only mark for encryption - TRUE is more secure

									if (reader["outlook_only_mark_for_encryption"] != null)
									{
										bool outlook_only_mark_for_encryption_temp = false;
										string temp = reader["outlook_only_mark_for_encryption"].ToString();
										try
										{
											outlook_only_mark_for_encryption_temp = Convert.ToBoolean(temp);
											if (outlook_only_mark_for_encryption_temp)
											{
												outlook_only_mark_for_encryption = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// outlook only enable attachment review - TRUE is more secure

									if (reader["outlook_only_enable_attachment_review"] != null)
									{
										bool outlook_only_enable_attachment_review_temp = false;
										string temp = reader["outlook_only_enable_attachment_review"].ToString();
										try
										{
											outlook_only_enable_attachment_review_temp = Convert.ToBoolean(temp);
											if (outlook_only_enable_attachment_review_temp)
											{
												outlook_only_enable_attachment_review = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// outlook only enable vdr - TRUE is more secure

									if (reader["outlook_only_enable_valid_from"] != null)
									{
										bool outlook_only_enable_vdr_temp = false;
										string temp = reader["outlook_only_enable_valid_from"].ToString();
										try
										{
											outlook_only_enable_vdr_temp = Convert.ToBoolean(temp);
											if (outlook_only_enable_vdr_temp)
											{
												outlook_only_enable_vdr = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// allow revoke capability - TRUE is more secure

									if (reader["allow_revoke_capability"] != null)
									{
										bool allow_revoke_capability_temp = false;
										string temp = reader["allow_revoke_capability"].ToString();
										try
										{
											allow_revoke_capability_temp = Convert.ToBoolean(temp);
											if (allow_revoke_capability_temp)
											{
												allow_revoke_capability = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// allow secure sign capability - TRUE is more secure

									if (reader["allow_secure_sign_capability"] != null)
									{
										bool allow_secure_sign_capability_temp = false;
										string temp = reader["allow_secure_sign_capability"].ToString();
										try
										{
											allow_secure_sign_capability_temp = Convert.ToBoolean(temp);
											if (allow_secure_sign_capability_temp)
											{
												allow_secure_sign_capability = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// GSS_sync_enabled - TRUE is more secure

									if (reader["gss_sync_enabled"] != null)
									{
										bool gss_sync_enabled_temp = false;
										string temp = reader["gss_sync_enabled"].ToString();
										try
										{
											gss_sync_enabled_temp = Convert.ToBoolean(temp);
											if (gss_sync_enabled_temp)
											{
												gss_sync_enabled = true;
											}
										}
										catch (Exception)
										{
										}
									}

									// GSS mail folder policy

									if (reader["gss_mail_folder_policy"] != null && !String.IsNullOrEmpty(reader["gss_mail_folder_policy"].ToString()))
									{
										// Cleanup policies are ranked from NOTSET at 0 up to
										// CLEARBASEDONSIZE_5 at 4, and the highest rank seen wins.
										// An unknown string ranks 0. The rank starts at the first
										// group's policy, is raised by later groups, and the policy
										// text is then rewritten from that rank.
										int gss_mail_folder_policy_id_temp = 0;
										string temp = reader["gss_mail_folder_policy"].ToString();

										switch (temp)
										{
											case "NOTSET":
												gss_mail_folder_policy_id_temp = 0;
												break;

											case "CLEAROLDERTHAN_7":
												gss_mail_folder_policy_id_temp = 1;
												break;

											case "CLEAROLDERTHAN_30":
												gss_mail_folder_policy_id_temp = 2;
												break;

											case "CLEARBASEDONSIZE_1":
												gss_mail_folder_policy_id_temp = 3;
												break;

											case "CLEARBASEDONSIZE_5":
												gss_mail_folder_policy_id_temp = 4;
												break;
										}

										if (gss_mail_folder_policy_id_temp > gss_mail_folder_policy_id)
										{
											// use the higher value in the NUM field.

											// increase priority

											gss_mail_folder_policy_id = gss_mail_folder_policy_id_temp;
										}

										switch (gss_mail_folder_policy_id)
										{
											case 0:
												gss_mail_folder_policy = "NOTSET";
												break;

											case 1:
												gss_mail_folder_policy = "CLEAROLDERTHAN_7";
												break;

											case 2:
												gss_mail_folder_policy = "CLEAROLDERTHAN_30";
												break;

											case 3:
												gss_mail_folder_policy = "CLEARBASEDONSIZE_1";
												break;

											case 4:
												gss_mail_folder_policy = "CLEARBASEDONSIZE_5";
												break;
										}
									}
								}
							}

							// Each group's reader is closed before the next group's command runs.
							if (reader != null)
							{
								reader.Close();
								reader = null;
							}
						}


						// Merged values are written in a fixed order, and
						// show_password_save_option is always False on this path.
						configuration_details = configuration_details + "<login_timeout_on_clients_in_mins>" + Convert.ToString(login_timeout_on_clients_in_mins) + "</login_timeout_on_clients_in_mins>";
						configuration_details = configuration_details + "<authenticate_while_sending>" + Convert.ToString(authenticate_while_sending) + "</authenticate_while_sending>";
						configuration_details = configuration_details + "<show_password_save_option>" + Convert.ToString(false) + "</show_password_save_option>";
						configuration_details = configuration_details + "<allow_user_to_add_personal_identity_to_corporate_account>" + Convert.ToString(allow_user_to_add_personal_identity_to_corporate_account) + "</allow_user_to_add_personal_identity_to_corporate_account>";
						configuration_details = configuration_details + "<store_email_to_gss_folder>" + Convert.ToString(store_email_to_gss_folder) + "</store_email_to_gss_folder>";
						configuration_details = configuration_details + "<gss_mail_folder_policy>" + Convert.ToString(gss_mail_folder_policy) + "</gss_mail_folder_policy>";
						configuration_details = configuration_details + "<force_encryption_in_outlook>" + Convert.ToString(force_encryption_in_outlook) + "</force_encryption_in_outlook>";
						configuration_details = configuration_details + "<allow_auto_update_on_windows>" + Convert.ToString(allow_auto_update_on_windows) + "</allow_auto_update_on_windows>";
						configuration_details = configuration_details + "<show_send_secure_confirmation>" + Convert.ToString(show_send_secure_confirmation) + "</show_send_secure_confirmation>";
						configuration_details = configuration_details + "<outlook_only_mark_for_encryption>" + Convert.ToString(outlook_only_mark_for_encryption) + "</outlook_only_mark_for_encryption>";
						configuration_details = configuration_details + "<outlook_only_enable_attachment_review>" + Convert.ToString(outlook_only_enable_attachment_review) + "</outlook_only_enable_attachment_review>";
						configuration_details = configuration_details + "<outlook_only_enable_valid_from>" + Convert.ToString(outlook_only_enable_vdr) + "</outlook_only_enable_valid_from>";
						configuration_details = configuration_details + "<gss_sync_enabled>" + Convert.ToString(gss_sync_enabled) + "</gss_sync_enabled>";
						configuration_details = configuration_details + "<allow_revoke_capability>" + Convert.ToString(allow_revoke_capability) + "</allow_revoke_capability>";
						configuration_details = configuration_details + "<allow_secure_sign_capability>" + Convert.ToString(allow_secure_sign_capability) + "</allow_secure_sign_capability>";
						configuration_details = configuration_details + "<geofencing_enabled>" + Convert.ToString(geofencing_enabled) + "</geofencing_enabled>";

						// domain_id is always set on this path, because only key_type 0 reaches
						// it. The template is appended right after the geofencing_enabled element.
						if (geofencing_enabled)
						{
							if (!String.IsNullOrEmpty(domain_id))
							{
								string geofencingemailandtemplate = "";
								geofencingemailandtemplate = fnGetGeoFencingEmailAndTemplate(Convert.ToInt64(domain_id), connection);
								if (!String.IsNullOrEmpty(geofencingemailandtemplate))
								{
									configuration_details = configuration_details + geofencingemailandtemplate;
								}
							}
						}
						configuration_details = configuration_details + "<sender_domain_policy>" + Convert.ToString(sender_domain_policy) + "</sender_domain_policy>";

						// key_group_found is set only in the key_type 0 branch, so this test
						// always holds here. Only the digital signature addon is applied on this
						// path, read from the domain owner's user_master row; the other capability
						// flags were already written above.
						if (key_type == 0)
						{
							// do addon stuff.
							query = "SELECT * FROM user_master WHERE user_master_id=@user_master_id";
							command = new MySqlCommand(query, connection);
							command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = Convert.ToInt64(user_master_id_encoded);
							reader = command.ExecuteReader();
							if (reader.Read())
							{
								bool addons_digital_signing_capability = Convert.ToBoolean(reader["addons_allow_digital_signature"].ToString());

								if (!addons_digital_signing_capability)
								{
									digital_sign = false;
								}
							}
							if (reader != null)
							{
								reader.Close();
								reader = null;
							}

							// Reads the same corporate fields as the legacy path, keyed by the
							// domain owner's id rather than by a corporate link.
							query = "SELECT * FROM corporate_configurations WHERE user_master_id=@user_master_id";
							command = new MySqlCommand(query, connection);
							command.Parameters.Add("@user_master_id", MySqlDbType.Int64).Value = Convert.ToInt64(user_master_id_encoded);
							reader = command.ExecuteReader();
							if (reader.Read())
							{
								digital_sign_subject_prefix = reader["digital_sign_subject_prefix"].ToString();
								auto_invite_functionality_enabled = Convert.ToBoolean(reader["auto_invite_functionality"].ToString());
								secondary_password_message = reader["secondary_password_message"].ToString();
							}
							if (reader != null)
							{
								reader.Close();
								reader = null;
							}

							if (digital_sign)
							{
								query = "SELECT * FROM quatefen_configurations";
								command = new MySqlCommand(query, connection);
								reader = command.ExecuteReader();
								if (reader.Read())
								{
									if (!DBNull.Value.Equals(reader["signed_body_html"]))
									{
										signed_body_html = reader["signed_body_html"].ToString();
									}
									if (!DBNull.Value.Equals(reader["signed_body_text"]))
									{
										signed_body_text = reader["signed_body_text"].ToString();
									}
								}
								if (reader != null)
								{
									reader.Close();
									reader = null;
								}
							}
						}

						if (!String.IsNullOrEmpty(signed_body_text))
						{
							signed_body_text = SymmIOS.Encrypt(signed_body_text, Constants.IOSEXCHANGE);
						}
						if (!String.IsNullOrEmpty(signed_body_html))
						{
							signed_body_html = SymmIOS.Encrypt(signed_body_html, Constants.IOSEXCHANGE);
						}

						configuration_details = configuration_details + "<digital_sign>" + Convert.ToString(digital_sign) + "</digital_sign>";
						// policy carries the merged base64 list, while the
						// auto_invite_functionality element carries the corporate on/off switch.
						configuration_details = configuration_details + "<policy>" + auto_invite_functionality + "</policy>";
						configuration_details = configuration_details + "<auto_invite_functionality>" + Convert.ToString(auto_invite_functionality_enabled) + "</auto_invite_functionality>";
						configuration_details = configuration_details + "<digital_sign_subject_prefix>" + digital_sign_subject_prefix + "</digital_sign_subject_prefix>";
						configuration_details = configuration_details + "<signed_body_text>" + signed_body_text + "</signed_body_text>";
						configuration_details = configuration_details + "<signed_body_html>" + signed_body_html + "</signed_body_html>";


						if (!outlook_only_enable_attachment_review)
						{
							secondary_password_message = "";
						}
						configuration_details = configuration_details + "<secondary_password_message>" + secondary_password_message + "</secondary_password_message>";
					}

					// add on the email and templates to the config details
					if (!String.IsNullOrEmpty(emailandtemplatedetails))
					{
						// Templates fetched in the key_type 0 branch go after either path's
						// settings; other key types have none.
						configuration_details = configuration_details + emailandtemplatedetails;
					}

					// some hard coded values

					configuration_details = configuration_details + "<culture_name>en-GB</culture_name>";
					// These fixed client values are written for every found key, whatever the
					// stored settings are.
					configuration_details = configuration_details + "<logsize>1024</logsize>";
					configuration_details = configuration_details + "<logfilecount>2</logfilecount>";
					configuration_details = configuration_details + "<enabled>True</enabled>";
					configuration_details = configuration_details + "<show_send_secure_confirmation>True</show_send_secure_confirmation>";
					configuration_details = configuration_details + "<save_credentials_for_session>False</save_credentials_for_session>";
					configuration_details = configuration_details + "<add_quatefen_text>False</add_quatefen_text>";
					configuration_details = configuration_details + "<invite_checked_by_default>True</invite_checked_by_default>";


					// finally check if the user master has a SECURE ONSITE deal

					query = "SELECT * FROM onsite_configuration WHERE user_master_id=@user_master_id";
					command = new MySqlCommand(query, connection);
					command.Parameters.Add("@user_master_id", MySqlDbType.VarChar).Value = user_master_id_encoded;
					reader = command.ExecuteReader();
					// Only the first onsite_configuration row is used. When one exists, its
					// columns other than the id and user_master_id are normalised and nested
					// inside an onsite_configuration element; when none exists, the element is
					// left out.
					if (reader.Read())
					{
						configuration_details += "<onsite_configuration>";

						for (int i = 0; i < reader.FieldCount; i++)
						{
							String name = reader.GetName(i);
							if (name != "onsite_configuration_id" && name != "user_master_id")
							{
								String value = reader[name].ToString();
								value = KParameterXmlGenerator.fnNormaliseXML(value);
								configuration_details = configuration_details + "<" + name + ">" + value + "</" + name + ">";
							}
						}

						configuration_details += "</onsite_configuration>";
					}
					if (reader != null)
					{
						reader.Close();
						reader = null;
					}

					// The clouddetails element is always written, and stays empty when the helper
					// returns nothing.
					configuration_details = configuration_details + "<clouddetails>";
					// Looked up by the original address rather than by the user master id.
					string clouddetails = fnGetCloudDetailsForEmailID(email, connection);

					if (!String.IsNullOrEmpty(clouddetails))
					{
						configuration_details = configuration_details + clouddetails;
					}
					configuration_details = configuration_details + "</clouddetails>";

					// The S/MIME output is appended as returned, directly inside the root after
					// the cloud details.
					configuration_details = configuration_details + fnGetSMIMEKeys(email, connection, true);
				}

				// The closing tag is written whether or not a key was found.
				configuration_details = configuration_details + "</quatefen_config>";
			}
			catch
			{
				// A bare throw rethrows with the original stack trace.
				throw;
			}
			finally
			{
				// Closes a reader left open when a query or conversion threw mid-read, such as a
				// missing relation row. The connection itself stays open for the caller.
				if (reader != null)
				{
					reader.Close();
					reader = null;
				}
			}

			// For an unknown address this is the root element with nothing inside it.
			return configuration_details;
		}
	}
}
