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
