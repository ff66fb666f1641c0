select m.MAIL
from load_mails m
join load_tables l on l.ID = m.LOADER_ID
where l.NAME = :v_name
