-- The project's database on PostgreSQL: what the library's jobs read and write.
-- db/start.sh runs it once as the main login, with the settings as psql variables.

-- One row: the next id to hand out (OdbcDatabase.GetNextId).
CREATE TABLE SEQ_NEXT_ID (NEXT_ID BIGINT NOT NULL);
INSERT INTO SEQ_NEXT_ID (NEXT_ID) VALUES (100);
GRANT SELECT, UPDATE ON SEQ_NEXT_ID TO :"nextid_user";

-- Each project's next-id login (SqlExecuter.SetConnectionInfoAndConnect).
CREATE TABLE PROJECT (
    PROJ_ID BIGINT PRIMARY KEY,
    PROJ_LOG_NAME VARCHAR(128),
    PROJ_LOG_PASS VARCHAR(128)
);
INSERT INTO PROJECT (PROJ_ID, PROJ_LOG_NAME, PROJ_LOG_PASS)
    VALUES (:'project_id', :'nextid_user', :'nextid_password_encrypted');

-- Each session's stamp (TransactionSqlExecuter.Lock); the ODBC provider's session id is 0.
CREATE TABLE CURRENT_INFO (SESSION_ID BIGINT PRIMARY KEY, V_MESSAGE VARCHAR(1000));
INSERT INTO CURRENT_INFO (SESSION_ID) VALUES (0);

-- SP_USER_NAME records who works on which project and the two pause flags.
CREATE TABLE USER_NAME_LOG (
    USER_NAME VARCHAR(128),
    PROJ_ID BIGINT,
    PAUSE_AT INTEGER,
    PAUSE_TR INTEGER
);
CREATE FUNCTION SP_USER_NAME(in_user_name VARCHAR, in_proj_id BIGINT, n_return INTEGER,
    in_pause_at INTEGER, in_pause_tr INTEGER) RETURNS VOID AS $$
    INSERT INTO USER_NAME_LOG (USER_NAME, PROJ_ID, PAUSE_AT, PAUSE_TR)
        VALUES (in_user_name, in_proj_id, in_pause_at, in_pause_tr);
$$ LANGUAGE SQL;
