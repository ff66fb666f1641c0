select l.ID, l.NAME, l.ISACTIVE, s.QUERY_NAME_LOAD, s.SHDL_HOURS, s.SHDL_MINUTES,
       s.QUERY_DATE_LOAD, s.QUERY_DATE_LOAD_TYPE, s.QUERY_GENERAL_LOAD
from load_tables l
join load_schedulers s on s.LOADER_ID = l.ID
order by l.ID
