select EXEC_USER as "USER", PSWRD
from load_tables
where NAME = :v_name
