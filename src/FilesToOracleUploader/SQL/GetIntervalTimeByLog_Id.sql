select l.HOUR_INTERVAL, l.MINUTE_INTERVAL, l.NAME
from load_log g
join load_tables l on l.ID = g.TABNAME_ID
where g.ID = :v_log_id
