-- 小商客 (XSK) 门店库：扫码点餐服务读写的表、列和存储过程
-- 门店与参数
CREATE TABLE t_hq_branch_info (
    ch_branchno varchar(20) NOT NULL PRIMARY KEY,
    vch_company nvarchar(100),
    vch_business_mode varchar(10),
    evmetor_pay_id varchar(50),
    saoMaAssistant_address varchar(100)
)
GO
CREATE TABLE t_sys_boss (
    Pkey varchar(50) NOT NULL PRIMARY KEY,
    PValue nvarchar(200)
)
GO
CREATE TABLE cybr_sys_parameter (
    vch_parameter varchar(100) NOT NULL PRIMARY KEY,
    vch_value nvarchar(200)
)
GO
-- 菜品
CREATE TABLE cybr_bt_dish (
    ch_dishno varchar(20) NOT NULL PRIMARY KEY,
    vch_dishname nvarchar(100),
    ch_halfflag char(1),
    ch_suitflag char(1),
    ch_typeno varchar(20),
    ch_seriesno varchar(20),
    ch_unitno varchar(20),
    ch_stopflag char(1),
    ch_curflag char(1),
    ch_electscale char(1)
)
GO
CREATE TABLE cybr_bt_dish_type (
    ch_typeno varchar(20) NOT NULL PRIMARY KEY,
    vch_typename nvarchar(100)
)
GO
CREATE TABLE cybr_bt_dish_series (
    ch_seriesno varchar(20) NOT NULL PRIMARY KEY,
    vch_seriesname nvarchar(100)
)
GO
CREATE TABLE cybr_bt_dish_unit (
    ch_unitno varchar(20) NOT NULL PRIMARY KEY,
    vch_unitname nvarchar(20)
)
GO
CREATE TABLE t_hq_dish_price (
    ch_branchno varchar(20) NOT NULL,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50) NOT NULL,
    num_price1 decimal(18, 2),
    PRIMARY KEY (ch_branchno, ch_dishno, vch_spec)
)
GO
CREATE TABLE t_hq_dish_download (
    ch_branchno varchar(20) NOT NULL,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50) NOT NULL,
    PRIMARY KEY (ch_branchno, ch_dishno, vch_spec)
)
GO
CREATE TABLE BD_DishPicture (
    ch_dishno varchar(20) NOT NULL PRIMARY KEY,
    vch_memo nvarchar(500),
    img_picture varbinary(max)
)
GO
CREATE TABLE cybr_bt_offshelvesManagement (
    ch_branchno varchar(20) NOT NULL,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50) NOT NULL,
    ch_status char(1)
)
GO
CREATE TABLE cyhq_u_dish_warn (
    ch_branchno varchar(20) NOT NULL,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50),
    num_warn decimal(18, 2),
    ch_state char(1),
    dt_end datetime
)
GO
CREATE TABLE cyhq_dish_teawatercharge (
    ch_branchno varchar(20) NOT NULL,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50),
    ch_state char(1)
)
GO
-- 做法
CREATE TABLE cybr_cp_memo_type (
    ch_typeno varchar(20) NOT NULL PRIMARY KEY,
    vch_typename nvarchar(100),
    ch_multiselect char(1)
)
GO
CREATE TABLE cybr_cp_memo (
    ch_no varchar(20) NOT NULL PRIMARY KEY,
    vch_print_memo nvarchar(100),
    ch_typeno varchar(20),
    ch_qtyflag char(1),
    num_price decimal(18, 2)
)
GO
CREATE TABLE cybr_cp_dish_memo (
    ch_dishno varchar(20) NOT NULL,
    ch_memono varchar(20) NOT NULL
)
GO
-- 套餐
CREATE TABLE cybr_bt_dish_suititem (
    ch_suitno varchar(20) NOT NULL,
    int_suititem int NOT NULL,
    num_num decimal(18, 2),
    PRIMARY KEY (ch_suitno, int_suititem)
)
GO
CREATE TABLE cybr_bt_dish_suit (
    int_flowID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ch_suitno varchar(20) NOT NULL,
    int_suititem int NOT NULL,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50),
    num_price_add decimal(18, 2),
    ch_default char(1)
)
GO
-- 特价
CREATE TABLE cyhq_bt_dish_special (
    int_flowID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50),
    num_price1 decimal(18, 2),
    dt_begin datetime,
    dt_end datetime,
    dt_starttime datetime,
    dt_endtime datetime,
    ch_sun char(1), ch_mon char(1), ch_tues char(1), ch_wed char(1), ch_thurs char(1), ch_friday char(1), ch_sat char(1),
    ch_state char(1),
    ch_m_typeno char(1),
    dt_operdate datetime
)
GO
CREATE TABLE cyhq_bt_dish_special_branch (
    int_flowid int NOT NULL,
    ch_branchno varchar(20) NOT NULL
)
GO
-- 买赠
CREATE TABLE cyhq_bt_dish_present (
    int_flowID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ch_dishno varchar(20),
    vch_spec nvarchar(50),
    ch_presentno varchar(20),
    vch_pre_spec nvarchar(50),
    num_num decimal(18, 2),
    dt_begin datetime,
    dt_end datetime,
    dt_begintime datetime,
    dt_endtime datetime,
    ch_sun char(1), ch_mon char(1), ch_tues char(1), ch_wed char(1), ch_thurs char(1), ch_friday char(1), ch_sat char(1),
    ch_state char(1)
)
GO
CREATE TABLE cyhq_bt_dish_present_branch (
    int_flowID int NOT NULL,
    ch_branchno varchar(20) NOT NULL
)
GO
-- 加价购
CREATE TABLE t_bt_dish_promotion_master (
    ch_sheetno varchar(30) NOT NULL PRIMARY KEY,
    ch_dishno varchar(20),
    vch_spec nvarchar(50),
    num_amt decimal(18, 2),
    dt_begin datetime,
    dt_end datetime,
    dt_begintime datetime,
    dt_endtime datetime,
    ch_sun char(1), ch_mon char(1), ch_tues char(1), ch_wed char(1), ch_thurs char(1), ch_friday char(1), ch_sat char(1),
    ch_state char(1),
    ch_stop char(1)
)
GO
CREATE TABLE t_bt_dish_promotion_detail (
    ch_sheetno varchar(30) NOT NULL,
    ch_dishno varchar(20) NOT NULL,
    vch_spec nvarchar(50),
    num_num decimal(18, 2)
)
GO
CREATE TABLE t_bt_dish_promotion_branch (
    ch_sheetno varchar(30) NOT NULL,
    ch_branchno varchar(20) NOT NULL
)
GO
-- 整单促销
CREATE TABLE t_bt_promotion (
    ch_promotionno varchar(30) NOT NULL PRIMARY KEY,
    ch_mflag char(1),
    ch_stopflag char(1),
    ch_state char(1),
    dt_begindate datetime,
    dt_enddate datetime,
    dt_operatedate datetime,
    dt_begintime datetime,
    dt_endtime datetime,
    ch_sun char(1), ch_mon char(1), ch_tues char(1), ch_wed char(1), ch_thurs char(1), ch_friday char(1), ch_sat char(1)
)
GO
CREATE TABLE t_bt_promotion_branch (
    ch_promotionno varchar(30) NOT NULL,
    ch_branchno varchar(20) NOT NULL
)
GO
CREATE TABLE t_bt_promotion_type (
    ch_promotionno varchar(30) NOT NULL,
    ch_typeno varchar(20) NOT NULL
)
GO
CREATE TABLE t_bt_promotion_pro (
    int_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ch_promotionno varchar(30) NOT NULL
)
GO
-- 扫码订单（wxsf），由存储过程转入点菜队列表
CREATE TABLE wxsf_order_dish (
    orderno varchar(50) NOT NULL PRIMARY KEY,
    shopid varchar(50),
    branchno varchar(20),
    openid varchar(100),
    total_cost decimal(18, 2),
    memo nvarchar(500),
    operdate datetime,
    tableorderno varchar(50),
    tableno varchar(20),
    state varchar(10),
    deliverdate varchar(50),
    payflag varchar(10),
    paymode varchar(20),
    wxpayno varchar(100),
    upflag varchar(10),
    is_proc varchar(10),
    card_id varchar(50),
    card_remain decimal(18, 2),
    personnum int
)
GO
CREATE TABLE wxsf_order_detail (
    int_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    shopid varchar(50),
    openid varchar(100),
    orderno varchar(50) NOT NULL,
    itemno varchar(20),
    item_name nvarchar(100),
    ordernum decimal(18, 2),
    item_unit nvarchar(20),
    item_spec nvarchar(50),
    saleprice decimal(18, 2),
    saleprice_org decimal(18, 2),
    type varchar(10),
    add_suit decimal(18, 2),
    suitflag varchar(10),
    suitno varchar(20),
    special varchar(10),
    operdate datetime,
    vch_chktext nvarchar(500),
    vch_dish_memo nvarchar(500),
    behaviors nvarchar(1000),
    num_disamt decimal(18, 2)
)
GO
CREATE TABLE cyhq_u_tmp_orderdish_qu (
    int_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    orderno varchar(50) NOT NULL,
    ch_branchno varchar(20),
    ch_tableno varchar(20),
    ch_dishno varchar(20),
    vch_dishname nvarchar(100),
    vch_spec nvarchar(50),
    num_num decimal(18, 2),
    num_price decimal(18, 2),
    ch_getfoodno varchar(20),
    ch_wxpayno varchar(150)
)
GO
-- 桌台账单（POS 写入，顾客买单时读取）
CREATE TABLE U_BarCodeOrderPay (
    int_id int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    ch_branchno varchar(20),
    ch_tableno varchar(20),
    ch_billno varchar(50),
    orderno varchar(50),
    ch_dishno varchar(20),
    ch_dishname nvarchar(100),
    vch_spec nvarchar(50),
    num_num decimal(18, 2),
    num_amt decimal(18, 2),
    message nvarchar(200),
    dt_operateDate datetime,
    int_person int,
    vch_billmemo nvarchar(200),
    ch_payflag char(1),
    ch_state char(1)
)
GO
-- 流水号
CREATE TABLE SYS_Identity (
    ID int IDENTITY(1,1) NOT NULL PRIMARY KEY,
    UUID varchar(50) NOT NULL,
    TableName varchar(100) NOT NULL
)
GO
-- 在线支付单（实体 EvmetorPayOrder）
CREATE TABLE U_EvmetorPayOrder (
    out_trade_no varchar(50) NOT NULL PRIMARY KEY,
    interface_type int,
    is_web int,
    app_name nvarchar(50),
    softdog_id varchar(50),
    branch_no varchar(20),
    flow_no varchar(50),
    server_ip varchar(50),
    total_amount varchar(20),
    evmetor_pay_id varchar(50),
    order_title nvarchar(100),
    branch_name nvarchar(100),
    evmetor_posid varchar(50),
    evmetor_oper_id varchar(50),
    evmetor_oper_name nvarchar(50),
    pay_way varchar(20),
    merchant_no varchar(50),
    shop_no varchar(20),
    table_no varchar(20),
    order_json nvarchar(max),
    afterPay varchar(10),
    pay_message nvarchar(200),
    order_no varchar(50),
    pay_create_date datetime,
    state varchar(10)
)
GO
-- 把订单 @orderno 的明细转入点菜队列表，并标记订单已处理（一单只转一次）
CREATE PROCEDURE pr_smdc_order_dish_proc_mid
    @orderno varchar(50)
AS
INSERT INTO cyhq_u_tmp_orderdish_qu (orderno, ch_branchno, ch_tableno, ch_dishno, vch_dishname, vch_spec, num_num, num_price)
SELECT m.orderno, m.branchno, m.tableno, d.itemno, d.item_name, d.item_spec, d.ordernum, d.saleprice
FROM wxsf_order_dish m
JOIN wxsf_order_detail d ON d.orderno = m.orderno
WHERE m.orderno = @orderno AND m.is_proc = '0';
UPDATE wxsf_order_dish SET is_proc = '1' WHERE orderno = @orderno;
GO
