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

-- shops and warehouses: d_type 0, 1, 10, 80, 81, 90, 91 are warehouses, others shops; lock_date: books are
-- locked up to that date
CREATE TABLE b_depot (
    id bigint PRIMARY KEY,
    depotid varchar(50),
    s_name varchar(100),
    states integer DEFAULT 1,
    d_type integer DEFAULT 10,
    merchant_id bigint,
    st_level varchar(50),
    lock_date timestamp
);

CREATE TABLE b_merchant (
    id bigint PRIMARY KEY,
    merchantid varchar(50),
    s_name varchar(100)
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
    st_bd varchar(50),
    st_xz varchar(50),
    st_brand varchar(50),
    st_patern varchar(50),
    j_cost numeric(18,2),
    j_price numeric(18,2),
    x_price numeric(18,2),
    image_url varchar(200)
);
CREATE TABLE b_color (
    id bigint PRIMARY KEY,
    colorid varchar(50),
    colorname varchar(100),
    showorder int
);
CREATE TABLE b_size (
    id bigint PRIMARY KEY,
    sizeid varchar(50),
    sizename varchar(100),
    showorder int
);
-- the sizes and the colours of a style
CREATE TABLE b_stylesubs (
    style_id bigint,
    size_id bigint
);
CREATE TABLE b_stylesubc (
    style_id bigint,
    color_id bigint,
    image_url varchar(200)
);
-- styleid, colorid and sizeid repeat the codes of the style, the colour and the size
CREATE TABLE b_clothing (
    id bigint PRIMARY KEY,
    clothingid varchar(50),
    styleid varchar(50),
    style_id bigint,
    color_id bigint,
    size_id bigint,
    colorid varchar(50),
    sizeid varchar(50)
);

-- stock per warehouse and SKU: k_num on hand, zt_num in transit, p_num allocatable to quota bills (可配),
-- kf_num free for the virtual distribution (可分)
CREATE TABLE b_stock (
    depot_id bigint NOT NULL,
    clothing_id bigint NOT NULL,
    k_num int,
    zt_num int,
    p_num int,
    kf_num int,
    PRIMARY KEY (depot_id, clothing_id)
);
CREATE VIEW view_b_stock AS
SELECT depot_id, clothing_id, k_num, zt_num, p_num, kf_num FROM b_stock;

-- the distribution warehouses (分货仓)
CREATE TABLE u_fh_fhdpt (
    depot_id bigint
);

-- shop orders (需求单): d_type 0 订货, 1 补货, 2 铺货, 3 代销, 4 买断; sure > 0 posted, ov_sure 1 closed
CREATE TABLE u_indent (
    id bigint PRIMARY KEY,
    code varchar(50),
    selltype varchar(50),
    setdepot_id bigint,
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

-- quota bills (配货单) from a warehouse (setdepot_id) to a shop (depot_id), cz_id = the shop order it serves;
-- states 0 draft, 1 audited (chk_sure), 2 posted (sure); znums / xpsums / spsums: totals of the lines
CREATE TABLE u_quota (
    id bigint PRIMARY KEY,
    code varchar(50),
    states int,
    selltype varchar(50),
    d_type int,
    cz_id bigint,
    setmerchant_id bigint,
    setdepot_id bigint,
    merchant_id bigint,
    depot_id bigint,
    crdate timestamp,
    cr_date timestamp,
    cr_name varchar(50),
    chk_sure int,
    chk_date timestamp,
    chk_name varchar(50),
    sure int,
    sure_date timestamp,
    sure_name varchar(50),
    set_date timestamp,
    comment varchar(500),
    znums int,
    xpsums numeric(18,2),
    spsums numeric(18,2)
);
CREATE TABLE u_quotastyle (
    id bigint PRIMARY KEY,
    code bigint,
    boxid varchar(20),
    style_id bigint,
    j_cost numeric(18,2),
    j_price numeric(18,2),
    x_price numeric(18,2),
    discount numeric(18,4),
    s_price numeric(18,2)
);
CREATE TABLE u_quotasub (
    id bigint PRIMARY KEY,
    code bigint,
    style_code bigint,
    clothing_id bigint,
    nums int,
    j_cost numeric(18,2),
    j_price numeric(18,2),
    x_price numeric(18,2),
    s_price numeric(18,2),
    discount numeric(18,4)
);

-- a customer's account: ye (balance) = yfsums - yssums
CREATE TABLE s_merchant_account (
    merchant_id bigint PRIMARY KEY,
    yfsums numeric(18,2),
    yssums numeric(18,2)
);

-- retail sales of the shops
CREATE TABLE u_retail (id bigint PRIMARY KEY, depot_id bigint, sure int, sure_date timestamp);
CREATE TABLE u_retailsub (id bigint PRIMARY KEY, code bigint, clothing_id bigint, nums int);

-- shipments to shops (发货单), cz_id = the quota bill shipped
CREATE TABLE u_sell (id bigint PRIMARY KEY, depot_id bigint, sure int, cz_id bigint);
CREATE TABLE u_sellsub (id bigint PRIMARY KEY, code bigint, clothing_id bigint, nums int);

-- purchase plans, production schedules, goods in and goods out (for the purchase panel)
CREATE TABLE u_plan (id bigint PRIMARY KEY, depot_id bigint, sure int);
CREATE TABLE u_plansub (id bigint PRIMARY KEY, code bigint, clothing_id bigint, nums int);
CREATE TABLE u_plansked (id bigint PRIMARY KEY, depot_id bigint, sure int);
CREATE TABLE u_planskedsub (id bigint PRIMARY KEY, code bigint, clothing_id bigint, nums int);
CREATE TABLE u_indepot (id bigint PRIMARY KEY, depot_id bigint, sure int);
CREATE TABLE u_indepotsub (id bigint PRIMARY KEY, code bigint, clothing_id bigint, nums int);
CREATE TABLE u_outdepot (id bigint PRIMARY KEY, depot_id bigint, sure int);
CREATE TABLE u_outdepotsub (id bigint PRIMARY KEY, code bigint, clothing_id bigint, nums int);
