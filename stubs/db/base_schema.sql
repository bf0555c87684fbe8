-- Stand-in for the base clothing ERP's database objects that this customisation reads and writes, plainest form,
-- only the columns the files use. Schema dbo is the ERP database; erp_power stands for the power database (the
-- per-user tables the platform fills at sign-in and ticks in its pickers); erp_temp for the temp database.
SET search_path = dbo, public;

CREATE SCHEMA erp_power;
CREATE SCHEMA erp_temp;

-- users
CREATE TABLE plat_user (
    id bigint PRIMARY KEY,
    userid varchar(50) NOT NULL,
    username varchar(100)
);

-- shops and warehouses
CREATE TABLE b_depot (
    id bigint PRIMARY KEY,
    depotid varchar(50),
    s_name varchar(100),
    states integer DEFAULT 1
);

-- bill numbers: the last number given per table (DASystemFormBill)
CREATE TABLE s_formbill_code (
    tablename varchar(100) PRIMARY KEY,
    code_date varchar(8) NOT NULL,
    seq integer NOT NULL
);

-- the signed-in user of the settings (userid admin) and the power tables of that user:
-- access = 1: the user may use it; selection = 1: ticked in the platform's picker before the call
INSERT INTO plat_user (id, userid, username) VALUES (1, 'admin', '管理员');
CREATE TABLE erp_power.power_styadmin (id bigint PRIMARY KEY, access integer DEFAULT 1, selection integer DEFAULT 0);
CREATE TABLE erp_power.power_dptadmin (id bigint PRIMARY KEY, access integer DEFAULT 1, selection integer DEFAULT 0);
CREATE TABLE erp_power.power_useradmin (id bigint PRIMARY KEY, access integer DEFAULT 1, selection integer DEFAULT 0);
