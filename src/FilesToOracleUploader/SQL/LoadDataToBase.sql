insert into utl_load_files_data (LOG_ID, FILE_NAME, NUM_ROW, LOAD_DATE, FILE_DATA)
values (:v_log_id, :v_file_name, :v_num_row, :v_load_date, :v_file_data)
