-- Schema of the quatefen database (MariaDB / MySQL, InnoDB, UTC).
-- Flags are signed TINYINT(1) (BOOLEAN), read back as True/False; ids are signed BIGINT.
CREATE DATABASE IF NOT EXISTS quatefen CHARACTER SET utf8mb4 COLLATE utf8mb4_unicode_ci;
USE quatefen;

CREATE TABLE keysdata (
  keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  key_type INT NOT NULL DEFAULT 1,
  email VARCHAR(255) NOT NULL,
  status VARCHAR(64) NOT NULL DEFAULT 'Active',
  mode VARCHAR(32) NOT NULL DEFAULT 'Live',
  validfrom DATETIME NOT NULL,
  validto DATETIME NOT NULL,
  renew BOOLEAN NOT NULL DEFAULT 0,
  notes VARCHAR(1024) NOT NULL DEFAULT '',
  lid VARCHAR(255) NOT NULL DEFAULT '',
  created DATETIME NOT NULL,
  modified DATETIME NULL,
  deleted BOOLEAN NOT NULL DEFAULT 0,
  invites_sent INT NOT NULL DEFAULT 0,
  invite_acceptance_phase BOOLEAN NOT NULL DEFAULT 0,
  invited_by_keys_id BIGINT NOT NULL DEFAULT -1,
  user_group VARCHAR(255) NULL DEFAULT 'DEFAULT GROUP',
  keydate DATETIME NULL,
  encryptionkey VARCHAR(512) NULL,
  decryptionkey VARCHAR(512) NULL,
  admin_needs_key BOOLEAN NOT NULL DEFAULT 0,
  generated_new_admin_key BOOLEAN NOT NULL DEFAULT 0,
  is_key_valid_with_right_pass BOOLEAN NOT NULL DEFAULT 1,
  temporary_data TEXT NULL,
  KEY (email), KEY (decryptionkey)
) ENGINE=InnoDB;

CREATE TABLE user_master (
  user_master_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  loginid VARCHAR(255) NULL,
  pass VARCHAR(255) NULL DEFAULT '',
  user_type INT NOT NULL DEFAULT 4,
  name VARCHAR(255) NULL,
  company_name VARCHAR(255) NULL,
  email1 VARCHAR(255) NULL,
  owner_id BIGINT NOT NULL DEFAULT -1,
  deleted BOOLEAN NOT NULL DEFAULT 0,
  changepassword BOOLEAN NOT NULL DEFAULT 0,
  tref VARCHAR(255) NULL,
  need_to_back_up_keys BOOLEAN NOT NULL DEFAULT 0,
  addons_enable_quatefenring BOOLEAN NOT NULL DEFAULT 0,
  addons_enable_gss BOOLEAN NOT NULL DEFAULT 1,
  ishybrid BOOLEAN NOT NULL DEFAULT 0,
  isbetatester BOOLEAN NOT NULL DEFAULT 0,
  ishybridgssenabled BOOLEAN NOT NULL DEFAULT 0,
  ip VARCHAR(64) NULL,
  created DATETIME NULL,
  modified DATETIME NULL,
  last_login_details DATETIME NULL,
  addons_allow_notifications BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_digital_signature BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_outlook_only_mark_for_encryption BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_outlook_review_attachments_with_secondary_password BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_outlook_valid_from_functionality BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_revoke_capability BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_secure_sign_capability BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_additional_authentication_option BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_change_of_invite_model BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_add_user_direct BOOLEAN NOT NULL DEFAULT 0,
  addons_allow_group_definition BOOLEAN NOT NULL DEFAULT 0,
  role_access_id BIGINT NOT NULL DEFAULT -1,
  address1 VARCHAR(255) NULL,
  address2 VARCHAR(255) NULL,
  city VARCHAR(255) NULL,
  state VARCHAR(255) NULL,
  country VARCHAR(255) NULL,
  postcode VARCHAR(64) NULL,
  KEY (loginid)
) ENGINE=InnoDB;

CREATE TABLE domains (
  domain_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  domain VARCHAR(255) NOT NULL,
  user_master_id BIGINT NOT NULL,
  deleted BOOLEAN NOT NULL DEFAULT 0,
  geofencing_email VARCHAR(255) NULL,
  geofencing_template TEXT NULL,
  secured_email_template TEXT NULL,
  KEY (domain)
) ENGINE=InnoDB;

