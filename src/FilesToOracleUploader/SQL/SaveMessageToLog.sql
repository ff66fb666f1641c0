update load_log
set MESSAGE = case when MESSAGE is null or MESSAGE = '' then :v_message else MESSAGE || chr(10) || :v_message end,
    FINISH_TIME = :v_finish_time
where ID = :v_log_id
