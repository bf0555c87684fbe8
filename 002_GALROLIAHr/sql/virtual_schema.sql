-- This customisation's own database objects (virtual distribution), in SQL that both SQL Server and PostgreSQL
-- accept; plainest form, only the columns the code uses.

-- virtual regions (虚拟区域仓)
CREATE TABLE c_hr_virtual_regiondpt (
    id bigint NOT NULL PRIMARY KEY,
    states int,
    code varchar(50),
    name varchar(100),
    cr_name varchar(50),
    cr_date datetime,
    update_name varchar(50),
    update_date datetime,
    comment varchar(500),
    showorder int,
    itemtype varchar(100),
    d_types varchar(50),
    adduserid varchar(50)
);

-- shops of a region (code = c_hr_virtual_regiondpt.id)
CREATE TABLE c_hr_virtual_regiondptsub (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    depot_id bigint,
    cr_date datetime,
    cr_name varchar(50)
);

-- operators of a region (code = c_hr_virtual_regiondpt.id, user_id = plat_user.id)
CREATE TABLE c_hr_virtual_regiondptuser (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    user_id bigint
);

-- regional stock-up indents (分区备量单): header; states 0 draft, 1 audited, 2 posted (sure = 1)
CREATE TABLE c_hr_virtual_indent (
    id bigint NOT NULL PRIMARY KEY,
    states int,
    code varchar(50),
    regiondpt_id bigint,
    selltype varchar(50),
    znums int,
    comment varchar(500),
    cr_name varchar(50),
    cr_date datetime,
    chk_name varchar(50),
    chk_date datetime,
    sure_name varchar(50),
    sure_date datetime,
    sure int,
    ov_sure int,
    isedit int
);

-- lines (code = c_hr_virtual_indent.id)
CREATE TABLE c_hr_virtual_indentsub (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    style_id bigint,
    clothing_id bigint,
    nums int
);
