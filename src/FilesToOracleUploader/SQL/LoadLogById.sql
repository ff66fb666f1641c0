select l.NAME, g.TABNAME_ID, g.DATE_LOAD, g.DATE_END
from load_log g
join load_tables l on l.ID = g.TABNAME_ID
where g.ID = :v_log_id
