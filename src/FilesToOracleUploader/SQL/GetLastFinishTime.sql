select max(case when g.STATUS = 'Finish' then g.FINISH_TIME end) as LOG_FINISH,
       max(g.DATE_START) as LOG_FINISH_STUCK,
       l.DATE_CHANGE
from load_tables l
left join load_log g on g.TABNAME_ID = l.ID
where l.NAME = :v_name
group by l.ID, l.DATE_CHANGE
