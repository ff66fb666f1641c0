insert into load_info (LOADTIME, LOADERNAME, PATH, PROCEDURE_NAME, NUM_ROWS, LOG_ID, FILENAME, GUID, REAL_TIME, FILE_ERR_MES)
values (:v_loadtime, :v_loadername, :v_path, :v_procedure, :v_num_rows, :v_log_id, :v_filename, :v_GUID, :v_REAL_TIME, :v_FILE_ERR_MES)
