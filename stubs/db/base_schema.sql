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

-- styles, colours, sizes and SKUs
CREATE TABLE b_style (
    id bigint PRIMARY KEY,
    styleid varchar(50),
    helpid varchar(50),
    s_name varchar(100),
    st_year varchar(20),
    st_month varchar(20),
    st_dl varchar(50),
    st_xl varchar(50),
    x_price numeric(18,2),
    image_url varchar(200)
);
CREATE TABLE b_color (
    id bigint PRIMARY KEY,
    colorid varchar(50),
    colorname varchar(100)
);
CREATE TABLE b_size (
    id bigint PRIMARY KEY,
    sizeid varchar(50),
    sizename varchar(100),
    showorder int
);
-- the sizes of a style
CREATE TABLE b_stylesubs (
    style_id bigint,
    size_id bigint
);
CREATE TABLE b_clothing (
    id bigint PRIMARY KEY,
    clothingid varchar(50),
    style_id bigint,
    color_id bigint,
    size_id bigint
);

-- shop orders (需求单): d_type 0 订货, 1 补货, 2 铺货, 3 代销, 4 买断; sure > 0 posted, ov_sure 1 closed
CREATE TABLE u_indent (
    id bigint PRIMARY KEY,
    depot_id bigint,
    d_type int,
    sure int,
    sure_date timestamp,
    ov_sure int
);
CREATE TABLE u_indentsub (
    id bigint PRIMARY KEY,
    code bigint,
    clothing_id bigint,
    nums int
);

-- styles released for distribution (分货款式)
CREATE TABLE u_fh_fhstyle (
    style_id bigint
);
