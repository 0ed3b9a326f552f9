-- Tables MainLibrary's SQL uses (Login, GetMssqlData). Plain SQL that SQL Server and SQLite both take.
CREATE TABLE USERS (
    zz_row_id INT PRIMARY KEY,
    username VARCHAR(100) NOT NULL,
    force_binoverwrite VARCHAR(10),
    account_type VARCHAR(50),
    password_expiration_date VARCHAR(50),
    vault_process_id INT,
    last_login_date VARCHAR(50)
);

CREATE TABLE ACCOUNT_TYPES (
    zz_row_id INT PRIMARY KEY,
    type VARCHAR(50) NOT NULL,
    storage_limit BIGINT
);

CREATE TABLE DEPOSITED_FILES (
    user_id INT,
    file_size BIGINT,
    active INT
);
