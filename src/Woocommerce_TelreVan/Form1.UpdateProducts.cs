/*
 * Pushes items from the SQL Server stock tables to a WooCommerce store through the WooCommerceNET
 * REST client. UpdateProducts first downloads every shop product page by page. It then walks the
 * stock rows already linked through SHOPIFY_PRODUCTS and sends price and promotion fields to the
 * matching simple product or variation. AddProducts walks the stock rows with no SHOPIFY_PRODUCTS
 * link, asks the shop for each SKU, and creates a simple product only when none comes back. Both
 * methods empty WOO_COMMERCE_LOG first and append a row for each item they try to push. All three
 * methods share the sql field, the two progress bars and label5 with UpdateCategory, which reads
 * recently changed stock items and only advances the overall bar.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;


namespace Woocommerce_TelreVan
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// Runs as async void, so a caller can't await it or observe its exceptions; everything is
        /// caught inside and written only through OutToLog. The whole shop catalogue is downloaded
        /// before any stock row is handled, because each simple product row is matched by SKU
        /// against that downloaded list.
        /// </summary>
        async void UpdateProducts()
        {
            // Any exception the per-item handlers don't catch lands in the outer catch and stops
            // the rest of the run. That includes a failed SQL command, a failed page request, a
            // NULL column hitting a cast, or a progress bar going past its Maximum.
            try
            {
                // URL, CK, CS and AuthorizedHeader are form fields read at the start of each run,
                // so changes to them apply from the next call.
                MyRestAPI restAPI = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(restAPI);
                // WooCommerce pages are numbered from 1; the fetch loop below raises this until a
                // page comes back empty.
                int pagenum = 1;
                // rest api instance

                sql = "Delete from WOO_COMMERCE_LOG";

                // Emptying the log first leaves WOO_COMMERCE_LOG holding only the rows written by
                // this run. SqlConnect must return an already opened connection, since
                // ExecuteNonQuery fails on a closed one.
                using (SqlConnection sqlConn = SqlConnect())
                using (SqlCommand cmd = new SqlCommand(sql, sqlConn))
                {
                    cmd.ExecuteNonQuery();
                }

                // Filled by the paging loop with every product in the shop, then searched by SKU
                // for each simple product row.
                List<Product> products = new List<Product>();


                //Get Products by page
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
                       and case when (STOCK_GROUP.PUBLISHED_ONLINE = 0 or STOCK_SUPER_GROUP.PUBLISHED_ONLINE = 0 or STOCK_DEPARTMENT.PUBLISHED_ONLINE = 0) then 0 else 1 end = 1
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

                // The query returns one row per stock item linked to a SHOPIFY_PRODUCTS entry by
                // PLU = SKU. An item must have ONLINE_STORE = 1, must not be obsolete, and must
                // not sit in a group, super group or department flagged PUBLISHED_ONLINE = 0; a
                // NULL flag passes that test. Because the WHERE clause tests stock and store
                // columns, SHOPIFY_PRODUCTS rows with no matching stock item drop out despite the
                // right outer join. StockOnHandUnits sums stock over every store with ONLINE_SOH =
                // 1, so 3 units in one such store and 5 in another give 8.
                using (SqlConnection sqlConn = SqlConnect())
                using (SqlCommand cmdproducts = new SqlCommand(sql, sqlConn))
                using (SqlDataReader rdrproducts = cmdproducts.ExecuteReader())
                {
                    // The reader is already open on sqlConn while the shop is paged. Each request
                    // asks for 100 products. With 250 in the shop, pages 1 to 3 return 100, 100
                    // and 50, page 4 returns none, and the loop stops with 250 collected and
                    // pagenum at 4.
                    while (true)
                    {
                        var page1 = (await wc.Product.GetAll(new Dictionary<string, string> { { "page", pagenum.ToString() }, { "per_page", "100" } }));
                        // An empty page is the only way out of the loop; a request that throws
                        // ends the whole run through the outer catch.
                        if (page1.Count <= 0)
                        {
                            break;
                        }
                        products.AddRange(page1);
                        pagenum++;

                    }
                     
                    //Update Products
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


                    // This command runs on sqlConn while rdrproducts is still open on it, which
                    // SqlClient allows only when the connection has multiple active result sets
                    // enabled.
                    using (SqlCommand cmdcount = new SqlCommand(sql, sqlConn))
                    {
                        // count(*) comes back as a boxed int, which is why the direct cast
                        // succeeds.
                        int records = (int)cmdcount.ExecuteScalar();

                        // The item bar moves one step for each successful shop update, so it can
                        // end below Maximum when updates fail or SKUs aren't found.
                        progressBarItemStepping.Maximum = records;
                        progressBarItemStepping.Value = 0;
                        progressBarItemStepping.Step = 1;

                        // The overall bar is raised by one per row read, not by its Step of 10.
                        // Setting Value above Maximum throws ArgumentOutOfRangeException, which
                        // the outer catch logs, and that ends the run.
                        progressBarOverall.Maximum = records;
                        progressBarOverall.Value = 0;
                        progressBarOverall.Step = 10;

                    }
                    // Rows are handled one at a time, each awaiting its shop request before the
                    // next row is read, so a run makes at least one request per item.
                    while (rdrproducts.Read())
                    {

                        // WooItemType comes from SHOPIFY_PRODUCTS.ItemType: 1 means a top-level
                        // product, and any other value means a variation of the product in
                        // ParentID. The cast needs an int column, and a NULL there throws and ends
                        // the run.
                        if ((int)rdrproducts["WooItemType"] == 1)
                        {
                            // price and regular_price both take ACTIVE_PRICE as stored. The query
                            // applies no VAT factor to it, unlike PromoPrice on promotion and the
                            // numbered price columns.
                            var pro = new Product()
                            {

                                price = Convert.ToDecimal(rdrproducts["PRICE"]),
                                regular_price = Convert.ToDecimal(rdrproducts["PRICE"])
                            };

                            // Convert.ToInt32 accepts the column whether it comes back as bit, int
                            // or another numeric type; only the value 1 counts as a promotion.
                            if (Convert.ToInt32(rdrproducts["PROMOTION"]) == 1)
                            {
                                pro.on_sale = true;
                                // On promotion PromoPrice is PRICE_9 times (1 + VAT rate / 100).
                                // For example, 10 at a rate of 15 gives 11.5, provided the rate
                                // column is not an integer type.
                                pro.sale_price = Convert.ToDecimal(rdrproducts["PROMOPRICE"]);
                            }
                            else
                            {
                                pro.on_sale = false;
                                // Without a promotion PromoPrice equals ACTIVE_PRICE, so
                                // sale_price is sent equal to regular_price here, as AddProducts
                                // does.
                                pro.sale_price = Convert.ToDecimal(rdrproducts["PROMOPRICE"]);

                            }


                            // date_modified takes local time and date_modified_gmt takes UTC,
                            // filling both of the shop's modification timestamps.
                            pro.date_modified = DateTime.Now;
                            pro.date_modified_gmt = DateTime.UtcNow;
                            //make sure the sku exists in the store products
                            if (products.Exists(p => p.sku == (string)rdrproducts["sku"]))
                            {
                                // Find returns the first product with this SKU, so if the shop
                                // holds duplicates, the one that appeared earliest in the fetched
                                // pages is updated. id.Value throws if that product has no id.
                                int tagId = products.Find(p => p.sku == (string)rdrproducts["sku"]).id.Value;
                                try
                                {
                                    // Failures are caught per item, so one rejected update doesn't
                                    // stop the rows after it.
                                    var result = await wc.Product.Update(tagId, pro);
                                    // The shop's reply replaces pro, so the label and log show the
                                    // name stored in the shop, which the request itself did not
                                    // carry.
                                    pro = result;
                                    label5.Text = "Progress: Updating item..." + pro.id + " " + pro.name;
                                    OutToLog("Updating item..." + pro.id + " " + pro.name);
                                    progressBarItemStepping.Value = progressBarItemStepping.Value + 1;

                                }
                                catch (Exception ex)
                                {
                                    OutToLog("There was an exception : " + ex.Message.ToString());
                                    //do nothing and continue
                                }
                                // The log row is written whether or not the update above
                                // succeeded, since it sits outside that try; only a SKU missing
                                // from the shop skips it.
                                sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                                // Each log insert opens its own connection while the reader keeps
                                // sqlConn occupied.
                                using (SqlConnection sqlConnL = SqlConnect())
                                using (SqlCommand cmdL = new SqlCommand(sql, sqlConnL))
                                {
                                    cmdL.Parameters.AddWithValue("@PLU", (string)rdrproducts["sku"]);
                                    // These casts unbox directly, so ACTIVE_PRICE and the summed
                                    // stock must come back as float (double) and PROMOTION as int.
                                    // Any other column type, or a NULL, throws
                                    // InvalidCastException and ends the run through the outer
                                    // catch.
                                    cmdL.Parameters.AddWithValue("@SellingPrice", (double)rdrproducts["PRICE"]);
                                    cmdL.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal(rdrproducts["PROMOPRICE"]));
                                    cmdL.Parameters.AddWithValue("@OnPromo", (int)rdrproducts["PROMOTION"]);
                                    cmdL.Parameters.AddWithValue("@SOH", (double)rdrproducts["StockOnHandUnits"]);
                                    cmdL.ExecuteNonQuery();
                                }
                            }
                            
                        }
                        else
                        {
                            //Update Variation
                            var pro = new Variation()
                            {

                                price = Convert.ToDecimal(rdrproducts["PRICE"]),
                                regular_price = Convert.ToDecimal(rdrproducts["PRICE"])
                            };

                            // Pricing follows the same rule as the product branch: on promotion
                            // sale_price is the VAT-inclusive PRICE_9, otherwise it equals
                            // ACTIVE_PRICE.
                            if (Convert.ToInt32(rdrproducts["PROMOTION"]) == 1)
                            {
                                pro.on_sale = true;
                                pro.sale_price = Convert.ToDecimal(rdrproducts["PROMOPRICE"]);
                            }
                            else
                            {
                                pro.on_sale = false;
                                pro.sale_price = Convert.ToDecimal(rdrproducts["PROMOPRICE"]);

                            }


                            // Unlike the product branch, a variation gets only the local
                            // date_modified.
                            pro.date_modified = DateTime.Now;

                            try
                            {
                                // A variation is addressed by its own id and its parent's id, both
                                // taken from SHOPIFY_PRODUCTS; id is read as a string and
                                // converted, ParentID as an int. Nothing is checked against the
                                // downloaded shop products first, so an unknown id shows up only
                                // as a caught exception.
                                var result = await wc.Product.Variations.Update(Convert.ToInt32((string)rdrproducts["id"]), pro, (int)rdrproducts["ParentID"]);
                                label5.Text = "Progress: Updating item variants for " + (int)rdrproducts["ParentID"] + " " + (string)rdrproducts["ONLINE_NAME"];
                                OutToLog("Updating item variants for " + (int)rdrproducts["ParentID"] + " " + (string)rdrproducts["ONLINE_NAME"]);
                                progressBarItemStepping.Value = progressBarItemStepping.Value + 1;
                            }
                            catch (Exception ex)
                            {
                                // The failing id is logged so the SHOPIFY_PRODUCTS entry behind it
                                // can be traced.
                                OutToLog("There was an exception on id " + (string)rdrproducts["id"] + ": {" + ex.Message.ToString() + "}");
                                //do nothing and continue
                            }

                            // Variations are logged every time, including when the update above
                            // threw.
                            sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                            using (SqlConnection sqlConnL = SqlConnect())
                            using (SqlCommand cmdL = new SqlCommand(sql, sqlConnL))
                            {
                                cmdL.Parameters.AddWithValue("@PLU", (string)rdrproducts["sku"]);
                                cmdL.Parameters.AddWithValue("@SellingPrice", (double)rdrproducts["PRICE"]);
                                cmdL.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal(rdrproducts["PROMOPRICE"]));
                                cmdL.Parameters.AddWithValue("@OnPromo", (int)rdrproducts["PROMOTION"]);
                                cmdL.Parameters.AddWithValue("@SOH", (double)rdrproducts["StockOnHandUnits"]);
                                cmdL.ExecuteNonQuery();
                            }


                        }
                        // Every row advances this bar, including simple product rows whose SKU was
                        // not found in the shop.
                        progressBarOverall.Value = progressBarOverall.Value + 1;
                    }

                }//end using
                
            }
            catch(Exception ex)
            {
                // Only the message is logged; the stack trace is dropped and both bars stay where
                // they stopped.
                OutToLog(ex.Message);
            }


        }




        /// <summary>
        /// Creates shop products for stock items that have no SHOPIFY_PRODUCTS link. Each candidate
        /// is first looked up in the shop by SKU, and only a SKU with no match is added, so items
        /// the shop already has are not created again.
        /// </summary>
        async void AddProducts()
        {
            try
            {

                MyRestAPI restAPI = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(restAPI);

                // As in UpdateProducts, the log is emptied so that it reflects only this run.
                sql = "Delete from WOO_COMMERCE_LOG";

                using (SqlConnection sqlConn = SqlConnect())
                using (SqlCommand cmd = new SqlCommand(sql, sqlConn))
                {
                    cmd.ExecuteNonQuery();
                }


                // The filters and price columns match the update query, but the left outer join
                // with z.id is null keeps only stock items missing from SHOPIFY_PRODUCTS.
                // Backslashes in names and descriptions are doubled, so A\B is read as A\\B. Each
                // VAT subquery takes the VAT_TABLE row whose ROWID is GLOBALS.VAT_RATE and must
                // yield at most one row; with none, those prices come back NULL. Dimensions are
                // cast to decimal(5,3), so they must stay below 100, and 12.5 reads as 12.500.
                sql = @"SELECT replace(ISNULL(STOCK_MASTER.[ONLINE_NAME], STOCK_MASTER.DESCRIPTION),'\','\\') as ONLINE_NAME,replace(ISNULL(ONLINE_SHORT_DESC,''), '\','\\') ONLINE_SHORT_DESC,
                       replace(ISNULL(STOCK_MASTER.[ONLINE_FULL_DESC],''),'\','\\') as ONLINE_FULL_DESC,
                       isnull((Select Description from STOCK_BRAND zz WITH (NOLOCK) where Brand = zz.ROWID),'') as Brand,
                       isnull((Select Name from SUPPLIERS zz WITH (NOLOCK) where SUPPLIER = zz.ACC_NO),'') as Supplier,
                       isnull(replace(replace(replace(replace(STOCK_GROUP.ONLINE_DESCRIPTION,' ','<>'),'><',''),'<>',' '),'&','&amp;'), STOCK_GROUP.DESCRIPTION) as product_type,
                       '' as PRICEExcl,
                       STOCK_DEPARTMENT.DESCRIPTION +','+ STOCK_GROUP.DESCRIPTION as tag,
                       STOCK_MASTER.PLU as sku,
                       barcode ,
                       sum(STOCK_ON_HAND_UNITS) as [StockOnHandUnits]  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_WEIGHT] as decimal(5,3)),0.00) as Weight  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_WIDTH] as decimal(5,3)),0.00) as Width  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_LENGTH] as decimal(5,3)),0.00) as Length  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_HEIGHT]as decimal(5,3)),0.00) as Height  ,
                       'shopify' as source,
                       Promotion,
                     CASE WHEN PROMOTION = 1 THEN PRICE_9 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) ELSE ACTIVE_PRICE END AS PromoPrice,
                        '' as PromoPriceExcl,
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
                                             [ONLINE_STORE]
                        FROM            STOCK_SUPER_DEPARTMENT WITH (NOLOCK) RIGHT OUTER JOIN
                                                STOCK_DEPARTMENT WITH (NOLOCK) ON STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID AND
                                                STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_SUPER_GROUP WITH (NOLOCK) ON STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID AND STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_GROUP WITH (NOLOCK) ON STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP AND STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP RIGHT OUTER JOIN
                                                STOCK_MASTER WITH (NOLOCK) INNER JOIN
                                                STOCK_CONSOLIDATION_MTD WITH (NOLOCK) ON STOCK_MASTER.PLU = STOCK_CONSOLIDATION_MTD.PLU ON STOCK_GROUP.ROWID = STOCK_MASTER.STOCK_GROUP  left outer join
                       SHOPIFY_PRODUCTS z WITH (NOLOCK) ON STOCK_MASTER.PLU = z.SKU
                       where STORE_ID in (select STORE_ID from STORES WITH (NOLOCK) WHERE ISNULL(ONLINE_SOH,0) = 1)
                       and isnull(OBSOLETE,0) = 0
                       and case when (STOCK_GROUP.PUBLISHED_ONLINE = 0 or STOCK_SUPER_GROUP.PUBLISHED_ONLINE = 0 or STOCK_DEPARTMENT.PUBLISHED_ONLINE = 0) then 0 else 1 end = 1
					   and isnull(STOCK_MASTER.[ONLINE_STORE],0) = 1

                       and z.id is null


                       group by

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
                       STOCK_MASTER.PRICE_9,STOCK_MASTER.VAT, z.ID

                       Order by STOCK_MASTER.DESCRIPTION";

                // The reader stays open on sqlConn for the whole loop, and the count command below
                // shares that connection.
                using (SqlConnection sqlConn = SqlConnect())
                using (SqlCommand cmd = new SqlCommand(sql, sqlConn))
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {


                    // The count repeats the joins and the z.id is null test, and sizes both bars
                    // before any row is read.
                    sql = @"SELECT count(*)

                        FROM            STOCK_SUPER_DEPARTMENT WITH (NOLOCK) RIGHT OUTER JOIN
                                                STOCK_DEPARTMENT WITH (NOLOCK) ON STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID AND
                                                STOCK_SUPER_DEPARTMENT.ROWID = STOCK_DEPARTMENT.SUPER_DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_SUPER_GROUP WITH (NOLOCK) ON STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID AND STOCK_DEPARTMENT.ROWID = STOCK_SUPER_GROUP.DEPARTMENT_ID RIGHT OUTER JOIN
                                                STOCK_GROUP WITH (NOLOCK) ON STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP AND STOCK_SUPER_GROUP.ROWID = STOCK_GROUP.SUPER_GROUP RIGHT OUTER JOIN
                                                STOCK_MASTER WITH (NOLOCK) INNER JOIN
                                                STOCK_CONSOLIDATION_MTD WITH (NOLOCK) ON STOCK_MASTER.PLU = STOCK_CONSOLIDATION_MTD.PLU ON STOCK_GROUP.ROWID = STOCK_MASTER.STOCK_GROUP  left outer join
                       SHOPIFY_PRODUCTS z WITH (NOLOCK) ON STOCK_MASTER.PLU = z.SKU
                       where STORE_ID in (select STORE_ID from STORES WITH (NOLOCK) WHERE ISNULL(ONLINE_SOH,0) = 1)
                       and isnull(OBSOLETE,0) = 0

                       and z.id is null";


                    // Running a second command on a connection with an open reader needs multiple
                    // active result sets enabled on that connection.
                    using (SqlCommand cmdcount = new SqlCommand(sql, sqlConn))
                    {
                        int records = (int)cmdcount.ExecuteScalar();

                        // The item bar steps once per successful add; rows already in the shop
                        // leave both bars unchanged.
                        progressBarItemStepping.Maximum = records;
                        progressBarItemStepping.Value = 0;
                        progressBarItemStepping.Step = 1;

                        // PerformStep below moves this bar by 10 per added item and stops at
                        // Maximum instead of throwing. With 25 records, three adds take it to 10,
                        // 20 and then 25.
                        progressBarOverall.Maximum = records;
                        progressBarOverall.Value = 0;
                        progressBarOverall.Step = 10;

                    }

                    // Each row costs one shop query by SKU and, when the SKU is new, a category
                    // fetch, an add and an attribute call.
                    while (rdr.Read())
                    {
                        List<Product> filteredproducts = new List<Product>();

                        var filter = new Dictionary<string, string>();
                        // The filter asks the shop for products whose SKU equals this PLU; any hit
                        // means the item is already there.
                        filter.Add("sku", rdr["sku"] as string);

                        filteredproducts = await wc.Product.GetAll(filter);


                        // A non-empty result sends the row to the else branch, which only updates
                        // label5.
                        if (filteredproducts.Count <= 0)         // make sure count=0 to add products to the store
                        {
                            // New items are created as simple, visible products. Convert.ToInt32
                            // rounds the summed stock to the nearest integer with halves going to
                            // even, so 2.5 becomes 2 and 3.5 becomes 4.
                            var pro = new Product()
                            {
                                name = rdr["ONLINE_NAME"] as string,
                                type = "simple",
                                short_description = rdr["ONLINE_SHORT_DESC"] as string,
                                description = rdr["ONLINE_FULL_DESC"] as string,
                                price = Convert.ToDecimal(rdr["PRICE"]),
                                regular_price = Convert.ToDecimal(rdr["PRICE"]),
                                stock_quantity = Convert.ToInt32(rdr["StockOnHandUnits"]),
                                visibility = "visible",
                            };

                            if (Convert.ToInt32(rdr["PROMOTION"]) == 1)
                            {
                                pro.on_sale = true;
                                pro.sale_price = Convert.ToDecimal(rdr["PROMOPRICE"]);
                            }
                            else
                            {
                                pro.on_sale = false;
                                // Without a promotion PromoPrice equals ACTIVE_PRICE, as
                                // UpdateProducts sends it.
                                pro.sale_price = Convert.ToDecimal(rdr["PROMOPRICE"]);
                            }


                            //make sure the category exists in the store categories
                            List <ProductCategory> cat = await wc.ProductCategory.GetAll();
                           
                            
                            

                                // product_type is ONLINE_DESCRIPTION with runs of spaces collapsed
                                // and & written as &amp;, falling back to DESCRIPTION. For
                                // example, "Hand  Tools & Gear" becomes "Hand Tools &amp; Gear".
                                // The comparison is exact and case-sensitive, so the shop category
                                // name must be stored in that form. Only the categories returned
                                // by the single request above are searched. The matching
                                // category's id is put into categories, and with no match
                                // categories stay unset.
                                if (cat.Exists(pc => pc.name == (string)rdr["product_type"]))
                            {
                                // This line sits outside the inner try, so if the matched category
                                // has no id, id.Value throws to the outer catch and ends the run.
                                var tagId = cat.Find(c => c.name == (string)rdr["product_type"]).id.Value;
                                pro.categories = new List<ProductCategoryLine> { new ProductCategoryLine { id = tagId } };
                            }

                            // The SKU is set to the PLU, which is the value the lookup above
                            // filters on, so a later run finds this product and skips it.
                            pro.sku = rdr["sku"] as string;
                            // Convert.ToString formats the decimals with the current culture, so
                            // on a system using a comma separator the strings carry a comma.
                            ProductDimensions pdim = new ProductDimensions
                            {
                                height = Convert.ToString(rdr["Height"]),
                                length = Convert.ToString(rdr["Length"]),
                                width = Convert.ToString(rdr["Width"])
                            };
                            pro.dimensions = pdim;


                            try
                            {
                                // The attribute step runs only after Add returns, using the id the
                                // shop assigned; if either call throws, the inner catch logs it
                                // and the loop moves on.
                                var result = await wc.Product.Add(pro);

                                AssignProductAttribute add_pro_attri = new AssignProductAttribute(URL, CK, CS);
                                add_pro_attri.AddOrUpdateAttributeForProduct(result.id.Value);
                                label5.Text = "Progress: Adding item Attributes..." + (string)rdr["sku"] + " " + (string)rdr["ONLINE_NAME"];
                                OutToLog("Adding item Attributes..." + (string)rdr["sku"] + " " + (string)rdr["ONLINE_NAME"]);
                                progressBarItemStepping.Value = progressBarItemStepping.Value + 1;

                            }
                            catch (Exception ex)
                            {
                                OutToLog("There was an exception : " + ex.Message.ToString());
                                //do nothing and continue
                            }

                            // The log row is written even when the add failed, since the insert
                            // sits outside the try above.
                            sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";
                            using (SqlConnection sqlConnL = SqlConnect())
                            using (SqlCommand cmdL = new SqlCommand(sql, sqlConnL))
                            {
                                cmdL.Parameters.AddWithValue("@PLU", (string)rdr["sku"]);
                                // These use the same direct unboxing as UpdateProducts: PRICE and
                                // StockOnHandUnits must be float columns and PROMOTION an int.
                                cmdL.Parameters.AddWithValue("@SellingPrice", (double)rdr["PRICE"]);
                                cmdL.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal(rdr["PROMOPRICE"]));
                                cmdL.Parameters.AddWithValue("@OnPromo", (int)rdr["PROMOTION"]);
                                cmdL.Parameters.AddWithValue("@SOH", (double)rdr["StockOnHandUnits"]);
                                cmdL.ExecuteNonQuery();
                            }
                            
                            progressBarOverall.PerformStep();

                        }
                        else
                        {
                            // Items the shop already has are skipped without a log row or a
                            // progress step.
                            label5.Text = "Not worthy to update item..." + (string)rdr["sku"] + " " + (string)rdr["ONLINE_NAME"];
                        }
                    }//end add
                }
                
            

            }
            catch (Exception ex)
            {
                // Only the message is logged; products added before the failure stay in the shop
                // and in the log.
                OutToLog(ex.Message);
            }



        }




        /// <summary>
        /// Reads stock items whose latest transaction or tracked edit is recent, sizes both bars
        /// from a count using the same date conditions, and advances the overall bar once per row
        /// read.
        /// </summary>
        async void UpdateCategory()
        {
            try
            {
                OutToLog("Updating categories...");
                // The item bar is cleared at the start and, through the catch, again after a
                // failure.
                progressBarItemStepping.Value = 0;
                MyRestAPI restAPI = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(restAPI);//rest api instance

                //Get WC Products
                List<Product> listResults = new List<Product>();
                listResults = await wc.Product.GetAll();


                //Get Only updated categories after today
                sql = @"SELECT g.*,  c1.Description Department, c1.ONLINE_DESCRIPTION DepartmentDescr, c2.Description Super_Department, c2.ONLINE_DESCRIPTION Super_DepartmentDescr, c3.ONLINE_DESCRIPTION, c3.PUBLISHED_ONLINE GroupPublished, c4.PUBLISHED_ONLINE SuperPublished, 
						c5.PUBLISHED_ONLINE DeptPublished, c6.PUBLISHED_ONLINE SuperDeptPublished, c7.ID CodeID
                        FROM STOCK_MASTER S WITH (NOLOCK)
                        left join STOCK_GROUP g WITH (NOLOCK) on s.STOCK_GROUP = g.ROWID
                        left join STOCK_SUPER_GROUP c1 WITH (NOLOCK) on g.SUPER_GROUP = c1.ROWID
                        left join STOCK_DEPARTMENT c2 WITH (NOLOCK) on c1.DEPARTMENT_ID = c2.ROWID
                        left join WSYS_TABLE_MANAGER c3 WITH (NOLOCK) on c3.TABLE_ID = 56 and c3.STBLwsls_identity = STOCK_GROUP
                        left join WSYS_TABLE_MANAGER c4 WITH (NOLOCK) on c4.TABLE_ID = 55 and c4.STBLwsls_identity = SUPER_GROUP     
                        left join WSYS_TABLE_MANAGER c5 WITH (NOLOCK) on c5.TABLE_ID = 64 and c5.STBLwsls_identity = DEPARTMENT_ID  
                        left join WSYS_TABLE_MANAGER c6 WITH (NOLOCK) on c6.TABLE_ID = 57 and c6.STBLwsls_identity = SUPER_DEPARTMENT_ID    
						left join SHOPIFY_PRODUCTS c7 WITH (NOLOCK) on s.PLU = c7.SKU

                        where
                        (Select top 1 eomonth(Date_Adjusted) from STOCK_TRANSACTIONS WITH (NOLOCK)  Where Plu = S.Plu order by Date_Adjusted desc) = convert(date, getdate())

                        or isnull((Select max(last_edit) from WSYS_ROWID_TRACKER WITH (NOLOCK) where tbl_id = ROWContents.TABLE_ID and CONTENTROWID = ROWContents.ROW_ID),'1970-01-01') >= convert(date,getdate()-2)";

                // A row is kept when the end of the month of its newest STOCK_TRANSACTIONS row
                // equals today. That holds only on a month's last day, for items whose newest
                // transaction falls in that month. A row is also kept when its WSYS_ROWID_TRACKER
                // last_edit is no earlier than the start of the day two days back. With no tracker
                // row, isnull gives 1970-01-01, so only the transaction test can select the item.
                using (SqlConnection sqlConn = SqlConnect())
                using (SqlCommand cmd = new SqlCommand(sql, sqlConn))
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {

                    // count(sku) skips items whose sku is NULL, and this count joins only
                    // stock_group rather than the full set of joins in the row query.
                    sql =
                        "Select count(sku) from stock_master s WITH (NOLOCK) left join stock_group c WITH (NOLOCK) on s.stock_group = c.rowid where (Select top 1 eomonth(Date_Adjusted) from STOCK_TRANSACTIONS WITH (NOLOCK) Where Plu = S.Plu order by Date_Adjusted desc) = convert(date, getdate()) or isnull((Select max(last_edit) from WSYS_ROWID_TRACKER WITH (NOLOCK) where tbl_id = ROWContents.TABLE_ID and CONTENTROWID = ROWContents.ROW_ID),'1970-01-01') >= convert(date,getdate()-2)";



                    // As in the other methods, this command runs on sqlConn while rdr is open on
                    // it, so the connection needs multiple active result sets.
                    using (SqlCommand cmdcount = new SqlCommand(sql, sqlConn))
                    {
                        int records = (int)cmdcount.ExecuteScalar();
                        progressBarItemStepping.Maximum = records;
                        progressBarItemStepping.Value = 0;
                        progressBarItemStepping.Step = 1;

                        progressBarOverall.Maximum = records;
                        progressBarOverall.Value = 0;
                        progressBarOverall.Step = 10;
                    }




                    //Loop on SQL result  
                    while (rdr.Read())
                    {
                        // Setting Value past Maximum throws ArgumentOutOfRangeException, which the
                        // catch below logs and which ends the loop.
                        progressBarOverall.Value = progressBarOverall.Value + 1;

                    }//End of loop
                }
               
               





            }
            catch (Exception ex)
            {
                OutToLog(ex.Message);
                // Only the item bar is reset after a failure; the overall bar keeps its last
                // value.
                progressBarItemStepping.Value = 0;
            }
        }
    }

} //end of namespace
