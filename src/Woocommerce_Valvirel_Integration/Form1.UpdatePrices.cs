/*
 * Pushes prices from the local stock database to WooCommerce. One async method on the form empties
 * WOO_COMMERCE_LOG and downloads every WooCommerce product page by page. It then opens a reader
 * over online-enabled stock rows joined to the mapping table z, and sizes two progress bars from a
 * separate count. Each row becomes either a product update, matched by SKU against the downloaded
 * list, or a variation update by stored id and parent id. Each row also gets a log insert on its
 * own connection. Controls are updated after awaits, which WinForms permits only when the method
 * is started from the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET.WooCommerce;
using WooCommerceNET;
using WooCommerceNET.Base;
using Newtonsoft.Json;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Loads the shop's product list, then for each stock row pushes regular and sale price to
        /// WooCommerce (the product when WooItemType is 1, otherwise a variation) and records the
        /// values in WOO_COMMERCE_LOG. The shop is reached with the URL, key and secret given; the
        /// product list is fetched here.
        /// </summary>
        private async Task UpdateProductsPrices(string URL, string CK, string CS)
        {
            // Both the REST wrapper and the WCObject are built per call, so each run uses whatever
            // URL, key and secret the caller passes, together with the form's AuthorizedHeader.
            var restAPI = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            var wc = new WCObject(restAPI);
            pictureBox2.ImageLocation = "";

            // The log is emptied before any update is sent, so the rows inserted below are not
            // mixed with rows from an earlier run of this method.
            sql = "Delete from WOO_COMMERCE_LOG";

            using (var conDel = SqlConnect())
            using (var cmdDel = new SqlCommand(sql, conDel))
            {
                // ExecuteNonQuery throws on a closed connection, so SqlConnect has to hand back a
                // connection that is already open.
                cmdDel.ExecuteNonQuery();
            };

            // Filled later, inside the reader block, from the paged WooCommerce download; only the
            // WooItemType 1 branch reads it.
            var products = new List<Product>(); ;

            // Text columns have each backslash doubled, so 'a\b' comes back as 'a\\b'.
            // product_type collapses runs of spaces and escapes ampersands: 'A   B & C' becomes
            // 'A<><><>B<>&<>C', then 'A<>B<>&<>C' after removing '><', then 'A B & C', and finally
            // 'A B &amp; C'. Prices are multiplied by 1 + VAT_RATE/100 from the GLOBALS rate, so
            // PRICE_9 100 at a rate of 15 gives 115. Only rows from stores flagged ONLINE_SOH, not
            // obsolete, online and published at every level are kept.
            sql = @"SELECT replace(ISNULL(STOCK_MASTER.[ONLINE_NAME], STOCK_MASTER.DESCRIPTION),'\','\\') as ONLINE_NAME,
                       replace(ISNULL(ONLINE_SHORT_DESC,''), '\','\\') ONLINE_SHORT_DESC,
                       replace(ISNULL(STOCK_MASTER.[ONLINE_FULL_DESC],''),'\','\\') as ONLINE_FULL_DESC,
                       isnull((Select Description from STOCK_BRAND zz WITH (NOLOCK) where Brand = zz.ROWID),'') as Brand,
                       isnull((Select Name from SUPPLIERS zz WITH (NOLOCK) where SUPPLIER = zz.ACC_NO),'') as Supplier,
                       isnull(replace(replace(replace(replace(STOCK_GROUP.ONLINE_DESCRIPTION,' ','<>'),'><',''),'<>',' '),'&','&amp;'), STOCK_GROUP.DESCRIPTION) as product_type,
                       STOCK_DEPARTMENT.DESCRIPTION +','+ STOCK_GROUP.DESCRIPTION as tag,
                       RTRIM(STOCK_MASTER.PLU) as sku,
                       barcode ,
                       ITEM_TYPE ItemType,
                       sum(STOCK_ON_HAND_UNITS) as [StockOnHandUnits]  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_WEIGHT] as decimal(5,3)),0.00) as Weight,
                       STOCK_MASTER.[ONLINE_WIDTH] as Width  ,
                       STOCK_MASTER.[ONLINE_LENGTH] as Length  ,
                       STOCK_MASTER.[ONLINE_HEIGHT] as Height  ,
                       Promotion, 
                       CASE WHEN PROMOTION = 1 THEN PRICE_9 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) ELSE ACTIVE_PRICE END AS PromoPrice,
                       ACTIVE_PRICE as Price,
                        PRICE_1 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_1,
                        PRICE_2 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_2,
                        PRICE_3 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_3,
                        PRICE_4 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_4,
                        PRICE_5 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_5,
                        PRICE_6 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_6,
                        PRICE_7 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_7,
                        PRICE_10 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_10,
                        PRICE_11 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_11,
						z.id, z.ParentID, z.ItemType [WooItemType], ONLINE_STORE [OnlineStore],
                        STOCK_MASTER.ONLINE_SUPPLIER_VIDEO_URL

                        FROM            STOCK_SUPER_DEPARTMENT WITH (NOLOCK) RIGHT OUTER JOIN
                                                STOCK_DEPARTMENT WITH (NOLOCK) ON STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID AND
                                                STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_SUPER_GROUP WITH (NOLOCK) ON STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID AND STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_GROUP WITH (NOLOCK) ON STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP AND STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP RIGHT OUTER JOIN
                                                STOCK_MASTER WITH (NOLOCK) INNER JOIN
                                                STOCK_CONSOLIDATION_MTD WITH (NOLOCK) ON STOCK_MASTER.PLU = STOCK_CONSOLIDATION_MTD.PLU ON STOCK_GROUP.ROWID = STOCK_MASTER.STOCK_GROUP  right outer join
                       SHOPIFY_PRODUCTS z WITH (NOLOCK) ON STOCK_MASTER.PLU = z.SKU
                       where STORE_ID in (select STORE_ID from STORES WITH (NOLOCK) WHERE ISNULL(ONLINE_SOH,0) = 1)
                       and isnull(OBSOLETE,0) = 0
                       and case when (STOCK_GROUP.PUBLISHED_ONLINE = 0 or STOCK_SUPER_GROUP.PUBLISHED_ONLINE = 0 or STOCK_DEPARTMENT.PUBLISHED_ONLINE = 0) then 0 else 1 end = 1
					   and isnull(STOCK_MASTER.[ONLINE_STORE],0) = 1
					   /*and (STOCK_MASTER.PARENT_PLU =  'Eleaf Ijust 3' or STOCK_MASTER.PLU =  'Eleaf Ijust 3')*/

                       group by
                       Item_Type,
                       STOCK_MASTER.[PLU],
                       STOCK_MASTER.[Barcode],
                       STOCK_MASTER.[SKU],
                       STOCK_MASTER.[Description] ,
                       STOCK_MASTER.[ALTERNATE_DESCRIPTION],
                       STOCK_MASTER.[COST_PRICE] ,
                       STOCK_MASTER.[LAST_COST] ,
                       STOCK_MASTER.[ACTIVE_PRICE_EXCL] ,
                       STOCK_MASTER.[ACTIVE_PRICE] ,
                       STOCK_MASTER.PRICE_1,
                       STOCK_MASTER.PRICE_2,
                       STOCK_MASTER.PRICE_3,
                       STOCK_MASTER.PRICE_4,
                       STOCK_MASTER.PRICE_5,
                       STOCK_MASTER.PRICE_6,
                       STOCK_MASTER.PRICE_7,
                       STOCK_MASTER.PRICE_10,
                       STOCK_MASTER.PRICE_11,
                       STOCK_MASTER.[ONLINE_STORE],
                       STOCK_MASTER.[ONLINE_NAME],
                       STOCK_MASTER.[ONLINE_SHORT_DESC],
                       STOCK_MASTER.[ONLINE_FULL_DESC],
                       STOCK_MASTER.[ONLINE_WEIGHT],
                       STOCK_MASTER.[ONLINE_LENGTH],
                       STOCK_MASTER.[ONLINE_WIDTH],
                       STOCK_MASTER.[ONLINE_HEIGHT],
                       STOCK_MASTER.[ONLINE_ShowOnHomePage],
                       Brand ,
                       STOCK_GROUP.DESCRIPTION ,
                       STOCK_SUPER_GROUP.DESCRIPTION ,
                       STOCK_DEPARTMENT.DESCRIPTION ,
                       STOCK_GROUP.ONLINE_DESCRIPTION,
                       STOCK_SUPER_DEPARTMENT.Description,PARENT_PLU,CATEGORY_1,CATEGORY_2,
                       STOCK_GROUP.PUBLISHED_ONLINE,STOCK_SUPER_GROUP.PUBLISHED_ONLINE,STOCK_DEPARTMENT.PUBLISHED_ONLINE,STOCK_SUPER_DEPARTMENT.PUBLISHED_ONLINE,
                       STOCK_MASTER.PROMOTION ,
                       STOCK_MASTER.PRICE_9,STOCK_MASTER.VAT, z.ID, z.ParentID, z.ItemType,
                       STOCK_MASTER.ONLINE_NAME, STOCK_MASTER.DESCRIPTION, ONLINE_SHORT_DESC, ONLINE_FULL_DESC, SUPPLIER,  Date_Adjusted, PROMOTION, ONLINE_STORE,
                       STOCK_MASTER.ONLINE_SUPPLIER_VIDEO_URL

                       Order by STOCK_GROUP.DESCRIPTION, STOCK_MASTER.DESCRIPTION";



            // The reader stays open for the whole loop, so each log insert below opens its own
            // connection through SqlConnect instead of reusing conProduct.
            using (var conProduct = SqlConnect())
            using (var cmdProdct = new SqlCommand(sql, conProduct))
            using (var rdrUpdatePrices = cmdProdct.ExecuteReader())
            {
                // First load WooCommerce products into a list before performing a check later on if there is a product already
                int page = 1;
                // The download is paged 100 at a time starting at page 1.
                var items = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", "100" } });

                // The loop stops on the first empty page. With 250 products it calls pages 1, 2
                // and 3 (100, 100, 50) and stops after an empty page 4, making four requests.
                while (items.Count > 0)
                {
                    products.AddRange(items);

                    page++;
                    items = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", "100" } });
                }

                // This count joins only STOCK_MASTER and the mapping table with the obsolete and
                // online filters, so it can differ from the number of rows the main reader
                // returns.
                sql = @"SELECT count(*)
                                FROM STOCK_MASTER WITH (NOLOCK)
                                INNER JOIN SHOPIFY_PRODUCTS z WITH (NOLOCK) ON STOCK_MASTER.PLU = z.SKU
                                WHERE isnull(OBSOLETE, 0) = 0
	                            AND isnull(STOCK_MASTER.[ONLINE_STORE], 0) = 1";

                using (var cmdCount = new SqlCommand(sql, conProduct))
                {
                    // COUNT(*) returns an SQL int, so the direct cast to int matches the scalar's
                    // boxed type.
                    int total = (int)cmdCount.ExecuteScalar();

                    // The per-item bar advances by one for each successful WooCommerce update
                    // only; failed updates leave it where it is.
                    progressBarItemStepping.Maximum = total;
                    progressBarItemStepping.Value = 0;
                    progressBarItemStepping.Step = 1;

                    // The overall bar is advanced once per reader row at the end of the loop,
                    // whatever the outcome of the update.
                    progressBarOverall.Maximum = total;
                    progressBarOverall.Value = 0;
                    progressBarOverall.Step = 10;
                }

                while (rdrUpdatePrices.Read())
                {

                    // Rows with value 1 go to the product endpoint after a SKU lookup in the
                    // downloaded list. Any other value is sent as a variation using the stored id
                    // and ParentID, with no lookup.
                    if (Convert.ToInt32(rdrUpdatePrices["WooItemType"]) == 1) // Handle Variable Products
                    {
                        // price and regular_price are both set from the Price column, which the
                        // query takes from ACTIVE_PRICE without the VAT multiplier.
                        Product prod = new Product
                        {
                            price = Convert.ToDecimal(rdrUpdatePrices["PRICE"]),
                            regular_price = Convert.ToDecimal(rdrUpdatePrices["PRICE"]),
                        };

                        // PromoPrice is the VAT-inclusive PRICE_9 only when PROMOTION is 1;
                        // otherwise the query returns ACTIVE_PRICE. So with ACTIVE_PRICE 50 and no
                        // promotion, regular and sale price are both sent as 50 with on_sale
                        // false.
                        if (Convert.ToInt32(rdrUpdatePrices["PROMOTION"]) == 1) // On Promo
                        {
                            prod.on_sale = true;
                            prod.sale_price = Convert.ToDecimal(rdrUpdatePrices["PROMOPRICE"]);
                        }
                        else
                        {
                            prod.on_sale = false;
                            prod.sale_price = Convert.ToDecimal(rdrUpdatePrices["PROMOPRICE"]);
                        }

                        // Both local and UTC modification times are set on the product payload;
                        // the variation payload below sets only the local one.
                        prod.date_modified = DateTime.Now;
                        prod.date_modified_gmt = DateTime.UtcNow;

                        // Find returns the first product with a matching SKU, and the id falls
                        // back to 0 when there is none. The Exists check on the next line keeps
                        // that 0 from ever being sent.
                        int existingproductid = products.Find(p => p.sku == (string)rdrUpdatePrices["sku"])?.id ?? 0;

                        // When the SKU is not in the shop's product list, the row is skipped
                        // entirely: no update request and no log row.
                        if (products.Exists(p => p.sku == (string)rdrUpdatePrices["sku"]))
                        {
                            try
                            {
                                // The returned product supplies the id and name shown in the
                                // status label and the log.
                                Product UpdateProduct = await wc.Product.Update(existingproductid, prod);

                                label5.Text = "Progress: Updating item..." + UpdateProduct.id + " " + UpdateProduct.name;
                                OutToLog("Updating item..." + UpdateProduct.id + " " + UpdateProduct.name);

                                progressBarItemStepping.Value++;
                            }
                            catch (Exception e)
                            {
                                // A failed update is logged and the loop moves on to the next row.
                                OutToLog("There was an exception : " + e.Message.ToString());
                            }

                            // The log insert sits outside the try, so a row is logged even when
                            // the update above threw.
                            sql = @"Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                            using (var conLog = SqlConnect())
                            using (var cmdLog = new SqlCommand(sql, conLog))
                            {
                                cmdLog.Parameters.AddWithValue("@PLU", (string)rdrUpdatePrices["sku"]);
                                // These direct casts need Price and StockOnHandUnits to come back
                                // as SQL float and PROMOTION as int. Any other type, or a NULL,
                                // throws InvalidCastException, and because this is outside the try
                                // it ends the method.
                                cmdLog.Parameters.AddWithValue("@SellingPrice", (double)rdrUpdatePrices["PRICE"]);
                                cmdLog.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal(rdrUpdatePrices["PROMOPRICE"]));
                                cmdLog.Parameters.AddWithValue("@OnPromo", (int)rdrUpdatePrices["PROMOTION"]);
                                cmdLog.Parameters.AddWithValue("@SOH", (double)rdrUpdatePrices["StockOnHandUnits"]);
                                cmdLog.ExecuteNonQuery();
                            };
                        }
                    }
                    else // Handle Variant Products for Variable Products
                    {
                        // The variation payload carries the same price fields as the product
                        // payload, taken from the same columns.
                        Variation variation = new Variation
                        {
                            price = Convert.ToDecimal(rdrUpdatePrices["PRICE"]),
                            regular_price = Convert.ToDecimal(rdrUpdatePrices["PRICE"]),
                        };

                        if (Convert.ToInt32(rdrUpdatePrices["PROMOTION"]) == 1) // On Promo
                        {
                            variation.on_sale = true;
                            variation.sale_price = Convert.ToDecimal(rdrUpdatePrices["PROMOPRICE"]);
                        }
                        else
                        {
                            variation.on_sale = false;
                            variation.sale_price = Convert.ToDecimal(rdrUpdatePrices["PROMOPRICE"]);
                        }

                        variation.date_modified = DateTime.Now;

                        try
                        {
                            
                            // The id column is read as a string and converted, while ParentID is
                            // read directly as an int. The parent id is passed as the owning
                            // product for the variation update.
                            await wc.Product.Variations.Update(Convert.ToInt32((string)rdrUpdatePrices["id"]), variation, (int)rdrUpdatePrices["ParentID"]);

                            label5.Text = "Progress: Updating item variants for " + (int)rdrUpdatePrices["ParentID"] + " " + (string)rdrUpdatePrices["ONLINE_NAME"];
                            OutToLog("Updating item variants for " + (int)rdrUpdatePrices["ParentID"] + " " + (string)rdrUpdatePrices["ONLINE_NAME"]);

                            progressBarItemStepping.Value++;
                        }
                        catch(Exception e)
                        {
                            // The message includes the variation id so a failed row can be found
                            // among the logged updates.
                            OutToLog("There was an exception on id " + (string)rdrUpdatePrices["id"] + ": {" + e.Message.ToString() + "}");
                        }

                        // Same insert as in the product branch. It also runs whether or not the
                        // variation update succeeded.
                        sql = @"Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                        using (var conLog = SqlConnect())
                        using (var cmdLog = new SqlCommand(sql, conLog))
                        {
                            cmdLog.Parameters.AddWithValue("@PLU", (string)rdrUpdatePrices["sku"]);
                            cmdLog.Parameters.AddWithValue("@SellingPrice", (double)rdrUpdatePrices["PRICE"]);
                            cmdLog.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal(rdrUpdatePrices["PROMOPRICE"]));
                            cmdLog.Parameters.AddWithValue("@OnPromo", (int)rdrUpdatePrices["PROMOTION"]);
                            cmdLog.Parameters.AddWithValue("@SOH", (double)rdrUpdatePrices["StockOnHandUnits"]);
                            cmdLog.ExecuteNonQuery();
                        };
                    }

                    // This runs for every row read, including product rows whose SKU was not found
                    // in the shop.
                    progressBarOverall.Value++;
                }
            }

        }

    }
}
