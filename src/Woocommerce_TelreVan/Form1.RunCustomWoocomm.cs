/*
 * Pushes stock levels from the SQL stock database to a WooCommerce store and records each push in
 * WOO_COMMERCE_LOG. RunCustomWoocomm empties that log table, reads the online-store stock rows,
 * downloads the full WooCommerce product list to match SKUs to product ids, then walks the rows in
 * description order. Rows whose WooItemType is 1 update a matched product's stock, and every other
 * row updates a variation addressed by its own id and ParentID. Each attempted update then writes
 * one log row, while two progress bars, a label and OutToLog report progress on the form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using System.Windows.Forms;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET.Base;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security;
using WooCommerceNET;

namespace Woocommerce_Valvirel_Integration
{   
    public partial class Form1 : System.Windows.Forms.Form
    {
        //************************************Woocommerce update custom  *****************************//
        public async Task RunCustomWoocomm(string URL, string CK, string CS)
        {
            // AuthorizedHeader becomes MyRestAPI's authorizedHeader flag, and the WCObject built
            // on this client serves both the product paging and every update below.
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WooCommerceNET.WooCommerce.v2.WCObject wc = new WCObject(rest);
            int page = 1;

            // The log is emptied at the start of each run, so rows left from an earlier run are
            // gone before any new ones are written.
            sql = "Delete from WOO_COMMERCE_LOG";
            using (SqlConnection myConnection = SqlConnect())
            {
                using (SqlCommand myCommand = new SqlCommand(sql, myConnection))
                {
                   myCommand.ExecuteNonQuery(); 
                }
            }

            // Filled with every product on the WooCommerce site; it is the only lookup used to
            // turn a stock row's sku into a WooCommerce product id.
            List<Product> products = new List<Product>();
            // Yields one row per stock item grouped over STOCK_CONSOLIDATION_MTD, so
            // StockOnHandUnits is summed over the stores whose ONLINE_SOH is 1. An item is kept
            // only if it is not obsolete, has ONLINE_STORE = 1, and none of its group, super group
            // or department has PUBLISHED_ONLINE = 0; a NULL flag still passes, because only an
            // explicit 0 makes the CASE give 0. PromoPrice is PRICE_9 times the VAT factor from
            // GLOBALS when PROMOTION is 1, else ACTIVE_PRICE, and id, ParentID and WooItemType
            // come from SHOPIFY_PRODUCTS matched on PLU = SKU.
            sql = @"SELECT replace(ISNULL(STOCK_MASTER.[ONLINE_NAME], STOCK_MASTER.DESCRIPTION),'\','\\') as ONLINE_NAME,
                       replace(ISNULL(ONLINE_SHORT_DESC,''), '\','\\') ONLINE_SHORT_DESC,
                       replace(ISNULL(STOCK_MASTER.[ONLINE_FULL_DESC],''),'\','\\') as ONLINE_FULL_DESC,
                       isnull((Select Description from STOCK_BRAND zz WITH (NOLOCK) where Brand = zz.ROWID),'') as Brand,
                       isnull((Select Name from SUPPLIERS zz WITH (NOLOCK) where SUPPLIER = zz.ACC_NO),'') as Supplier,
                       isnull(replace(replace(replace(replace(STOCK_GROUP.ONLINE_DESCRIPTION,' ','<>'),'><',''),'<>',' '),'&','&amp;'), STOCK_GROUP.DESCRIPTION) as product_type,
                       STOCK_DEPARTMENT.DESCRIPTION +','+ STOCK_GROUP.DESCRIPTION as tag,
                       STOCK_MASTER.PLU as sku,
                       barcode ,
                       ITEM_TYPE ItemType,
                       sum(STOCK_ON_HAND_UNITS) as [StockOnHandUnits]  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_WEIGHT] as decimal(5,3)),0.00) as Weight  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_WIDTH] as decimal(5,3)),0.00) as Width  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_LENGTH] as decimal(5,3)),0.00) as Length  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_HEIGHT]as decimal(5,3)),0.00) as Height  ,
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
						z.id, z.ParentID, z.ItemType [WooItemType], ONLINE_STORE [OnlineStore]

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
                       and case when STOCK_GROUP.PUBLISHED_ONLINE = 0 or STOCK_SUPER_GROUP.PUBLISHED_ONLINE = 0 or STOCK_DEPARTMENT.PUBLISHED_ONLINE = 0 then 0 else 1 end = 1
					   and isnull(STOCK_MASTER.[ONLINE_STORE],0) = 1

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
                       STOCK_MASTER.ONLINE_NAME, STOCK_MASTER.DESCRIPTION, ONLINE_SHORT_DESC, ONLINE_FULL_DESC, SUPPLIER,  Date_Adjusted, PROMOTION, ONLINE_STORE 

                       Order by STOCK_MASTER.DESCRIPTION";
            // The reader keeps this connection open for the whole run, including across every
            // awaited web call below.
            using (SqlConnection myConnection = SqlConnect())
            {
                using (SqlCommand myCommand = new SqlCommand(sql, myConnection))
                {
                    using (SqlDataReader rdr = myCommand.ExecuteReader())
                    {
                        page = 1;
                        // Pages of 100 products are requested from page 1 on, and the loop stops
                        // at the first empty page: with 230 products it requests pages 1, 2, 3 (30
                        // items) and 4 (empty).
                        List<Product> webProducts = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", "100" } });

                        while (webProducts.Count > 0)
                        {
                            products.AddRange(webProducts);
                            page++;
                            webProducts = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", "100" } });
                        }

                        // Counts rows using only the store and obsolete filters; the result
                        // becomes the maximum of both progress bars.
                        sql = @"SELECT count(*)

                        FROM            STOCK_SUPER_DEPARTMENT WITH (NOLOCK) RIGHT OUTER JOIN
                                                STOCK_DEPARTMENT WITH (NOLOCK) ON STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID AND
                                                STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_SUPER_GROUP WITH (NOLOCK) ON STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID AND STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_GROUP WITH (NOLOCK) ON STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP AND STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP RIGHT OUTER JOIN
                                                STOCK_MASTER WITH (NOLOCK) INNER JOIN
                                                STOCK_CONSOLIDATION_MTD WITH (NOLOCK) ON STOCK_MASTER.PLU = STOCK_CONSOLIDATION_MTD.PLU ON STOCK_GROUP.ROWID = STOCK_MASTER.STOCK_GROUP  right outer join
                       SHOPIFY_PRODUCTS z WITH (NOLOCK) ON STOCK_MASTER.PLU = z.SKU
                       where STORE_ID in (select STORE_ID from STORES WITH (NOLOCK) WHERE ISNULL(ONLINE_SOH,0) = 1)
                       and isnull(OBSOLETE,0) = 0";
                        using (SqlCommand countCommand = new SqlCommand(sql, myConnection))
                        {
                            int itemCount = (int)countCommand.ExecuteScalar();
                            // Both bars start at 0 and step by 1; progressBarOverall advances once
                            // per row read, progressBarItemStepping only after a web update
                            // returns without an exception.
                            progressBarItemStepping.Maximum = itemCount;
                            progressBarItemStepping.Value = 0;
                            progressBarItemStepping.Step = 1;
                            progressBarOverall.Maximum = itemCount;
                            progressBarOverall.Value = 0;
                            progressBarOverall.Step = 1;
                        }

                        // Rows are handled in reader order, one awaited request at a time, so a
                        // slow or failing call holds up every later row.
                        while (rdr.Read())
                        {
                            // This is an unboxing cast, so WooItemType must come back as an int; a
                            // NULL would throw InvalidCastException outside any try block and end
                            // the run. Type 1 is treated as a simple product, any other value as a
                            // variation.
                            if ((int)rdr["WooItemType"] == 1)
                            {
                            // Only stock fields and modification dates are filled in on this
                            // object; names and prices are not set here.
                            Product product = new Product();
                            // The (double) cast needs a float column. Convert.ToInt32 rounds half
                            // to even, so 2.5 becomes 2 and 3.5 becomes 4. A value of 0.4 or
                            // anything negative falls to the else branch and is sent as 0, out of
                            // stock.
                            if(Convert.ToInt32((double)rdr["StockOnHandUnits"]) > 0)
                            {
                                product.stock_quantity = Convert.ToInt32((double)rdr["StockOnHandUnits"]);
                                product.in_stock = true;
                            }
                            else
                            {
                                product.stock_quantity = 0;
                                product.in_stock = false;
                            }
                            // date_modified takes local time and date_modified_gmt UTC, both read
                            // on this machine when the row is processed.
                            product.date_modified = DateTime.Now;
                            product.date_modified_gmt = DateTime.UtcNow;

                            // Matching uses an exact, case-sensitive sku comparison; if no web
                            // product has this sku, nothing is sent and no log row is written.
                            // When several web products share a sku, Find returns the first in
                            // page order.
                            if (products.Exists(thisEntry => thisEntry.sku == (string)rdr["sku"]))
                            { 
                                // id is a nullable int, so .Value throws if the matched product
                                // carries no id.
                                int prodID = products.Find(thisEntry => thisEntry.sku == (string)rdr["sku"]).id.Value;

                                try
                                {
                                    // The response replaces the local object, so the label and log
                                    // can show the product's name as the site returns it, which
                                    // the local object never had.
                                    Product response = await wc.Product.Update(prodID, product);
                                    product = response;

                                    label5.Text = "Progress: Updating item..." + product.id + " " + product.name;
                                    OutToLog("Updating item..." + product.id + " " + product.name);
                                    progressBarItemStepping.Value++;
                                }
                                catch (Exception ex)
                                {

                                    // A failed update is only logged: the item progress step is
                                    // skipped, but the log row below is still written.
                                    OutToLog("There was an exception : " + ex.Message.ToString());
                                }

                                // Written after the try whether the update succeeded or not, on a
                                // fresh connection per row; the values are the database's prices
                                // and stock, not the site's response.
                                sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";
                                using (SqlConnection myConnection2 = SqlConnect())
                                {
                                    using (SqlCommand myCommand2 = new SqlCommand(sql, myConnection2))
                                    {
                                        // The reader falls back to a case-insensitive column
                                        // match, which is how PRICE, PROMOPRICE and PROMOTION
                                        // reach the Price, PromoPrice and Promotion columns. The
                                        // unboxing casts need float columns for the prices and SOH
                                        // and an int column for PROMOTION.
                                        myCommand2.Parameters.AddWithValue("@PLU", (string)rdr["sku"]);
                                        myCommand2.Parameters.AddWithValue("@SellingPrice", (double)rdr["PRICE"]);
                                        myCommand2.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdr["PROMOPRICE"]));
                                        myCommand2.Parameters.AddWithValue("@OnPromo", (int)rdr["PROMOTION"]);
                                        myCommand2.Parameters.AddWithValue("@SOH", (double)rdr["StockOnHandUnits"]);
                                        myCommand2.ExecuteNonQuery();
                                    }
                                }
                            }
                            product = null;

                            }
                            else
                            {
                                // Stock is rounded and clamped exactly as on the product path, but
                                // no sku lookup is done, because SHOPIFY_PRODUCTS already supplies
                                // the variation id and its parent product id.
                                Variation variation = new Variation();

                                if (Convert.ToInt32((double)rdr["StockOnHandUnits"]) > 0)
                                {
                                    variation.stock_quantity = Convert.ToInt32((double)rdr["StockOnHandUnits"]);
                                    variation.in_stock = true;
                                }
                                else
                                {
                                    variation.stock_quantity = 0;
                                    variation.in_stock = false;
                                }

                                variation.date_modified = DateTime.Now;

                                try
                                {
                                    // id must be a string column holding a number, while ParentID
                                    // must already be an int. A non-numeric id throws
                                    // FormatException inside the try, so it is only logged and the
                                    // row still gets its log entry. The call's result is
                                    // discarded.
                                    await wc.Product.Variations.Update(Convert.ToInt32((string)rdr["id"]), variation, (int)rdr["ParentID"]);


                                    // The label and log use ParentID and the database ONLINE_NAME,
                                    // since no response object is kept on this path.
                                    label5.Text = "Progress: Updating item variants for " + (int)rdr["ParentID"] + " " + (string)rdr["ONLINE_NAME"];
                                    OutToLog("Updating item variants for " + (int)rdr["ParentID"] + " " + (string)rdr["ONLINE_NAME"]);
                                    progressBarItemStepping.Value++;
                                }
                                catch (Exception ex)
                                {

                                    OutToLog("There was an exception on id " + (string)rdr["id"] + ": {" + ex.Message.ToString() + "}");
                                }

                                // Same insert as on the product path, but it runs for every
                                // variation row, because no lookup gates it.
                                sql = "Insert into WOO_COMMERCE_LOG (PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";
                                using (SqlConnection myConnection2 = SqlConnect())
                                {
                                    using (SqlCommand myCommand2 = new SqlCommand(sql, myConnection2))
                                    {
                                        myCommand2.Parameters.AddWithValue("@PLU", (string)rdr["sku"]);
                                        myCommand2.Parameters.AddWithValue("@SellingPrice", (double)rdr["PRICE"]);
                                        myCommand2.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdr["PROMOPRICE"]));
                                        myCommand2.Parameters.AddWithValue("@OnPromo", (int)rdr["PROMOTION"]);
                                        myCommand2.Parameters.AddWithValue("@SOH", (double)rdr["StockOnHandUnits"]);
                                        myCommand2.ExecuteNonQuery();
                                    }
                                }

                               variation = null;
                            }



                            // Advances for every row read, including unmatched products and failed
                            // updates.
                            progressBarOverall.Value++;
                        }
                    }
                }
            }
        }
    }
}
