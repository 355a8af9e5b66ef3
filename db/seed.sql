-- The setting keys the programs read for each tenant, with their defaults, and one tenant ("demo")
-- whose database is tenant_demo on this machine. The tenant has no licence, so the programs skip it.
INSERT INTO MASTER_SETTINGS (SETTINGS_GUID, SETTINGS_KEY, KEY_DEFAULT, KEY_OPTIONS, DESCRIPTION)
SELECT UNHEX(REPLACE(UUID(), '-', '')), k, d, NULL, k FROM (
  SELECT 'ID' k, '' d UNION ALL SELECT 'connection', '' UNION ALL SELECT 'provider', 'MySql'
  UNION ALL SELECT 'licensekey', '' UNION ALL SELECT 'authenticationtype', 'database'
  UNION ALL SELECT 'EmailServer', '127.0.0.1' UNION ALL SELECT 'EmailPort', '2525'
  UNION ALL SELECT 'EmailUsername', '' UNION ALL SELECT 'EmailPassword', '' UNION ALL SELECT 'EmailUseTLS', 'false'
  UNION ALL SELECT 'SystemEmail', 'workflow@localhost' UNION ALL SELECT 'ErrorEmail', ''
  UNION ALL SELECT 'LogType', 'file' UNION ALL SELECT 'AllowGuest', 'false' UNION ALL SELECT 'AllowClient', 'false'
  UNION ALL SELECT 'UserRegistrationProcess', '' UNION ALL SELECT 'IgnoreUIDCase', 'true'
  UNION ALL SELECT 'pwd_strength', '' UNION ALL SELECT 'pwd_strength_active', 'false'
  UNION ALL SELECT 'pwd_expiration', '' UNION ALL SELECT 'pwd_expiration_active', 'false'
  UNION ALL SELECT 'HostHeader', '' UNION ALL SELECT 'ServiceURL', '' UNION ALL SELECT 'scheme', 'http'
  UNION ALL SELECT 'globaldateformat', '' UNION ALL SELECT 'synchs', '' UNION ALL SELECT 'Theme', ''
  UNION ALL SELECT 'EmailLinkURL', '' UNION ALL SELECT 'EnableFileSecurityChecks', 'Off'
  UNION ALL SELECT 'InactivityLogoutMinutes', '' UNION ALL SELECT 'ResourcePath', '' UNION ALL SELECT 'ResourceURL', ''
  UNION ALL SELECT 'SSOUrl', ''
) keys_;

INSERT INTO DATA_INSTANCE (DATA_INSTANCE_GUID, INSTANCE_NAME, CREATED_DATE)
VALUES (UNHEX('6D656D6F000040008000000000000001'), 'demo', UTC_TIMESTAMP());

INSERT INTO DATAINSTANCE_SETTINGS (SETTINGS_GUID, DATA_INSTANCE_GUID, SETTINGS_KEY, SETTINGS_VALUE, CREATED_DATE)
SELECT m.SETTINGS_GUID, UNHEX('6D656D6F000040008000000000000001'), m.SETTINGS_KEY, v.val, UTC_TIMESTAMP()
FROM MASTER_SETTINGS m JOIN (
  SELECT 'ID' k, 'demo' val
  UNION ALL SELECT 'connection', 'Server=127.0.0.1;Port=3307;Database=tenant_demo;Uid=app;Pwd=app;SslMode=None'
  UNION ALL SELECT 'provider', 'MySql'
) v ON v.k = m.SETTINGS_KEY;

-- The OAuth consumer of this local service (README, "Start the web service"): it signs requests for the tenant
-- demo and may ask for API tokens and sign users in remotely (ALLOW_PROGRAMMATIC_ACCESS 3 = both flags).
INSERT INTO OAUTH_CONSUMER (CONSUMER_GUID, CONSUMER_KEY, SECRET, ALLOW_PROGRAMMATIC_ACCESS, DATAINSTANCE_ID, CREATED_DATE)
VALUES (UNHEX('6D656D6F000040008000000000000002'), 'local-workflow', 'local-workflow-secret', 3, 'demo', UTC_TIMESTAMP());
