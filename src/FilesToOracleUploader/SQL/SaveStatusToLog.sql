update load_log
set MESSAGE = case when MESSAGE is null or MESSAGE = '' then :v_message else MESSAGE || chr(10) || :v_message end,
    FINISH_TIME = :v_finish_time,
    STATUS = :v_status,
    NUM_ROWS = :v_num_rows
where ID = :v_log_id
