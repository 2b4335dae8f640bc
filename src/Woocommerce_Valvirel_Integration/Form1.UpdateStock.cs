/*
 * Pushes stock-on-hand figures from the SQL Server stock tables to a WooCommerce shop and records
 * each pushed row in WOO_COMMERCE_LOG. UpdateProductsSOH first empties the log table, then opens a
 * reader over the main stock query and loads the shop's whole product list page by page through
 * WCObject. It sizes the two progress bars from a separate count. Each reader row then becomes a
 * product update matched by SKU, or a variation update addressed by ids from SHOPIFY_PRODUCTS,
 * followed by a log insert on its own connection. The shared sql field is overwritten before every
 * command.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Data.SqlClient;
using WooCommerceNET.WooCommerce.v2;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// URL, CK and CS are passed straight to MyRestAPI together with the form's
        /// AuthorizedHeader flag. The task completes only after every reader row has been handled.
        /// </summary>
        private async Task UpdateProductsSOH(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);

            int page = 1;
            // Clearing the whole log at the start means WOO_COMMERCE_LOG afterwards holds only the
            // rows written by this run.
            sql = "Delete from WOO_COMMERCE_LOG";

            using (var conn = SqlConnect())
            {
                using (var cmd = new SqlCommand(sql, conn))
                {
                    // ExecuteNonQuery needs an open connection, so SqlConnect must hand back a
                    // connection that is already opened.
                    cmd.ExecuteNonQuery();
                }

            }

            // Yields one row per item, with stock units summed across stores flagged ONLINE_SOH =
            // 1. Backslashes in the name and descriptions are doubled. Each listed price is
            // multiplied by 1 + VAT_RATE/100 from the VAT_TABLE row that GLOBALS points to, so
            // with VAT_RATE 15 a PRICE_1 of 100 becomes 115. PromoPrice is the grossed-up PRICE_9
            // when PROMOTION = 1 and ACTIVE_PRICE otherwise. The join to SHOPIFY_PRODUCTS adds id,
            // ParentID and WooItemType. Rows must be non-obsolete and have ONLINE_STORE = 1, and
            // no group, super group or department may have PUBLISHED_ONLINE = 0.
            sql = "SELECT replace(ISNULL(STOCK_MASTER.[ONLINE_NAME], STOCK_MASTER.DESCRIPTION),'\\','\\\\') as ONLINE_NAME,\r\n                       replace(ISNULL(ONLINE_SHORT_DESC,''), '\\','\\\\') ONLINE_SHORT_DESC,\r\n                       replace(ISNULL(STOCK_MASTER.[ONLINE_FULL_DESC],''),'\\','\\\\') as ONLINE_FULL_DESC,\r\n                       isnull((Select Description from STOCK_BRAND zz WITH (NOLOCK) where Brand = zz.ROWID),'') as Brand,\r\n                       isnull((Select Name from SUPPLIERS zz WITH (NOLOCK) where SUPPLIER = zz.ACC_NO),'') as Supplier,\r\n                       isnull(replace(replace(replace(replace(STOCK_GROUP.ONLINE_DESCRIPTION,' ','<>'),'><',''),'<>',' '),'&','&amp;'), STOCK_GROUP.DESCRIPTION) as product_type,\r\n                       STOCK_DEPARTMENT.DESCRIPTION +','+ STOCK_GROUP.DESCRIPTION as tag,\r\n                       STOCK_MASTER.PLU as sku,\r\n                       barcode ,\r\n                       ITEM_TYPE ItemType,\r\n                       sum(STOCK_ON_HAND_UNITS) as [StockOnHandUnits]  ,\r\n                       isnull(cast(STOCK_MASTER.[ONLINE_WEIGHT] as decimal(5,3)),0.00) as Weight,\r\n                       STOCK_MASTER.[ONLINE_WIDTH] as Width  ,\r\n                       STOCK_MASTER.[ONLINE_LENGTH] as Length  ,\r\n                       STOCK_MASTER.[ONLINE_HEIGHT] as Height  ,\r\n                       Promotion, \r\n                       CASE WHEN PROMOTION = 1 THEN PRICE_9 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) ELSE ACTIVE_PRICE END AS PromoPrice,\r\n                       ACTIVE_PRICE as Price,\r\n                        PRICE_1 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_1,\r\n                        PRICE_2 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_2,\r\n                        PRICE_3 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_3,\r\n                        PRICE_4 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_4,\r\n                        PRICE_5 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_5,\r\n                        PRICE_6 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_6,\r\n                        PRICE_7 *  (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_7,\r\n                        PRICE_10 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_10,\r\n                        PRICE_11 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_11,\r\n						z.id, z.ParentID, z.ItemType [WooItemType], ONLINE_STORE [OnlineStore],\r\n                        STOCK_MASTER.ONLINE_SUPPLIER_VIDEO_URL\r\n\r\n                        FROM            STOCK_SUPER_DEPARTMENT WITH (NOLOCK) RIGHT OUTER JOIN\r\n                                                STOCK_DEPARTMENT WITH (NOLOCK) ON STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID AND\r\n                                                STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID RIGHT OUTER JOIN\r\n                                                STOCK_SUPER_GROUP WITH (NOLOCK) ON STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID AND STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID RIGHT OUTER JOIN\r\n                                                STOCK_GROUP WITH (NOLOCK) ON STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP AND STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP RIGHT OUTER JOIN\r\n                                                STOCK_MASTER WITH (NOLOCK) INNER JOIN\r\n                                                STOCK_CONSOLIDATION_MTD WITH (NOLOCK) ON STOCK_MASTER.PLU = STOCK_CONSOLIDATION_MTD.PLU ON STOCK_GROUP.ROWID = STOCK_MASTER.STOCK_GROUP  right outer join\r\n                       SHOPIFY_PRODUCTS z WITH (NOLOCK) ON STOCK_MASTER.PLU = z.SKU\r\n                       where STORE_ID in (select STORE_ID from STORES WITH (NOLOCK) WHERE ISNULL(ONLINE_SOH,0) = 1)\r\n                       and isnull(OBSOLETE,0) = 0\r\n                       and case when (STOCK_GROUP.PUBLISHED_ONLINE = 0 or STOCK_SUPER_GROUP.PUBLISHED_ONLINE = 0 or STOCK_DEPARTMENT.PUBLISHED_ONLINE = 0) then 0 else 1 end = 1\r\n						   and isnull(STOCK_MASTER.[ONLINE_STORE],0) = 1\r\n						   /*and (STOCK_MASTER.PARENT_PLU =  'Eleaf Ijust 3' or STOCK_MASTER.PLU =  'Eleaf Ijust 3')*/\r\n\r\n                       group by\r\n                       Item_Type,\r\n                       STOCK_MASTER.[PLU],\r\n                       STOCK_MASTER.[Barcode],\r\n                       STOCK_MASTER.[SKU],\r\n                       STOCK_MASTER.[Description] ,\r\n                       STOCK_MASTER.[ALTERNATE_DESCRIPTION],\r\n                       STOCK_MASTER.[COST_PRICE] ,\r\n                       STOCK_MASTER.[LAST_COST] ,\r\n                       STOCK_MASTER.[ACTIVE_PRICE_EXCL] ,\r\n                       STOCK_MASTER.[ACTIVE_PRICE] ,\r\n                       STOCK_MASTER.PRICE_1,\r\n                       STOCK_MASTER.PRICE_2,\r\n                       STOCK_MASTER.PRICE_3,\r\n                       STOCK_MASTER.PRICE_4,\r\n                       STOCK_MASTER.PRICE_5,\r\n                       STOCK_MASTER.PRICE_6,\r\n                       STOCK_MASTER.PRICE_7,\r\n                       STOCK_MASTER.PRICE_10,\r\n                       STOCK_MASTER.PRICE_11,\r\n                       STOCK_MASTER.[ONLINE_STORE],\r\n                       STOCK_MASTER.[ONLINE_NAME],\r\n                       STOCK_MASTER.[ONLINE_SHORT_DESC],\r\n                       STOCK_MASTER.[ONLINE_FULL_DESC],\r\n                       STOCK_MASTER.[ONLINE_WEIGHT],\r\n                       STOCK_MASTER.[ONLINE_LENGTH],\r\n                       STOCK_MASTER.[ONLINE_WIDTH],\r\n                       STOCK_MASTER.[ONLINE_HEIGHT],\r\n                       STOCK_MASTER.[ONLINE_ShowOnHomePage],\r\n                       Brand ,\r\n                       STOCK_GROUP.DESCRIPTION ,\r\n                       STOCK_SUPER_GROUP.DESCRIPTION ,\r\n                       STOCK_DEPARTMENT.DESCRIPTION ,\r\n                       STOCK_GROUP.ONLINE_DESCRIPTION,\r\n                       STOCK_SUPER_DEPARTMENT.Description,PARENT_PLU,CATEGORY_1,CATEGORY_2,\r\n                       STOCK_GROUP.PUBLISHED_ONLINE,STOCK_SUPER_GROUP.PUBLISHED_ONLINE,STOCK_DEPARTMENT.PUBLISHED_ONLINE,STOCK_SUPER_DEPARTMENT.PUBLISHED_ONLINE,\r\n                       STOCK_MASTER.PROMOTION ,\r\n                       STOCK_MASTER.PRICE_9,STOCK_MASTER.VAT, z.ID, z.ParentID, z.ItemType,\r\n                       STOCK_MASTER.ONLINE_NAME, STOCK_MASTER.DESCRIPTION, ONLINE_SHORT_DESC, ONLINE_FULL_DESC, SUPPLIER,  Date_Adjusted, PROMOTION, ONLINE_STORE,\r\n                       STOCK_MASTER.ONLINE_SUPPLIER_VIDEO_URL\r\n\r\n                       Order by STOCK_GROUP.DESCRIPTION, STOCK_MASTER.DESCRIPTION";

            using (var conn = SqlConnect())
            {
                // This connection stays busy with the reader for the whole loop, which is why each
                // log insert opens its own connection.
                using (SqlCommand cmdUpdateSOH = new SqlCommand(sql, conn))
                {
                    using (SqlDataReader rdrUpdateSOH = cmdUpdateSOH.ExecuteReader())
                    {

                        // Pages are requested 100 at a time until one comes back empty. With 250
                        // shop products, pages 1 to 3 return 100, 100 and 50, page 4 returns none,
                        // and the loop stops.
                        var items = await wc.Product.GetAll(new Dictionary<string, string> { { "page", page.ToString() }, { "per_page", "100" } });

                        var products = new List<Product>();

                        // products holds every shop product before any row is processed, so SKU
                        // lookups need no further requests.
                        while (items.Count > 0)
                        {
                            products.AddRange(items);
                            page++;
                            items = await wc.Product.GetAll(new Dictionary<string, string> { { "page", page.ToString() }, { "per_page", "100" } });
                        }

                        // Applies only the obsolete and ONLINE_STORE filters of the main query. It
                        // does not apply the store or PUBLISHED_ONLINE conditions.
                        sql = "SELECT count(*)\r\n                                FROM STOCK_MASTER WITH (NOLOCK)\r\n                                INNER JOIN SHOPIFY_PRODUCTS z WITH (NOLOCK) ON STOCK_MASTER.PLU = z.SKU\r\n                                WHERE isnull(OBSOLETE, 0) = 0\r\n\t                            AND isnull(STOCK_MASTER.[ONLINE_STORE], 0) = 1";
                        // This command runs on conn while rdrUpdateSOH is still open. SQL Server
                        // permits that only when the connection string enables multiple active
                        // result sets.
                        using (SqlCommand cmdItemCount = new SqlCommand(sql, conn))
                        {
                            // COUNT(*) returns an int, so the direct cast of the scalar holds.
                            int total = (int)cmdItemCount.ExecuteScalar();
                            // Both bars share this maximum. The stepping bar moves only after a
                            // successful shop update, while the overall bar moves once for every
                            // row read.
                            progressBarItemStepping.Maximum = total;
                            progressBarItemStepping.Value = 0;
                            progressBarItemStepping.Step = 1;
                            progressBarOverall.Maximum = total;
                            progressBarOverall.Value = 0;
                            progressBarOverall.Step = 1;

                        }
                        while (rdrUpdateSOH.Read())
                        {
                            // WooItemType 1 marks a simple product, whose shop id is found by SKU
                            // in products. Any other value is treated as a variation, addressed by
                            // the id and ParentID stored in SHOPIFY_PRODUCTS.
                            if ((int)rdrUpdateSOH["WooItemType"] == 1)
                            {
                                // Only stock and modification dates are set on prod, so the update
                                // request carries just those fields.
                                var prod = new Product();

                                // A zero or negative stock total is sent as 0 and out of stock, so
                                // -3 units becomes a quantity of 0.
                                if (Convert.ToInt32(rdrUpdateSOH["StockOnHandUnits"]) > 0)
                                {
                                    prod.stock_quantity = Convert.ToInt32(rdrUpdateSOH["StockOnHandUnits"]);
                                    prod.in_stock = true;
                                }
                                else
                                {
                                    prod.stock_quantity = 0;
                                    prod.in_stock = false;
                                }

                                // The local time and the UTC time are both set, so each date field
                                // gets its own clock.
                                prod.date_modified = DateTime.Now;
                                prod.date_modified_gmt = DateTime.UtcNow;

                                // SKU matching is exact, case-sensitive string equality. A row
                                // whose SKU is absent from products gets neither a shop update nor
                                // a log row. If several shop products share a SKU, Find returns
                                // the first one loaded.
                                if (products.Exists(q => q.sku == rdrUpdateSOH["sku"].ToString()))
                                {
                                    // id is nullable on Product, and .Value reads it directly.
                                    int productId = products.Find(q => q.sku == rdrUpdateSOH["sku"].ToString()).id.Value;

                                    try
                                    {
                                        // prod is replaced by the shop's response, so the id and
                                        // name shown come from the shop rather than the row.
                                        prod = await wc.Product.Update(productId, prod);
                                        
                                        // The label is written from the awaiting method, so this
                                        // method is expected to run on the form's UI thread.
                                        label5.Text = "Progress: Updating item..."+ prod.id.ToString() +" "+ prod.name;
                                        OutToLog("Updating item..." + prod.id.ToString()+" "+ prod.name);
                                        progressBarItemStepping.Value++;
                                    }
                                    catch (Exception ex)
                                    {
                                        // Only the message is logged. The row is still written to
                                        // WOO_COMMERCE_LOG below, because the insert sits after
                                        // the try/catch.
                                        OutToLog("There was an exception : " + ex.Message.ToString());
                                    }

                                    // The log records database prices and stock, not values read
                                    // back from the shop.
                                    sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                                    using (var conLog = SqlConnect())
                                    {
                                        using (var cmdInsert = new SqlCommand(sql, conLog))
                                        {
                                            // Column lookup by name falls back to a
                                            // case-insensitive match, so PRICE finds Price and
                                            // PROMOPRICE finds PromoPrice. The direct casts
                                            // require sku to be a string, PROMOTION an int and the
                                            // price and stock columns SQL float. Any other type
                                            // throws InvalidCastException here, outside the try.
                                            cmdInsert.Parameters.AddWithValue("@PLU", (string)rdrUpdateSOH["sku"]);
                                            cmdInsert.Parameters.AddWithValue("@SellingPrice", (double)rdrUpdateSOH["PRICE"]);
                                            // PromoPrice passes through Convert.ToDecimal, so it
                                            // is sent as decimal while SellingPrice and SOH are
                                            // sent as double.
                                            cmdInsert.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdrUpdateSOH["PROMOPRICE"]));
                                            cmdInsert.Parameters.AddWithValue("@OnPromo", (int)rdrUpdateSOH["PROMOTION"]);
                                            cmdInsert.Parameters.AddWithValue("@SOH", (double)rdrUpdateSOH["StockOnHandUnits"]);
                                            cmdInsert.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A variation is updated without checking products. A stale id or
                                // ParentID in SHOPIFY_PRODUCTS only surfaces as a caught
                                // exception.
                                var variation = new Variation();
                                // Stock follows the same rule as for simple products, with
                                // anything not above zero sent as 0 and out of stock.
                                if (Convert.ToInt32(rdrUpdateSOH["StockOnHandUnits"]) > 0)
                                {
                                    variation.stock_quantity = Convert.ToInt32(rdrUpdateSOH["StockOnHandUnits"]);
                                    variation.in_stock = true;
                                }
                                else
                                {
                                    variation.stock_quantity = 0;
                                    variation.in_stock = false;
                                }

                                // Only date_modified is set for a variation, with no GMT
                                // counterpart.
                                variation.date_modified = DateTime.Now;

                                try

                                {
                                    // The variation id is converted with Convert.ToInt32, while
                                    // ParentID is cast directly and so must come back as an int.
                                    await wc.Product.Variations.Update(Convert.ToInt32(rdrUpdateSOH["id"]), variation, (int)rdrUpdateSOH["ParentID"]);
                                    // The label shows the parent id and the database ONLINE_NAME,
                                    // because the variation response is not kept.
                                    label5.Text = "Progress: Updating item variants for " + (int)rdrUpdateSOH["ParentID"] + " " + (string)rdrUpdateSOH["ONLINE_NAME"];
                                    OutToLog("Updating item variants for " + (int)rdrUpdateSOH["ParentID"] + " " + (string)rdrUpdateSOH["ONLINE_NAME"]);
                                    progressBarItemStepping.Value++;
                                }
                                catch (Exception ex)
                                {
                                    // The failure message includes the row's id so the failing
                                    // variation can be traced in the log.
                                    OutToLog("There was an exception on id " + (string)rdrUpdateSOH["id"] + ": {" + ex.Message.ToString() + "}");
                                }

                                // The log row is written for every variation row, whether or not
                                // the update above threw.
                                sql = "Insert into WOO_COMMERCE_LOG (PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                                using (var conLog = SqlConnect())
                                {
                                    using (var cmdInsert = new SqlCommand(sql, conLog))
                                    {
                                        // The same type requirements as the product-branch insert
                                        // apply to these direct casts.
                                        cmdInsert.Parameters.AddWithValue("@PLU", (string)rdrUpdateSOH["sku"]);
                                        cmdInsert.Parameters.AddWithValue("@SellingPrice", (double)rdrUpdateSOH["PRICE"]);
                                        cmdInsert.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdrUpdateSOH["PROMOPRICE"]));
                                        cmdInsert.Parameters.AddWithValue("@OnPromo", (int)rdrUpdateSOH["PROMOTION"]);
                                        cmdInsert.Parameters.AddWithValue("@SOH", (double)rdrUpdateSOH["StockOnHandUnits"]);
                                        cmdInsert.ExecuteNonQuery();
                                    }
                                }
                            }


                            // Advances for every row, including product rows whose SKU found no
                            // shop product.
                            progressBarOverall.Value++;
                        }

                        
                    }
                }
            }

        }
    }
}
