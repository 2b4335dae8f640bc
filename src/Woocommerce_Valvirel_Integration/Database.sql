-- The program's own objects in the Valvirel database (SQL Server).
CREATE TABLE WOO_COMMERCE (URL nvarchar(200), CONSUMER_KEY nvarchar(100), CONSUMER_SECRET nvarchar(100), LAST_WOO_SYNC datetime)
GO
CREATE TABLE WOO_COMMERCE_LOG (PLU nvarchar(30), DateTime datetime, SellingPrice float, PromoPrice decimal(18, 4), OnPromo int, SOH float)
GO
CREATE TABLE SHOPIFY_PRODUCTS (id nvarchar(20), ProductId nvarchar(20), sku nvarchar(30), ItemType int, ParentID int, ProductName nvarchar(200),
    short_description nvarchar(max), description nvarchar(max), weight decimal(18, 3), length nvarchar(20), height nvarchar(20), width nvarchar(20),
    external_url nvarchar(400), picture nvarchar(20))
GO
CREATE TABLE SHOPIFY_CATEGORIES (id nvarchar(20), Name nvarchar(200), ParentID nvarchar(20), Display nvarchar(50), Description nvarchar(max))
GO
CREATE TABLE SHOPIFY_ORDERS (Id nvarchar(20), Parent_Id nvarchar(20), Number nvarchar(20), Order_key nvarchar(50), Created_via nvarchar(50),
    Status nvarchar(30), Date_Created nvarchar(30), Date_modified_gmt nvarchar(30), Discount_Total nvarchar(20), Discount_Tax nvarchar(20),
    Shipping_Total nvarchar(20), Shipping_Tax nvarchar(20), Cart_tax nvarchar(20), Total nvarchar(20), total_tax nvarchar(20),
    prices_include_tax nvarchar(10), customer_id nvarchar(20), customer_note nvarchar(max), first_name nvarchar(100), last_name nvarchar(100),
    company nvarchar(100), address_1 nvarchar(200), address_2 nvarchar(200), city nvarchar(100), state nvarchar(100), postcode nvarchar(20),
    email nvarchar(200), phone nvarchar(50))
GO
CREATE TABLE SHOPIFY_ORDER_LINE_ITEMS (Id nvarchar(20), name nvarchar(200), product_id nvarchar(20), variation_id nvarchar(20), quantity nvarchar(20),
    subtotal nvarchar(20), subtotal_tax nvarchar(20), total nvarchar(20), total_tax nvarchar(20), sku nvarchar(30), price nvarchar(20))
