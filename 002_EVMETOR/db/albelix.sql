-- ALBELIX 烘焙后台数据库：ESHOP5 实体类与 ALBELIX 服务用到的表和列

-- 商品档案
CREATE TABLE t_bd_item_info (
    item_no varchar(40) NOT NULL PRIMARY KEY,
    item_subno varchar(40) NULL,
    item_name nvarchar(100) NULL,
    item_rem nvarchar(100) NULL,
    item_clsno varchar(20) NULL,
    unit_no nvarchar(20) NULL,
    item_size nvarchar(40) NULL,
    price decimal(18,4) NOT NULL DEFAULT 0,
    combine_sta varchar(2) NULL
);

-- 商品类别
CREATE TABLE t_bd_item_cls (
    item_clsno varchar(20) NOT NULL PRIMARY KEY,
    item_clsname nvarchar(60) NULL,
    cls_parent varchar(20) NULL
);

-- 机构档案（trade_type 5 为生产/配送中心）
CREATE TABLE t_bd_branch_info (
    branch_no varchar(20) NOT NULL PRIMARY KEY,
    branch_name nvarchar(60) NULL,
    trade_type varchar(2) NULL
);

-- 蛋糕定制流程（make_state 0 待制作 1 制作中 2 制作完成；delevery_state 0 待配送 1 配送中 2 配送完成）
CREATE TABLE t_CustomMake_flow (
    sheet_no varchar(40) NOT NULL,
    flow_id int NOT NULL,
    item_no varchar(40) NULL,
    real_qty decimal(18,4) NOT NULL DEFAULT 0,
    deal_branch_no varchar(20) NULL,
    deal_type varchar(2) NULL,
    make_state varchar(2) NULL,
    delevery_state varchar(2) NULL,
    start_date datetime NULL,
    start_oper_id varchar(20) NULL,
    finish_date datetime NULL,
    finish_oper_id varchar(20) NULL,
    delevery_date datetime NULL,
    delevery_oper_id varchar(20) NULL,
    arrive_date datetime NULL,
    arrive_oper_id varchar(20) NULL,
    PRIMARY KEY (sheet_no, flow_id)
);

-- 蛋糕定制流程日志
CREATE TABLE t_CustomMake_flow_log (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    sheet_no varchar(40) NULL,
    flow_id int NOT NULL,
    title nvarchar(60) NULL,
    log_content nvarchar(400) NULL,
    operid varchar(20) NULL,
    updated datetime NOT NULL
);

-- 预订销售明细
CREATE TABLE t_rm_order_saleflow (
    flow_no varchar(40) NOT NULL,
    flow_id int NOT NULL,
    item_no varchar(40) NULL,
    sale_qnty decimal(18,4) NOT NULL DEFAULT 0,
    sale_price decimal(18,4) NOT NULL DEFAULT 0,
    sale_money decimal(18,4) NOT NULL DEFAULT 0,
    g_branch_no varchar(20) NULL,
    d_branch_no varchar(20) NULL,
    maf_price_memo nvarchar(200) NULL,
    relation_mcid varchar(40) NULL,
    relation_doid varchar(40) NULL,
    relation_diid varchar(40) NULL,
    PRIMARY KEY (flow_no, flow_id)
);

-- 库存单据主表（MC 裱花单、DO 调拨出库、DI 调拨入库）
CREATE TABLE t_im_sheet_master (
    sheet_no varchar(40) NOT NULL PRIMARY KEY,
    trans_no varchar(4) NULL,
    branch_no varchar(20) NULL,
    d_branch_no varchar(20) NULL,
    voucher_no varchar(40) NULL,
    oper_id varchar(20) NULL,
    oper_date datetime NOT NULL,
    order_man varchar(20) NULL,
    sheet_amt decimal(18,4) NOT NULL DEFAULT 0,
    approve_flag varchar(2) NULL,
    confirm_man varchar(20) NULL,
    work_date datetime NULL,
    memo nvarchar(200) NULL
);