CREATE TABLE r_domain_keys (
  r_domain_keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  domain_id BIGINT NOT NULL,
  keys_id BIGINT NOT NULL,
  allow_personal_configuration BOOLEAN NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE r_retail_users_keys (
  r_retail_users_keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL,
  keys_id BIGINT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE temporary_hold (
  temporary_hold_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  keys_id BIGINT NOT NULL,
  temporary_reference VARCHAR(64) NOT NULL,
  inviteemail VARCHAR(255) NOT NULL DEFAULT '',
  created DATETIME NOT NULL
) ENGINE=InnoDB;

CREATE TABLE token_transactions (
  token_transactions_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  token VARCHAR(64) NOT NULL UNIQUE,
  tokentime DATETIME NOT NULL,
  user_master_id BIGINT NOT NULL,
  user_type INT NOT NULL,
  additional_data VARCHAR(1024) NULL
) ENGINE=InnoDB;

CREATE TABLE authenticate_failures (
  loginid VARCHAR(255) NOT NULL PRIMARY KEY,
  failure_count INT NOT NULL,
  next_retry_time DATETIME NOT NULL,
  last_login_attempt_time DATETIME NOT NULL
) ENGINE=InnoDB;

CREATE TABLE corp_license (
  license_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL,
  license_type INT NOT NULL,
  status INT NOT NULL DEFAULT 0,
  start_date DATETIME NOT NULL,
  days INT NOT NULL,
  users INT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE license_keys (
  license_keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  license_id BIGINT NOT NULL,
  user_master_id BIGINT NOT NULL,
  keys_id BIGINT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE individual_license (
  individual_license_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL,
  keys_id BIGINT NOT NULL,
  start_date DATETIME NOT NULL,
  days INT NOT NULL,
  status INT NOT NULL DEFAULT 0,
  created DATETIME NULL,
  modified DATETIME NULL
) ENGINE=InnoDB;

CREATE TABLE configurations (
  configuration_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL,
  user_group VARCHAR(255) NULL DEFAULT 'DEFAULT GROUP',
  login_timeout_on_clients_in_mins INT NOT NULL DEFAULT 30,
  authenticate_while_sending BOOLEAN NOT NULL DEFAULT 0,
  allow_user_to_add_personal_identity_to_corporate_account BOOLEAN NOT NULL DEFAULT 0,
  store_email_to_gss_folder BOOLEAN NOT NULL DEFAULT 1,
  gss_mail_folder_policy VARCHAR(32) NOT NULL DEFAULT 'NOTSET',
  force_encryption_in_outlook BOOLEAN NOT NULL DEFAULT 0,
  allow_auto_update_on_windows BOOLEAN NOT NULL DEFAULT 1,
  show_send_secure_confirmation BOOLEAN NOT NULL DEFAULT 1,
  outlook_only_mark_for_encryption BOOLEAN NOT NULL DEFAULT 0,
  outlook_only_enable_attachment_review BOOLEAN NOT NULL DEFAULT 0,
  outlook_only_enable_valid_from BOOLEAN NOT NULL DEFAULT 0,
  gss_sync_enabled BOOLEAN NOT NULL DEFAULT 1,
  geofencing_enabled BOOLEAN NOT NULL DEFAULT 1,
  sender_domain_policy BOOLEAN NOT NULL DEFAULT 0,
  digital_sign BOOLEAN NOT NULL DEFAULT 0,
  policy TEXT NULL,
  allow_revoke_capability BOOLEAN NOT NULL DEFAULT 0,
  allow_secure_sign_capability BOOLEAN NOT NULL DEFAULT 0,
  created DATETIME NULL,
  modified DATETIME NULL,
  deleted BOOLEAN NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE corporate_configurations (
  corporate_configurations_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL,
  group_filter VARCHAR(255) NOT NULL DEFAULT '*',
  use_hybrid_smtp_to_send_invites BOOLEAN NOT NULL DEFAULT 0,
  auto_invite_functionality BOOLEAN NOT NULL DEFAULT 1,
  custom_invite_email VARCHAR(255) NULL,
  custom_invitation_email TEXT NULL,
  digital_sign_subject_prefix VARCHAR(255) NULL,
  secondary_password_message TEXT NULL,
  passwordmanager_email VARCHAR(255) NULL,
  password_policy_minimum_length INT NOT NULL DEFAULT 6,
  password_policy_upper_case_length INT NOT NULL DEFAULT 0,
  password_policy_lower_case_length INT NOT NULL DEFAULT 0,
  password_policy_non_alpha_numeric_length INT NOT NULL DEFAULT 0,
  password_policy_numeric_length INT NOT NULL DEFAULT 0,
  aws_loginid VARCHAR(512) NULL,
  aws_pass VARCHAR(512) NULL,
  aws_bucket VARCHAR(512) NULL,
  aws_region VARCHAR(512) NULL,
  privategss_key TEXT NULL,
  privategss_value TEXT NULL,
  created DATETIME NULL,
  modified DATETIME NULL,
  deleted BOOLEAN NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE quatefen_configurations (
  quatefen_configurations_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  signed_body_html MEDIUMTEXT NULL,
  signed_body_text MEDIUMTEXT NULL,
  invitation_text_template MEDIUMTEXT NULL
) ENGINE=InnoDB;

CREATE TABLE onsite_configuration (
  onsite_configuration_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL,
  hybrid_point_url VARCHAR(512) NULL,
  service_point_url VARCHAR(512) NULL,
  manager_url VARCHAR(512) NULL,
  gms_point_url VARCHAR(512) NULL
) ENGINE=InnoDB;

CREATE TABLE reseller_logos (
  reseller_logos_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL,
  type INT NOT NULL,
  details VARCHAR(512) NULL
) ENGINE=InnoDB;

CREATE TABLE security_questions (
  security_questions_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  question VARCHAR(512) NOT NULL,
  language VARCHAR(16) NOT NULL,
  inuse BOOLEAN NOT NULL DEFAULT 1
) ENGINE=InnoDB;

CREATE TABLE service_accounts (
  service_accounts_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  keys_id BIGINT NOT NULL,
  user_master_id BIGINT NOT NULL,
  rights_allow_reset_admin_password BOOLEAN NOT NULL DEFAULT 0,
  rights_allow_manage_identity BOOLEAN NOT NULL DEFAULT 0,
  rights_allow_manage_domains BOOLEAN NOT NULL DEFAULT 0,
  rights_allow_manage_configuration BOOLEAN NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE group_members (
  group_members_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  keys_id BIGINT NOT NULL,
  is_admin BOOLEAN NOT NULL DEFAULT 0,
  is_super_admin BOOLEAN NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE quatefenring (
  quatefenring_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  keys_id BIGINT NOT NULL,
  keyfilename VARCHAR(512) NULL,
  admin_needs_to_secure_key BOOLEAN NOT NULL DEFAULT 0,
  user_needs_to_secure_key BOOLEAN NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE gwa (
  gwa_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  url VARCHAR(512) NULL,
  type VARCHAR(64) NULL,
  exchangeurl VARCHAR(512) NULL,
  exchangedomain VARCHAR(255) NULL,
  server VARCHAR(255) NULL,
  port INT NULL,
  isssl BOOLEAN NULL,
  smtpserver VARCHAR(255) NULL,
  smtpport INT NULL,
  smtpissecured BOOLEAN NULL
) ENGINE=InnoDB;

CREATE TABLE r_domains_gwa (
  r_domains_gwa_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  domain_id BIGINT NOT NULL,
  gwa_id BIGINT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE cloud (
  cloud_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  keys_id BIGINT NOT NULL,
  total_space BIGINT NOT NULL DEFAULT 10,
  region VARCHAR(64) NULL,
  bucket VARCHAR(255) NULL,
  created DATETIME NULL,
  modified DATETIME NULL
) ENGINE=InnoDB;

CREATE TABLE aws (
  aws_id INT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  loginid VARCHAR(255) NOT NULL,
  password VARCHAR(255) NOT NULL
) ENGINE=InnoDB;

CREATE TABLE gss_usage (
  gss_usage_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_master_id BIGINT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE quatefen_audits (
  quatefen_audits_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  corporate_id BIGINT NOT NULL,
  owner_identity VARCHAR(255) NULL,
  details TEXT NULL,
  action VARCHAR(255) NULL,
  agent VARCHAR(255) NULL,
  recipients TEXT NULL,
  secured_object TEXT NULL,
  old_value TEXT NULL,
  new_value TEXT NULL,
  affected_identity VARCHAR(255) NULL,
  datetime DATETIME NOT NULL
) ENGINE=InnoDB;

CREATE TABLE event_tracking (
  event_tracking_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  event_name VARCHAR(64) NOT NULL,
  event_time DATETIME NOT NULL,
  email VARCHAR(255) NULL,
  ip VARCHAR(64) NULL
) ENGINE=InnoDB;

CREATE TABLE aliases (
  aliases_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  aliasemail VARCHAR(255) NOT NULL,
  keys_id BIGINT NOT NULL
) ENGINE=InnoDB;

CREATE TABLE domain_keys (
  domain_keys_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  user_id BIGINT NOT NULL,
  domain VARCHAR(255) NULL,
  status VARCHAR(64) NULL,
  mode VARCHAR(32) NULL,
  validfrom DATETIME NULL,
  validto DATETIME NULL,
  licensedusers INT NULL,
  decryptionkey MEDIUMTEXT NULL,
  keydate DATETIME NULL,
  modified DATETIME NULL,
  deleted BOOLEAN NOT NULL DEFAULT 0
) ENGINE=InnoDB;

CREATE TABLE domain_keys_old (
  domain_keys_old_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  domain_keys_id BIGINT NOT NULL,
  decryptionkey MEDIUMTEXT NULL,
  keydate DATETIME NULL
) ENGINE=InnoDB;

CREATE TABLE purchase_transactions (
  item_txn_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  keys_id BIGINT NOT NULL,
  validfrom DATETIME NULL,
  validto DATETIME NULL,
  identity_email VARCHAR(255) NULL,
  txn_used BOOLEAN NOT NULL DEFAULT 0,
  amount DECIMAL(12,2) NOT NULL DEFAULT 0,
  tax DECIMAL(12,2) NOT NULL DEFAULT 0,
  status VARCHAR(32) NOT NULL DEFAULT 'NEW',
  invoice_no VARCHAR(64) NOT NULL DEFAULT '',
  created DATETIME NOT NULL,
  address1 VARCHAR(255) NULL,
  address2 VARCHAR(255) NULL,
  city VARCHAR(255) NULL,
  country VARCHAR(255) NULL,
  email VARCHAR(255) NULL,
  first_name VARCHAR(255) NULL,
  last_name VARCHAR(255) NULL,
  state VARCHAR(255) NULL,
  zip VARCHAR(64) NULL
) ENGINE=InnoDB;

CREATE TABLE paypal_notifications (
  paypal_notifications_id BIGINT NOT NULL AUTO_INCREMENT PRIMARY KEY,
  item_txn_id BIGINT NULL,
  keys_id BIGINT NULL,
  receiver_email VARCHAR(255), receiver_id VARCHAR(255), residence_country VARCHAR(255), test_ipn VARCHAR(255),
  transaction_subject VARCHAR(255), txn_id VARCHAR(255), txn_type VARCHAR(255), payer_email VARCHAR(255),
  payer_id VARCHAR(255), payer_status VARCHAR(255), first_name VARCHAR(255), last_name VARCHAR(255),
  address_city VARCHAR(255), address_country VARCHAR(255), address_country_code VARCHAR(255), address_name VARCHAR(255),
  address_state VARCHAR(255), address_status VARCHAR(255), address_street VARCHAR(255), address_zip VARCHAR(255),
  custom VARCHAR(255), handling_amount VARCHAR(255), item_name VARCHAR(255), item_number VARCHAR(255),
  mc_currency VARCHAR(255), mc_fee VARCHAR(255), mc_gross VARCHAR(255), payment_date VARCHAR(255),
  payment_fee VARCHAR(255), payment_gross VARCHAR(255), payment_status VARCHAR(255), payment_type VARCHAR(255),
  protection_eligibility VARCHAR(255), quantity VARCHAR(255), shipping VARCHAR(255), tax VARCHAR(255),
  notify_version VARCHAR(255), charset VARCHAR(255), verify_sign VARCHAR(255),
  KEY (txn_id)
) ENGINE=InnoDB;
