-- The database "dbo": the functions that the tenant SQL calls as dbo.fn_...(...). On SQL Server they
-- sit in each tenant's dbo schema; on MariaDB "dbo." names a database, so they live here once, shared
-- by every tenant database. A function in this database cannot read a tenant's tables (it does not
-- know which tenant called it, and a function may not run dynamic SQL), so only functions that work
-- on their arguments belong here; fn_getcontactname is in each tenant database (db/tenant.sql).
-- Dates in the tenant databases are UTC (the code writes DateTime.UtcNow), so "now" is UTC_TIMESTAMP().

DELIMITER //

-- A contact's display name as Contact.Name builds it: first name, the middle name's first letter,
-- last name, single spaces ("Ann", "Marie", "Lee" -> "Ann M Lee"; no middle name -> "Ann Lee");
-- NULL when all three are NULL (no contact).
-- Callers: InstanceRecipientTask.cs (NAME, REPORTS_TO_NAME), FormBuilder/Form.cs (CREATED_BY_NAME,
-- MODIFIED_BY_NAME).
CREATE FUNCTION fn_formatname(first_name VARCHAR(255), middle_name VARCHAR(255), last_name VARCHAR(255))
RETURNS VARCHAR(600) DETERMINISTIC
BEGIN
  IF first_name IS NULL AND middle_name IS NULL AND last_name IS NULL THEN
    RETURN NULL;
  END IF;
  RETURN TRIM(CONCAT(
    IFNULL(first_name, ''), ' ',
    CASE WHEN IFNULL(middle_name, '') = '' THEN '' ELSE CONCAT(LEFT(middle_name, 1), ' ') END,
    IFNULL(last_name, '')));
END //

-- The amount to add to a bit mask column so that one bit ends up set or cleared
-- (QueryGenerator.cs: COL = ISNULL(COL,0) + dbo.fn_updatebmask(COL, @p)). A positive value asks for
-- that bit to be set, a negative one for it to be cleared; the result is 0 when the bit is already
-- as asked, so several calls for different bits of one column can be added together.
CREATE FUNCTION fn_updatebmask(current_value INT, bit_value INT)
RETURNS INT DETERMINISTIC
BEGIN
  IF bit_value IS NULL OR bit_value = 0 THEN
    RETURN 0;
  ELSEIF bit_value > 0 THEN
    RETURN IF((IFNULL(current_value, 0) & bit_value) = 0, bit_value, 0);
  ELSE
    RETURN IF((IFNULL(current_value, 0) & -bit_value) <> 0, bit_value, 0);
  END IF;
END //

-- A "range" filter (QueryGenerator.cs: {col} > dbo.fn_daterange(@p)) passes a number of days as text;
-- the result is the UTC moment that many days ago.
CREATE FUNCTION fn_daterange(days VARCHAR(50))
RETURNS DATETIME NOT DETERMINISTIC
BEGIN
  RETURN UTC_TIMESTAMP() - INTERVAL CAST(days AS SIGNED) DAY;
END //

-- Whole days from start_date to end_date, or to now when end_date is NULL (report columns of the
-- field mappings, Report.cs: computed columns containing fn_datediff).
CREATE FUNCTION fn_datediff(start_date DATETIME, end_date DATETIME)
RETURNS INT NOT DETERMINISTIC
BEGIN
  RETURN TIMESTAMPDIFF(DAY, start_date, IFNULL(end_date, UTC_TIMESTAMP()));
END //

DELIMITER ;
