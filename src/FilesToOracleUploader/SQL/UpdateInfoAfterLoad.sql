update load_info
set PATHTODUMP = :v_pathtodump
where GUID = :v_GUID and PATHTODUMP is null