GO
CREATE TABLE SHOPIFY_ORDERS_LOG (INVOICE_NO nvarchar(20), DATETIME datetime, POSTED int)
GO
-- Online stock with its shop ids, as Update Prices reads it, and the date of its last stock take.
CREATE VIEW WOOStockUpdate AS
SELECT replace(ISNULL(STOCK_MASTER.[ONLINE_NAME], STOCK_MASTER.DESCRIPTION),'\','\\') as ONLINE_NAME,
       replace(ISNULL(ONLINE_SHORT_DESC,''), '\','\\') ONLINE_SHORT_DESC,
       replace(ISNULL(STOCK_MASTER.[ONLINE_FULL_DESC],''),'\','\\') as ONLINE_FULL_DESC,
       isnull(replace(replace(replace(replace(STOCK_GROUP.ONLINE_DESCRIPTION,' ','<>'),'><',''),'<>',' '),'&','&amp;'), STOCK_GROUP.DESCRIPTION) as product_type,
       RTRIM(STOCK_MASTER.PLU) as sku,
       ITEM_TYPE ItemType,
       sum(STOCK_ON_HAND_UNITS) as [StockOnHandUnits],
       isnull(cast(STOCK_MASTER.[ONLINE_WEIGHT] as decimal(5,3)),0.00) as Weight,
       STOCK_MASTER.[ONLINE_WIDTH] as Width,
       STOCK_MASTER.[ONLINE_LENGTH] as Length,
       STOCK_MASTER.[ONLINE_HEIGHT] as Height,
       Promotion,
       CASE WHEN PROMOTION = 1 THEN PRICE_9 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az, GLOBALS bz where az.ROWID = bz.VAT_RATE) ELSE ACTIVE_PRICE END AS PromoPrice,
       ACTIVE_PRICE as Price,
       z.id, z.ParentID, z.ItemType [WooItemType], ONLINE_STORE [OnlineStore],
       STOCK_MASTER.ONLINE_SUPPLIER_VIDEO_URL,
       STOCK_MASTER.LAST_STOCK_TAKE
FROM STOCK_SUPER_DEPARTMENT RIGHT OUTER JOIN
     STOCK_DEPARTMENT ON STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID RIGHT OUTER JOIN
     STOCK_SUPER_GROUP ON STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID RIGHT OUTER JOIN
     STOCK_GROUP ON STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP RIGHT OUTER JOIN
     STOCK_MASTER INNER JOIN
     STOCK_CONSOLIDATION_MTD ON STOCK_MASTER.PLU = STOCK_CONSOLIDATION_MTD.PLU ON STOCK_GROUP.ROWID = STOCK_MASTER.STOCK_GROUP RIGHT OUTER JOIN
     SHOPIFY_PRODUCTS z ON STOCK_MASTER.PLU = z.SKU
WHERE STORE_ID in (select STORE_ID from STORES WHERE ISNULL(ONLINE_SOH,0) = 1)
  and isnull(OBSOLETE,0) = 0
  and case when (STOCK_GROUP.PUBLISHED_ONLINE = 0 or STOCK_SUPER_GROUP.PUBLISHED_ONLINE = 0 or STOCK_DEPARTMENT.PUBLISHED_ONLINE = 0) then 0 else 1 end = 1
  and isnull(STOCK_MASTER.[ONLINE_STORE],0) = 1
GROUP BY ITEM_TYPE, STOCK_MASTER.PLU, STOCK_MASTER.ONLINE_NAME, STOCK_MASTER.DESCRIPTION, ONLINE_SHORT_DESC, ONLINE_FULL_DESC,
         STOCK_GROUP.ONLINE_DESCRIPTION, STOCK_GROUP.DESCRIPTION, ONLINE_WEIGHT, ONLINE_WIDTH, ONLINE_LENGTH, ONLINE_HEIGHT,
         PROMOTION, PRICE_9, ACTIVE_PRICE, z.id, z.ParentID, z.ItemType, ONLINE_STORE, ONLINE_SUPPLIER_VIDEO_URL, LAST_STOCK_TAKE
GO
-- Turns a staged shop order into a sales order, once an order. The sales order is its own
-- REFUND_INVOICE, as the invoices made from it later point at it.
CREATE PROCEDURE SHOPIFY_ORDER_PROC @ID int, @STORE_ID int AS
INSERT INTO INVOICE_MASTER (INVOICE_NO, DATETIME, REFUND_INVOICE, SALES_PERSON, LAST_MOD_TYPE, TENDERED, STORE_ID, TOTAL)
SELECT 'SO' + CAST(@ID AS nvarchar(20)), getdate(), 'SO' + CAST(@ID AS nvarchar(20)), 'Online', CAST(@ID AS nvarchar(20)), 1, @STORE_ID, CAST(Total AS float)
FROM SHOPIFY_ORDERS
WHERE Id = CAST(@ID AS nvarchar(20))
  AND NOT EXISTS (SELECT 1 FROM INVOICE_MASTER WHERE SALES_PERSON = 'Online' AND LAST_MOD_TYPE = CAST(@ID AS nvarchar(20)))
GO
-- Online items with their stock on hand and their tag.
CREATE PROCEDURE GetWebProducts AS
SELECT RTRIM(sm.PLU) sku, CAST(CAST(ISNULL(SUM(c.STOCK_ON_HAND_UNITS), 0) AS int) AS nvarchar(20)) stock_quantity, sm.HASHTAG2 hashtag2
FROM STOCK_MASTER sm LEFT JOIN STOCK_CONSOLIDATION_MTD c
  ON c.PLU = sm.PLU AND c.STORE_ID IN (SELECT STORE_ID FROM STORES WHERE ISNULL(ONLINE_SOH, 0) = 1)
WHERE ISNULL(sm.ONLINE_STORE, 0) = 1 AND ISNULL(sm.OBSOLETE, 0) = 0
GROUP BY sm.PLU, sm.HASHTAG2
GO
