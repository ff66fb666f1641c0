insert into load_log (TABNAME_ID, USER_NAME, STATUS, DATE_START, MESSAGE, DATE_LOAD, DATE_END, START_TYPE)
values (:v_id, :v_user, :v_status, :v_date_start, :v_message, :v_date_load, :v_date_end, :v_start_type)
