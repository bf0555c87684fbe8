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

-- distribution bills between the warehouse and the regions: dtype 0 first-level distribution (一级分货,
-- setdepot_id = warehouse), 1 return (区域回收, setdepot_id = warehouse), 2 adjustment (区域调整,
-- setdepot_id = source region); states 0 draft, 1 audited, 2 posted (sure = 1)
CREATE TABLE c_hr_first_fh (
    id bigint NOT NULL PRIMARY KEY,
    code varchar(50),
    dtype int,
    states int,
    setdepot_id bigint,
    selltype varchar(50),
    itemtypes varchar(200),
    comment varchar(500),
    cr_name varchar(50),
    cr_date datetime,
    chk_sure int,
    chk_name varchar(50),
    chk_date datetime,
    sure int,
    sure_name varchar(50),
    sure_date datetime,
    depot_states int,
    dpk int,
    flag int,
    finish int
);

-- styles of a bill (code = c_hr_first_fh.id)
CREATE TABLE c_hr_first_fhstyle (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    style_id bigint
);

-- lines: per region and SKU (style_code = c_hr_first_fhstyle.id), itemtype = 分货类型 (订货备量...);
-- x_nums: the quantity an adjustment application asked for
CREATE TABLE c_hr_first_fhsub (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    style_code bigint,
    style_id bigint,
    regiondpt_id bigint,
    clothing_id bigint,
    nums int,
    x_nums int,
    itemtype varchar(50)
);

-- target regions of an adjustment bill
CREATE TABLE c_hr_first_fhdpt (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    depot_id bigint
);

-- a region's allocatable stock (二级可分, depot_id = region id): raised by posted first-level bills
CREATE TABLE c_hr_b_stock (
    depot_id bigint NOT NULL,
    clothing_id bigint NOT NULL,
    kf_num int,
    PRIMARY KEY (depot_id, clothing_id)
);

-- a region's demand (需求): its posted, open stock-up indents
CREATE VIEW view_vfh_nums_xq AS
SELECT a.regiondpt_id, b.style_id, b.clothing_id, b.nums
FROM c_hr_virtual_indent a
INNER JOIN c_hr_virtual_indentsub b ON b.code = a.id
WHERE a.sure > 0 AND COALESCE(a.ov_sure, 0) < 1;

-- the same by 分货类型: the indent's sales type + 备量 (订货备量, 补货备量, 铺货备量)
CREATE VIEW view_vfh_nums_item_xq AS
SELECT a.selltype + '备量' AS itemtype, a.regiondpt_id, b.style_id, b.clothing_id, b.nums
FROM c_hr_virtual_indent a
INNER JOIN c_hr_virtual_indentsub b ON b.code = a.id
WHERE a.sure > 0 AND COALESCE(a.ov_sure, 0) < 1;

-- a region's demand for the 集货仓 (JHF) screens: the posted, open orders of the region's shops
CREATE VIEW view_vfh_jhf_nums_xq AS
SELECT c.code AS regiondpt_id, a.depot_id, a.d_type, d.style_id, b.clothing_id, b.nums
FROM u_indent a
INNER JOIN u_indentsub b ON b.code = a.id
INNER JOIN c_hr_virtual_regiondptsub c ON c.depot_id = a.depot_id
INNER JOIN b_clothing d ON d.id = b.clothing_id
WHERE a.sure > 0 AND COALESCE(a.ov_sure, 0) < 1;

-- what posted bills gave a region (已分): distributed, less returned, plus adjusted in, less adjusted out
CREATE VIEW view_vfh_nums_yf AS
SELECT b.regiondpt_id, b.style_id, b.clothing_id, CASE WHEN a.dtype = 1 THEN -b.nums ELSE b.nums END AS nums
FROM c_hr_first_fh a
INNER JOIN c_hr_first_fhsub b ON b.code = a.id
WHERE a.sure > 0
UNION ALL
SELECT a.setdepot_id, b.style_id, b.clothing_id, -b.nums
FROM c_hr_first_fh a
INNER JOIN c_hr_first_fhsub b ON b.code = a.id
WHERE a.sure > 0 AND a.dtype = 2;

-- the same by 分货类型, for lines that carry one
CREATE VIEW view_vfh_nums_item_yf AS
SELECT b.itemtype, b.regiondpt_id, b.style_id, b.clothing_id, CASE WHEN a.dtype = 1 THEN -b.nums ELSE b.nums END AS nums
FROM c_hr_first_fh a
INNER JOIN c_hr_first_fhsub b ON b.code = a.id
WHERE a.sure > 0 AND a.dtype IN (0, 1) AND b.itemtype IS NOT NULL;

