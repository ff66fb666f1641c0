select max(ID) as ID
from load_log
where TABNAME_ID = :v_id and USER_NAME = :v_user and DATE_START = :v_date_start