-- 库存单据明细
CREATE TABLE t_im_sheet_detail (
    sheet_no varchar(40) NOT NULL,
    flow_id int NOT NULL,
    item_no varchar(40) NULL,
    real_qty decimal(18,4) NOT NULL DEFAULT 0,
    large_qty decimal(18,4) NOT NULL DEFAULT 0,
    price decimal(18,4) NOT NULL DEFAULT 0,
    sub_amt decimal(18,4) NOT NULL DEFAULT 0,
    tax decimal(18,4) NOT NULL DEFAULT 0,
    memo nvarchar(200) NULL,
    PRIMARY KEY (sheet_no, flow_id)
);

-- 商品多规格
CREATE TABLE t_bak_multiSpec (
    Id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    item_no varchar(40) NULL,
    spec_item_no varchar(40) NULL,
    spec_item_easyname nvarchar(60) NULL,
    status varchar(2) NULL,
    oper varchar(20) NULL,
    updated datetime NULL
);

-- 原料变化单
CREATE TABLE t_bd_item_replace_master (
    sheet_no varchar(40) NOT NULL PRIMARY KEY,
    oper_id varchar(20) NULL,
    oper_date datetime NULL,
    approve_flag varchar(2) NULL,
    confirm_man varchar(20) NULL,
    work_date datetime NULL,
    memo nvarchar(200) NULL
);

CREATE TABLE t_bd_item_replace_detail (
    sheet_no varchar(40) NOT NULL,
    old_item_no varchar(40) NOT NULL,
    item_no varchar(40) NULL,
    PRIMARY KEY (sheet_no, old_item_no)
);

-- 配方
CREATE TABLE t_bd_item_bom_master (
    bom_no varchar(40) NOT NULL PRIMARY KEY,
    comb_item_no varchar(40) NULL,
    Batch_output decimal(18,4) NOT NULL DEFAULT 0,
    cost_price decimal(18,4) NOT NULL DEFAULT 0
);

CREATE TABLE t_bd_item_bom_detail (
    bom_no varchar(40) NOT NULL,
    comb_item_no varchar(40) NOT NULL,
    item_no varchar(40) NOT NULL,
    item_qty decimal(18,4) NOT NULL DEFAULT 0,
    cost_price decimal(18,4) NOT NULL DEFAULT 0,
    PRIMARY KEY (bom_no, comb_item_no, item_no)
);

-- 门店价格
CREATE TABLE t_pc_branch_price (
    branch_no varchar(20) NOT NULL,
    item_no varchar(40) NOT NULL,
    price decimal(18,4) NOT NULL DEFAULT 0,
    PRIMARY KEY (branch_no, item_no)
);

-- 门店要货单（trans_no DY）
CREATE TABLE t_pm_sheet_master (
    sheet_no varchar(40) NOT NULL PRIMARY KEY,
    trans_no varchar(4) NULL,
    branch_no varchar(20) NULL,
    approve_flag varchar(2) NULL,
    valid_date datetime NULL,
    oper_date datetime NULL
);

CREATE TABLE t_pm_sheet_detail (
    sheet_no varchar(40) NOT NULL,
    item_no varchar(40) NOT NULL,
    real_qty decimal(18,4) NOT NULL DEFAULT 0,
    valid_price decimal(18,4) NOT NULL DEFAULT 0,
    sub_amt decimal(18,4) NOT NULL DEFAULT 0,
    PRIMARY KEY (sheet_no, item_no)
);

-- 中央分货单
CREATE TABLE t_bak_fenhuo (
    id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    flow_no varchar(40) NULL,
    sheet_no varchar(40) NULL,
    branch_no varchar(20) NULL,
    item_no varchar(40) NULL,
    fh_num decimal(18,4) NULL,
    created datetime NOT NULL
);

-- 系统参数（UsePriceDataAuthorization：1 启用价格数据授权；DynamicKey：许可动态密钥）
CREATE TABLE t_sys_system (
    sys_var_id varchar(40) NOT NULL PRIMARY KEY,
    sys_var_value nvarchar(200) NULL
);

-- 操作员数据权限（right_type 1：价格-基础资料-商品类别，type_value 为类别编码）
CREATE TABLE t_sys_oper_data_right (
    oper_id varchar(20) NOT NULL,
    right_type int NOT NULL,
    type_value varchar(40) NOT NULL,
    PRIMARY KEY (oper_id, right_type, type_value)
);