-- the order in which 分货类型 are shown and served
CREATE VIEW view_fhorder AS
SELECT '订货备量' AS itemtype, 1 AS showorder
UNION ALL SELECT '补货备量', 2
UNION ALL SELECT '铺货备量', 3
UNION ALL SELECT '订货发货', 4
UNION ALL SELECT '补货发货', 5
UNION ALL SELECT '铺货发货', 6;

-- second-level distribution bills (二级分货) from a region (regiondpt_id) to its shops, shipped from the warehouse
-- setdepot_id; states 0 draft, 1 audited, 2 posted (sure = 1)
CREATE TABLE c_hr_second_fh (
    id bigint NOT NULL PRIMARY KEY,
    code varchar(50),
    dtype int DEFAULT 0,
    tag int,
    states int,
    setdepot_id bigint,
    regiondpt_id bigint,
    itemtypes varchar(200),
    comment varchar(500),
    cr_name varchar(50),
    cr_date datetime,
    chk_sure int,
    chk_name varchar(50),
    chk_date datetime,
    sure int,
    sure_name varchar(50),
    sure_date datetime
);

-- shops of a bill (code = c_hr_second_fh.id)
CREATE TABLE c_hr_second_fhdpt (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    depot_id bigint
);

-- styles of a bill
CREATE TABLE c_hr_second_fhstyle (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    style_id bigint
);

-- lines: per shop (depot_id), 分货类型 and SKU (style_code = c_hr_second_fhstyle.id)
CREATE TABLE c_hr_second_fhsub (
    id bigint NOT NULL PRIMARY KEY,
    code bigint,
    style_code bigint,
    depot_id bigint,
    style_id bigint,
    clothing_id bigint,
    nums int,
    itemtype varchar(50)
);

-- the quota bills that second-level posting makes: the bill (vfh_id), its region and its 分货类型
ALTER TABLE u_quota ADD vfh_id bigint;
ALTER TABLE u_quota ADD vregion_id bigint;
ALTER TABLE u_quota ADD itemtype varchar(50);

-- a shop's demand (二级需求) by 分货类型: its posted, open orders, by order type (订货发货, 补货发货...)
CREATE VIEW view_vfh_nums_second_item_xq AS
SELECT CASE a.d_type WHEN 0 THEN '订货发货' WHEN 1 THEN '补货发货' WHEN 2 THEN '铺货发货' WHEN 3 THEN '代销发货' ELSE '买断发货' END AS itemtype,
    a.depot_id, c.style_id, c.color_id, b.clothing_id, b.nums
FROM u_indent a
INNER JOIN u_indentsub b ON b.code = a.id
INNER JOIN b_clothing c ON c.id = b.clothing_id
WHERE a.sure > 0 AND COALESCE(a.ov_sure, 0) < 1;

-- the same over all types
CREATE VIEW view_vfh_nums_second_xq AS
SELECT depot_id, style_id, clothing_id, nums FROM view_vfh_nums_second_item_xq;

-- what posted second-level bills gave a shop (二级已分)
CREATE VIEW view_vfh_nums_second_item_yf AS
SELECT b.itemtype, b.depot_id, c.style_id, c.color_id, b.clothing_id, b.nums
FROM c_hr_second_fh a
INNER JOIN c_hr_second_fhsub b ON b.code = a.id
INNER JOIN b_clothing c ON c.id = b.clothing_id
WHERE a.sure > 0;

-- the same from the quota bills that second-level posting made (as later edited)
CREATE VIEW view_vfh_nums_second_item_yf2 AS
SELECT a.itemtype, a.depot_id, c.style_id, c.color_id, b.clothing_id, b.nums
FROM u_quota a
INNER JOIN u_quotasub b ON b.code = a.id
INNER JOIN b_clothing c ON c.id = b.clothing_id
WHERE a.vfh_id > 0;

-- a shop's demand not yet allocated (总未分)
CREATE VIEW view_vfh_nums_second_item_zwf AS
SELECT itemtype, depot_id, clothing_id, SUM(nums) AS zwf_nums
FROM (
    SELECT itemtype, depot_id, clothing_id, nums FROM view_vfh_nums_second_item_xq
    UNION ALL
    SELECT itemtype, depot_id, clothing_id, -nums FROM view_vfh_nums_second_item_yf2
) a
GROUP BY itemtype, depot_id, clothing_id;
