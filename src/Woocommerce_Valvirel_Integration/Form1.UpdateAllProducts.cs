/*
 * Copies stock rows from the local SQL Server database into a WooCommerce store through
 * WooCommerce.NET, as one long async method on the main form. It opens a reader on WOOStockUpdate,
 * then loads every store product and category page by page so that rows can be matched by sku and
 * category name. Rows with WooItemType 1 become simple or variable products, with attributes,
 * pictures, stock, prices and a category, and are added or updated. Every other row updates an
 * existing variation under its ParentID. Pictures are written to a local folder and passed to
 * UploadImageToFtp, and the store is given their address under the ImageUploadUrl setting. Form
 * state is shared throughout: the sql field is reused for every query, and the progress label and
 * preview box change as rows go by.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

using System.Configuration;
using System.Data.SqlClient;
using System.Data.Odbc;

using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;


namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1: Form
    {
      
            /// <summary>
            /// Run by the Update All Products button: clears the sync log, reads till rows from
            /// WOOStockUpdate and pushes each one to the store at the URL, key and secret given, as
            /// a product or a variation. Every row is logged again and the last sync time is
            /// stamped at the end. Anything thrown outside the inner try blocks ends the run
            /// partway through and reaches the caller, and the last sync time is then left
            /// unchanged.
            /// </summary>
            private async Task UpdateAllProducts(string URL, string CK, string CS)
            {
                // The REST client gets the store address, key and secret plus the form's
                // AuthorizedHeader, and every store call below goes through the one WCObject built
                // on it.
                MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(rest);
                // The preview is cleared at the start; only the variation branch sets it again, to
                // the address of the last variation picture it handles.
                pictureBox2.ImageLocation = "";
                // The flag is checked once per row before that row is built, so clearing it here
                // lets a new run start after an earlier one was cancelled; a cancel takes effect
                // between rows, never in the middle of one.
                cancelSync = false;
                
                int page = 1;

                // The whole log table is emptied before the run. The connection from SqlConnect is
                // used without Open, so it must come back already open; the same holds at every
                // other SqlConnect call below.
                sql = "Delete from WOO_COMMERCE_LOG";
                using (SqlConnection cnn = SqlConnect())
                using (SqlCommand cmd1 = new SqlCommand(sql,cnn))
                {
                    cmd1.ExecuteNonQuery();
                }

                // Filled once from the store before any row is read. It is the only source used to
                // choose between add and update by sku and to find a product's existing images,
                // and it is not changed as products are added.
                List<Product> products = new List<Product>();

                // With Sync All ticked every row is read; otherwise only rows whose
                // LAST_STOCK_TAKE is on or after the picked day. Both orders put WooItemType 1
                // rows (products) ahead of every other row (variations), and each group is sorted
                // by product_type.
                if (cbSyncAll.Checked)
                {
                    sql = @"SELECT * from WOOStockUpdate /*where id in (8934, 8937)*/
                        Order by CASE WHEN WooItemType =1 Then 1 else 2 end, product_type";
                }
                else
                {
                    // The date is passed as the picker's date, from its midnight, so the comparison
                    // does not depend on the picker's format or the server's date settings.
                    sql = "SELECT* from WOOStockUpdate where LAST_STOCK_TAKE >= @lastSync Order by CASE WHEN WooItemType =1 Then 1 else 2 end, product_type";
                }
                
                
                // This connection stays open for the whole row loop and also runs the attribute,
                // option and picture queries while the WOOStockUpdate reader is still open on it.
                using (SqlConnection cnn = SqlConnect())
                {
                    using (SqlCommand cmd1 = new SqlCommand(sql, cnn))
                    {
                        // The parameter is added in both cases; the Sync All text does not refer
                        // to it. Example: a picked value of 14:30 on a given day still includes
                        // stock takes from earlier that same day.
                        cmd1.Parameters.AddWithValue("@lastSync", dtDateLastSync.Value.Date);

                    using (var rdrproducts = cmd1.ExecuteReader())
                    {
                        page = 1;

                        // Products are read in pages of 100 until the store returns an empty page.
                        // Example: with 230 products the pages give 100, 100 and 30, page 4 is
                        // empty, so four requests are made and products holds 230.
                        List<Product> newProductsList = await wc.Product.GetAll(new Dictionary<string, string> { { "page", page.ToString() }, { "per_page", "100" } });

                        while (newProductsList.Count > 0)
                        {
                            products.AddRange(newProductsList);
                            page++;

                            newProductsList = await wc.Product.GetAll(new Dictionary<string, string> { { "page", page.ToString() }, { "per_page", "100" } });
                        }

                        // page is reset to 1 here for the categories. The attribute request
                        // below asks for page 1, on which the shop lists every attribute.
                        page = 1;
                        List<ProductCategory> categories = new List<ProductCategory>();

                        // Categories are gathered the same way, so a product_type is matched
                        // against every category in the store, not only the first 100.
                        List<ProductCategory> newCategoryList = await wc.Category.GetAll(new Dictionary<string, string> { { "page", page.ToString() }, { "per_page", "100" } });

                        while (newCategoryList.Count > 0)
                        {
                            categories.AddRange(newCategoryList);
                            page++;

                            newCategoryList = await wc.Category.GetAll(new Dictionary<string, string> { { "page", page.ToString() }, { "per_page", "100" } });
                        }

                        // Each row is built and sent before the next is read. Errors from the add
                        // and update calls are logged and the loop goes on, but a failed cast, a
                        // NULL in a cast column or a missing column ends the whole run.
                        while (rdrproducts.Read())
                        {
                            // Throwing here leaves the loop, skips the LAST_WOO_SYNC stamp and
                            // reaches the caller; log rows already written for earlier items stay.
                            if (cancelSync)
                                throw new OperationCanceledException("Sync cancelled before item " + (string)rdrproducts["sku"] + "...");
                            // The (int) cast needs an int column. The value 1 builds a product;
                            // any other value is sent as an update to an existing variation.
                            if ((int)rdrproducts["WooItemType"] == 1)
                            {
                                // The bar is reset for every product row, with its maximum set to
                                // the number of store products loaded at the start.
                                progressBarOverall.Maximum = products.Count;
                                progressBarOverall.Value = 0;
                                progressBarOverall.Step = 1;

                                // short_description comes from ONLINE_SHORT_DESC and description
                                // from ONLINE_FULL_DESC. A NULL in any of these columns makes the
                                // cast throw.
                                Product prod = new Product 
                                {
                                    sku = (string)rdrproducts["sku"],
                                    name = (string)rdrproducts["ONLINE_NAME"],
                                    short_description = (string)rdrproducts["ONLINE_SHORT_DESC"],
                                    description = (string)rdrproducts["ONLINE_FULL_DESC"],
                                    price = Convert.ToDecimal((double)rdrproducts["PRICE"]),
                                    regular_price = Convert.ToDecimal((double)rdrproducts["PRICE"])
                                };

                                // Adding attributes to WooCommerce item
                                if (Convert.ToInt32(rdrproducts["ITEMTYPE"]) == 12 | Convert.ToInt32(rdrproducts["ITEMTYPE"]) == 22)
                                {
                                    // ITEMTYPE 12 or 22 makes a variable product; the single |
                                    // evaluates both comparisons but gives the same result as ||.
                                    // Any other ITEMTYPE makes a simple product.
                                    prod.type = "variable";


                                    // The store attributes are fetched again for every variable
                                    // product, and only the first page of 100 is requested.
                                    var attributes = await wc.Attribute.GetAll(new Dictionary<string, string> { { "page", "1" }, { "per_page", "100" } });

                                    // The first half gives one row per sub-category linked to the
                                    // item's matrix category, flagged 1 for variations. The second
                                    // half adds one row named Brand, flagged 0, when the item's
                                    // brand is not ALL or None.
                                    sql = @"Select sm.PLU, ssc.Description, '1' [UsedForVariations]
                                            from Stock_master sm , STOCK_CATEGORY sc , STOCK_CATEGORY_LINK scl , STOCK_SUB_CATEGORY ssc
                                            where sm.MATRIX_ITEM = sc.ROWID
                                            and sc.ROWID = scl.CATEGORY_ID
                                            and ssc.ROWID= scl.SUB_CATEGORY_ID
                                            and sm.PLU = @sku
            
                                            union all 

                                            select sm.PLU, 'Brand' as Description,  '0' [UsedForVariations]
											from stock_master sm , STOCK_BRAND sb
											where sm.BRAND = sb.ROWID
											and sm.PLU = @sku
                                            and sb.Description not in ('ALL', 'None')";

                                    // Collects one attribute line for each description that
                                    // matches a store attribute by exact name and has at least one
                                    // option.
                                    List<ProductAttributeLine> newattributelist = new List<ProductAttributeLine>();

                                    // i counts matched descriptions and picks the CATEGORY_ column
                                    // for the options. Example: rows Colour, Size and Brand that
                                    // all match read CATEGORY_1, CATEGORY_2 and CATEGORY_3; if
                                    // Colour had no store attribute, Size would read CATEGORY_1
                                    // and Brand CATEGORY_2.
                                    int i = 1;
                                    using (SqlCommand cmd2 = new SqlCommand(sql, cnn))
                                    {
                                        cmd2.Parameters.AddWithValue("@sku", (string)rdrproducts["SKU"]);

                                        using (SqlDataReader rdrattr = cmd2.ExecuteReader())
                                        {


                                            while (rdrattr.Read())
                                            {
                                                

                                                // A description with no store attribute of the same
                                                // name is skipped and does not move i on.
                                                if (attributes.Any(sr => sr.name == (string)rdrattr["Description"]))
                                                {
                                                    // .Value throws if the matched attribute has no id;
                                                    // that exception is not caught here and ends the
                                                    // run.
                                                    int? attributeId = attributes.Find(c => c.name == (string)rdrattr["Description"]).id.Value;

                                                    if (attributeId != null)
                                                    {
                                                        // Only i is put into the text, and it is always a
                                                        // counter, so just the column name changes.
                                                        sql = @"Select PLU , DESCRIPTION , CATEGORY_" + i.ToString() + @" as Category
                                                            from STOCK_MASTER
                                                            where (ITEM_TYPE = 13 or (ITEM_TYPE = 1 and isnull(PARENT_PLU,'')<> ''))
                                                            and CATEGORY_" + i.ToString() + @" is not null
                                                            and isnull(CATEGORY_" + i.ToString() + @",'') <> ''
                                                            and isnull(ONLINE_STORE,0)  =1
                                                            and PARENT_PLU = @sku";
   
                                                        // Options are the values of the chosen column on
                                                        // items whose PARENT_PLU is this sku, that are
                                                        // online and have a non-empty value there. Such
                                                        // child items are ITEM_TYPE 13, or ITEM_TYPE 1 with
                                                        // a parent PLU. Values are kept in the order they
                                                        // are read.
                                                        List<string> categoryList = new List<string>();

                                                        using (SqlCommand cmd3 = new SqlCommand(sql, cnn))
                                                        {
                                                            cmd3.Parameters.AddWithValue("@sku", (string)rdrproducts["SKU"]);

                                                            using (var reader = cmd3.ExecuteReader())
                                                            {
                                                                while (reader.Read())
                                                                {
                                                                    categoryList.Add((string)reader["Category"]);
                                                                }
                                                            }
                                                        }

                                                        // A description whose column is empty on every child
                                                        // gives no attribute line, though i still moves on
                                                        // for it.
                                                        if (categoryList.Count > 0)
                                                        {
                                                            // UsedForVariations is the text '1' or '0' from the
                                                            // query. It is turned into 1 or 0 and then into true
                                                            // or false, so sub-category lines drive variations
                                                            // and the Brand line is only shown.
                                                            ProductAttributeLine unique = new ProductAttributeLine { id = attributeId, name = (string)rdrattr["Description"], variation = Convert.ToBoolean(Convert.ToInt32(rdrattr["UsedForVariations"])), options = categoryList, visible = true };

                                                            newattributelist.Add(unique);
                                                        }


                                                    }
                                                    i++;
                                                }

                                                // The same list is assigned after every attribute
                                                // row, so it ends up with all lines; with no
                                                // attribute rows at all, prod.attributes is never
                                                // set.
                                                prod.attributes = newattributelist;
                                            }
                                        }
                                    }

                                }
                                else
                                {
                                    prod.type = "simple";
                                }

                                // PROMOTION only sets the on-sale flag; sale_price is sent from
                                // PROMOPRICE in both branches.
                                if (Convert.ToInt32(rdrproducts["PROMOTION"]) == 1)
                                {
                                    prod.on_sale = true;
                                    prod.sale_price = Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]);
                                }
                                else
                                {
                                    prod.on_sale = false;
                                    prod.sale_price = Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]);

                                }

                                // The stock is rounded with Convert.ToInt32, which rounds halves
                                // to even. For example, 2.5 becomes 2 and 0.4 becomes 0, and both
                                // are then sent as quantity 0 and out of stock. manage_stock is set
                                // later.
                                if (Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]) > 0)
                                {
                                    // Example: 7.6 units round to 8 and are sent as 8 in stock.
                                    prod.stock_quantity = Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]);
                                    prod.in_stock = true;
                                }
                                else
                                {
                                    prod.stock_quantity = 0;
                                    prod.in_stock = false;
                                }

                                // The weight is only sent when it is not zero, so 0.4 is sent as
                                // 0.4.
                                if ((decimal)rdrproducts["Weight"] != 0)
                                {
                                    // The column must hold a decimal for these casts; a NULL
                                    // throws and ends the run.
                                    prod.weight = (decimal)rdrproducts["Weight"];
                                }


                                // Sizes are sent as the columns' plain text in the current
                                // culture, so 12.5 is sent as 12.5; the variation branch formats
                                // them to three decimals instead.
                                ProductDimension prodim = new ProductDimension { length = Convert.ToString(rdrproducts["Length"]), height = Convert.ToString(rdrproducts["Height"]), width = Convert.ToString(rdrproducts["Width"]) };
                                prod.dimensions = prodim;

                                // A NULL column gives an empty string here, since DBNull converts
                                // to empty text.
                                prod.external_url = Convert.ToString(rdrproducts["ONLINE_SUPPLIER_VIDEO_URL"]);


                                // Pictures are saved under the working folder in a sub-folder
                                // named ValvirelWebImage, which is created below when missing.
                                string image_path = Directory.GetCurrentDirectory();


                                // Reads the pictures of the product and of every child item, in
                                // descending ITEM_TYPE order. FileName is the PLU with each space
                                // turned into 20, and ext is .png for the TdxPNGImage type, else
                                // .jpg; for example, PLU AB 12 stored as PNG gives AB2012.png.
                                sql = @"select rtrim(sp.PLU) PLU, sp.PICTURE, replace(sp.PLU,' ','20') FileName, [ext] = case sp.MIMETYPE when 'TdxPNGImage' then '.png' else '.jpg' end
                                        from STOCK_MASTER sm,  STOCK_PICS sp
                                        where sm.plu = sp.PLU
                                        and (sm.PARENT_PLU  = @sku or sm.PLU = @sku) Order by ITEM_TYPE desc";

                                using (SqlCommand cmd3 = new SqlCommand(sql, cnn))
                                {
                                    cmd3.Parameters.AddWithValue("@sku", (string)rdrproducts["SKU"]);

                                using (var rdrpic = cmd3.ExecuteReader())
                                {
                                    List<ProductImage> images = new List<ProductImage>();
                                    {

                                        // A missing ImageUploadUrl setting makes ToString throw
                                        // outside any try, which ends the run. The value is put in
                                        // front of the file name to form the address the store
                                        // fetches each picture from.
                                        string uploadpath = System.Configuration.ConfigurationManager.AppSettings["ImageUploadUrl"].ToString();

                                        // The folder is checked, and created if needed, for every
                                        // product before any picture is read.
                                        bool exists = System.IO.Directory.Exists(image_path + WebImageFolder);

                                        if (!exists)
                                            System.IO.Directory.CreateDirectory(image_path + WebImageFolder);

                                        if (rdrpic.HasRows)
                                        {

                                            // Every picture row goes through two stages, each in
                                            // its own try: writing and uploading the file, then
                                            // adding image entries. A failure in either stage is
                                            // logged and the next picture is read.
                                            while (rdrpic.Read())
                                            {
                                                try
                                                {

                                                   
                                                        // The bytes are placed in the shared base64String
                                                        // field just before Base64ToImage is called with no
                                                        // arguments. That call's result is saved under the
                                                        // file name, and the same path is then uploaded.
                                                        base64String = Convert.ToBase64String((byte[])rdrpic["PICTURE"]);

                                                        Base64ToImage().Save(image_path + WebImageFolder + (string)rdrpic["FileName"] + (string)rdrpic["EXT"]);
                                                        UploadImageToFtp(Directory.GetCurrentDirectory() + WebImageFolder + (string)rdrpic["FileName"] + (string)rdrpic["EXT"]);

                                                    


                                                }
                                                catch (Exception e3)
                                                {
                                                    // A failed save or upload is only logged, and the
                                                    // image entry built below still points at the upload
                                                    // address.
                                                    OutToLog(e3.Message.ToString());
                                                }


                                                // Starts as one entry whose id is prod.id, so for a
                                                // product not in the store the check below finds a
                                                // match.
                                                System.Collections.Generic.List<ProductImage> newImageList = new List<ProductImage>() { new ProductImage { id = prod.id } };

                                                // This takes the images of the store product whose
                                                // sku equals the picture's PLU. If no such product
                                                // exists, the list built on the line above stays.
                                                newImageList = products.Find(c => c.sku == (string)rdrpic["PLU"])?.images ?? newImageList;

                                                int? imageId;

                                                // s is declared inside the picture loop, so it is 0
                                                // at the start of each picture row; positions only
                                                // grow within the foreach below.
                                                int s = 0;

                                                try
                                                {
                                                    // prod.id is never assigned before this point, so it
                                                    // is null. The branch runs for a product new to the
                                                    // store, whose list is the one built above; the
                                                    // images of a store product stay as they are.
                                                    if (newImageList.Any(sr => sr.id == prod.id))
                                                    {
                                                        // Exists looks for an image whose alt equals this
                                                        // picture's PLU. The one-entry list built above has
                                                        // no alt, so for a new product this is false and the
                                                        // else branch runs.
                                                        if (newImageList.Exists(c => c.alt == (string)rdrpic["PLU"]))
                                                        {
                                                            // Adds one entry per listed image, each with that
                                                            // image's id and this picture's address and alt, at
                                                            // positions 0, 1, 2 and so on.
                                                            foreach (var item in newImageList)
                                                            {
                                                                // This can be null
                                                                imageId = item.id;
                                                                images.Add(new ProductImage() { id = imageId, name = prod.name, src = System.Convert.ToString(uploadpath) + (string)rdrpic["FileName"] + (string)rdrpic["EXT"], alt = (string)rdrpic["PLU"], position = s, date_modified = DateTime.Now, date_modified_gmt = DateTime.UtcNow});
                                                                // images is the same list object every time, so
                                                                // later additions also reach prod.images.
                                                                prod.images = images;
                                                                s++;
                                                            }
                                                        }
                                                        else
                                                        {
                                                            // Adds a new image without an id, and the store is
                                                            // given its address to fetch. Pictures of the
                                                            // product and its children pile up in images, one
                                                            // per picture row.
                                                            images.Add(new ProductImage() { name = prod.name, src = System.Convert.ToString(uploadpath) + (string)rdrpic["FileName"] + (string)rdrpic["EXT"], alt = (string)rdrpic["PLU"], position = s, date_created = DateTime.Now, date_created_gmt = DateTime.UtcNow});
                                                            prod.images = images;
                                                            s++;
                                                        }
                                                    }
                                                    else
                                                    {
                                                        // Nothing is added for this picture in this case.
                                                        imageId = 0;
                                                    }
                                                }
                                                catch (Exception e2)
                                                {

                                                    // Only the stack trace is logged here, not the
                                                    // message.
                                                    OutToLog(e2.StackTrace.ToString());

                                                }


                                            }

                                        }


                                    }
                                }
                                }



                                // OnlineStore 1 publishes the product; any other value sends it as
                                // pending.
                                if ((int)rdrproducts["OnlineStore"] == 1)
                                {
                                    prod.status = "publish";
                                }
                                else
                                {
                                    prod.status = "pending";
                                }


                                prod.manage_stock = true;

                                // Local time and UTC are both taken from the clock at the moment
                                // the product is built.
                                prod.date_modified = DateTime.Now;
                                prod.date_modified_gmt = DateTime.UtcNow;



                                try
                                {
                                    // The category is matched on product_type by exact name. With
                                    // no match, or if any error occurs, the product goes to
                                    // "Uncategorised". If that category does not exist either, the
                                    // product is sent with no category.
                                    if (categories.Exists(c => c.name == (string)rdrproducts["product_type"]))
                                    {
                                        int cat = categories.Find(c => c.name == (string)rdrproducts["product_type"]).id.Value;



                                        prod.categories = new System.Collections.Generic.List<WooCommerceNET.WooCommerce.v2.ProductCategoryLine>() { new WooCommerceNET.WooCommerce.v2.ProductCategoryLine { id = cat } };

                                    }
                                    else
                                    {
                                        int cat = categories.Find(c => c.name == "Uncategorised").id.Value;

                                        prod.categories = new System.Collections.Generic.List<WooCommerceNET.WooCommerce.v2.ProductCategoryLine>() { new WooCommerceNET.WooCommerce.v2.ProductCategoryLine { id = cat } };
                                    }





                                }
                                catch (Exception e4)
                                {
                                    // The null-safe lookup cannot throw again here. With no
                                    // Uncategorised category, prod.categories keeps whatever it
                                    // had, which may be nothing.
                                    int? cat = categories.Find(c => c.name == "Uncategorised")?.id;

                                    if (cat != null)
                                        prod.categories = new System.Collections.Generic.List<WooCommerceNET.WooCommerce.v2.ProductCategoryLine>() { new WooCommerceNET.WooCommerce.v2.ProductCategoryLine { id = cat } };


                                    // prod.id has not been set yet at this point, so the message
                                    // shows an empty id.
                                    label5.Text = "Progress: Cannot find " + (string)rdrproducts["product_type"] + " for item " + prod.id + " so we adding it to the Uncategorised category...";
                                    OutToLog(e4.Message.ToString());
                                }

                                

                                // Example: a sku found in the store gives that product's id for
                                // the update. A sku not found gives 0, which is never used,
                                // because that case is added instead.
                                int id = products.Find(c => c.sku == (string)rdrproducts["sku"])?.id ?? 0;


                                // Matching is by exact sku against the products loaded at the
                                // start.
                                if (!products.Exists(c => c.sku == (string)rdrproducts["sku"]))
                                {


                                    try
                                    {
                                        // On success prod is replaced by the store's copy, so the
                                        // progress text shows the new id; on failure only the
                                        // message is logged.
                                        prod = await wc.Product.Add(prod);
                                        label5.Text = "Progress: Adding new item " + prod.id + " " + prod.name;
                                        // Added products are written only to the text log; no
                                        // WOO_COMMERCE_LOG row is made for them.
                                        OutToLog("Adding new item " + prod.id);
                                    }


                                    catch (Exception ex)
                                    {
                                        
                                        OutToLog("There was an exception : " + ex.Message.ToString());
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        // If the update throws, prod keeps the local values, the
                                        // error is logged, and both the log-table row and the
                                        // already-exists message below are still written.
                                        prod = await wc.Product.Update(id, prod);
                                        label5.Text = "Progress: Updating item " + prod.id + " " + prod.name;
                                        OutToLog("Updating item " + prod.id + " " + prod.name);
                                    }

                                    catch (Exception ex)
                                    {
                                        
                                        OutToLog("There was an exception : " + ex.Message.ToString());
                                    }

                                    // Price, promo price, flag and stock go in as parameters, so the
                                    // culture's decimal separator does not matter.
                                    sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) "
                                        + "values(@plu, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                                    // Each log row uses its own short-lived connection, which is
                                    // disposed right after the insert.
                                    using (SqlConnection cnn2 = SqlConnect())
                                    using (SqlCommand cmd2 = new SqlCommand(sql, cnn2))
                                    {
                                        cmd2.Parameters.AddWithValue("@plu", (string)rdrproducts["sku"]);
                                        // SellingPrice and SOH go in as the raw doubles, so 2.5
                                        // units are logged as 2.5 even though the store was sent
                                        // 2; PromoPrice is first made a decimal.
                                        cmd2.Parameters.AddWithValue("@SellingPrice", (double)rdrproducts["PRICE"]);
                                        cmd2.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
                                        cmd2.Parameters.AddWithValue("@OnPromo", (int)rdrproducts["PROMOTION"]);
                                        cmd2.Parameters.AddWithValue("@SOH", (double)rdrproducts["StockOnHandUnits"]);
                                        cmd2.ExecuteNonQuery();
                                    }


                                    // This message is written after every update attempt, whatever
                                    // its result.
                                    OutToLog(prod.sku + " " + prod.name + " item code already exists...");
                                }

                                

                            }
                            else
                            {
                                // Id is a text column parsed as a number; for example, '8934'
                                // becomes 8934. Text that is not a number throws outside any try
                                // and ends the run. No name is set on the variation.
                                Variation prod = new Variation
                                {
                                    id = Convert.ToInt32((string)rdrproducts["Id"]),
                                    sku = (string)rdrproducts["sku"],
                                    price = Convert.ToDecimal((double)rdrproducts["PRICE"]),
                                    description = (string)rdrproducts["ONLINE_FULL_DESC"],
                                    regular_price = Convert.ToDecimal((double)rdrproducts["PRICE"])
                                };

                                // Same sale rules as the product branch.
                                if ((int)rdrproducts["PROMOTION"] == 1)
                                {
                                    prod.on_sale = true;
                                    prod.sale_price = Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]);
                                }
                                else
                                {
                                    prod.on_sale = false;
                                    prod.sale_price = Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]);

                                }

                                // Same rounding as the product branch: for example, 0.4 units are
                                // sent as 0 and out of stock.
                                if (Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]) > 0)
                                {
                                    prod.stock_quantity = Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]);
                                    prod.in_stock = true;
                                }
                                else
                                {
                                    prod.stock_quantity = 0;
                                    prod.in_stock = false;
                                }

                                if ((decimal)rdrproducts["Weight"] != 0)
                                {
                                    prod.weight = (decimal)rdrproducts["Weight"];
                                }



                                // Each size is written with three decimals and group separators in
                                // the current culture; in an English culture 12.5 becomes 12.500
                                // and 1234.5 becomes 1,234.500.
                                VariationDimension prodim = new VariationDimension { length = string.Format("{0:#,0.000}", rdrproducts["Length"]), height = string.Format("{0:#,0.000}", rdrproducts["Height"]), width = string.Format("{0:#,0.000}", rdrproducts["Width"]) };

                                prod.dimensions = prodim;


                                string image_path = Directory.GetCurrentDirectory();


                                // Only pictures stored for the variation's own PLU are read.
                                sql = @"select rtrim(sp.PLU) PLU, sp.PICTURE,  replace(sp.PLU,' ','20') FileName, [ext] = case sp.MIMETYPE when 'TdxPNGImage' then '.png' else '.jpg' end
                                        from STOCK_MASTER sm,  STOCK_PICS sp
                                        where sm.plu = sp.PLU
                                        and (sm.PLU  = @sku) Order by sm.PLU";

                                using (SqlCommand cmd3 = new SqlCommand(sql, cnn))
                                {
                                    cmd3.Parameters.AddWithValue("@sku", (string)rdrproducts["SKU"]);

                                using (var rdrpic = cmd3.ExecuteReader())
                                {
                                    string uploadpath = System.Configuration.ConfigurationManager.AppSettings["ImageUploadUrl"].ToString();

                                    bool exists = System.IO.Directory.Exists(image_path + WebImageFolder);

                                    if (!exists)
                                        System.IO.Directory.CreateDirectory(image_path + WebImageFolder);

                                    // For every picture row, all variations of the parent are
                                    // fetched from the store, so a variation with three pictures
                                    // makes three such requests, and the last picture read sets
                                    // the image.
                                    while (rdrpic.Read())
                                    {
                                        try
                                        {

                                            

                                               
                                                    base64String = Convert.ToBase64String((byte[])rdrpic["PICTURE"]);

                                                    Base64ToImage().Save(image_path + WebImageFolder + (string)rdrpic["FileName"] + (string)rdrpic["EXT"]);
                                                    UploadImageToFtp(Directory.GetCurrentDirectory() + WebImageFolder + (string)rdrpic["FileName"] + (string)rdrpic["EXT"]);

                                                
                                            


                                        }
                                        catch (Exception e3)
                                        {
                                            OutToLog(e3.Message.ToString());
                                        }

                                        List<Variation> image_list = new List<Variation>();
                                        // ParentID is passed as read from the row. It is also cast
                                        // to int further down, so the column must be an int.
                                        image_list = await wc.Product.Variations.GetAll(rdrproducts["ParentID"]);

                                        // If the store has no variation with this id under the
                                        // parent, no image is set and the update goes out without
                                        // one.
                                        if (image_list.Any(sr => sr.id == prod.id))
                                        {
                                            var exist_item = image_list.Find(c => c.id == prod.id);

                                            // The id reused here is this variation's own image id,
                                            // while the address check below looks across every
                                            // variation of the parent.
                                            int? existing_imgid = exist_item.image.id;

                                            // This compares the stored src with the upload URL of
                                            // this picture, so a picture sent before keeps its
                                            // image id. Otherwise a new image entry without an id
                                            // is sent.
                                            if (image_list.Exists(c => c.image.src == System.Convert.ToString(uploadpath) + (string)rdrpic["FileName"] + (string)rdrpic["EXT"]))
                                            {
                                                prod.image = new WooCommerceNET.WooCommerce.v2.VariationImage() { id = existing_imgid, src = System.Convert.ToString(uploadpath) + (string)rdrpic["FileName"] + (string)rdrpic["EXT"], alt = (string)rdrpic["PLU"], name = (string)rdrproducts["ONLINE_NAME"], date_modified = DateTime.Now, date_modified_gmt = DateTime.UtcNow };
                                            }
                                            else
                                            {
                                                prod.image = new WooCommerceNET.WooCommerce.v2.VariationImage() { src = System.Convert.ToString(uploadpath) + (string)rdrpic["FileName"] + (string)rdrpic["EXT"], alt = (string)rdrpic["PLU"], name = (string)rdrproducts["ONLINE_NAME"], date_created = DateTime.Now, date_created_gmt = DateTime.UtcNow };
                                            }
                                            // The preview shows the address that was sent, which
                                            // is the upload location, not the local file.
                                            pictureBox2.ImageLocation = prod.image.src.ToString();
                                          
                                        }
                                    }
                                }
                                }



                                // Variations are shown or hidden with visible, where products use
                                // publish or pending.
                                if ((int)rdrproducts["OnlineStore"] == 1)
                                {
                                   prod.visible = true;
                                }
                                else
                                {
                                   prod.visible = false;
                                }



                                // Only local time is set here; no GMT field is set for variations.
                                prod.manage_stock = true;
                                prod.date_modified = DateTime.Now;

                                try
                                {
                                // The variation id is read again from the id column, and the row's
                                // ParentID is given as the owning product. A failed call is logged
                                // with that id and the loop goes on.
                                await wc.Product.Variations.Update(Convert.ToInt32((string)rdrproducts["id"]),prod, (int)rdrproducts["ParentID"]);
                                label5.Text = "Progress: Updating item variant for " + (int)rdrproducts["ParentID"] + " " + (string)rdrproducts["ONLINE_NAME"];
                                OutToLog("Updating item variant for " + (int)rdrproducts["ParentID"]  +  " " + (string)rdrproducts["ONLINE_NAME"]);
                                }catch (Exception ex)
                                {
                                    OutToLog("There was an exception on id " + (string)rdrproducts["id"] + ": {"  +ex.Message.ToString() +"}");
                                }



                                // Unlike products, every variation row gets a log row, whether or
                                // not the update worked.
                                sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) "
                                        + "values(@plu, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";

                                using (SqlConnection cnn2 = SqlConnect())
                                using (SqlCommand cmd2 = new SqlCommand(sql, cnn2))
                                {
                                    cmd2.Parameters.AddWithValue("@plu", (string)rdrproducts["sku"]);
                                    cmd2.Parameters.AddWithValue("@SellingPrice", (double)rdrproducts["PRICE"]);
                                    cmd2.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
                                    cmd2.Parameters.AddWithValue("@OnPromo", (int)rdrproducts["PROMOTION"]);
                                    cmd2.Parameters.AddWithValue("@SOH", (double)rdrproducts["StockOnHandUnits"]);
                                    cmd2.ExecuteNonQuery();
                                }
                            }//Web_itemType variable


                        }//reader



                    }//Commande Read
                    }


                    // Runs only after the reader loop ends without an uncaught exception. With no
                    // WHERE clause, every row of WOO_COMMERCE is stamped with the server's current
                    // time.
                    sql = @"UPDATE WOO_COMMERCE 
SET LAST_WOO_SYNC = GETDATE()";

                    using (SqlConnection cnn1 = SqlConnect())

                    using (SqlCommand cmd1 = new SqlCommand(sql ,cnn1))
                    {
                        cmd1.ExecuteNonQuery();
                    }

                }//cnn

            }//Code          
        
    }
}
