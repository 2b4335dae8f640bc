using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Data.SqlClient;
using WooCommerceNET;
using System.Collections.Generic;
using WooCommerceNET.WooCommerce.v2;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Net.Http;
using System.Configuration;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {

        /// <summary>
        /// URL, CK and CS go unchanged, with the AuthorizedHeader member, into MyRestAPI, and every
        /// shop call below goes through the WCObject built on it. Failures when adding a single
        /// product, picture or variation are logged and the loop moves on; an exception outside
        /// those try blocks, such as a failed cast on a database column, faults the returned task
        /// and ends the run.
        /// </summary>
        private async Task AddProducts(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);

            WCObject wc = new WCObject(rest);

            List<Product> products = new List<Product>();


            // SqlConn1 and SqlConn2 serve the attribute and variant readers that run while the
            // product reader is still open on SqlConn, so each nested reader has a connection of
            // its own.
            SqlConnection SqlConn1 = SqlConnect();
            SqlConnection SqlConn2 = SqlConnect();

            int pageNumber = 1;
            // The page number is kept as text because the query dictionary passed to GetAll takes
            // string values.
            string page = pageNumber.ToString();

            // Shop products are fetched 100 per page from page 1, and the loop below stops at the
            // first empty page. With 230 products, pages 1 to 3 return 100, 100 and 30 items and
            // page 4 returns none, so four requests are made.
            List<Product> getProducts = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
            // allwooproducts holds the shop's products as they stood before this run; the SKU
            // check before each Add looks in this list.
            List<Product> allwooproducts = new List<Product>();

            while (getProducts.Count > 0)
            {
                allwooproducts.AddRange(getProducts);
                // The page number moves on only after the current page has been kept, so no page
                // is read twice or skipped.
                pageNumber++;
                page = pageNumber.ToString();
                getProducts = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
            }

            // The category listing reuses pageNumber, so it is reset to 1 first; without this the
            // first category request would ask for the page after the last product page.
            pageNumber = 1;
            List<ProductCategory> allwooproductcategories = new List<ProductCategory>();
            string page1 = pageNumber.ToString();
            // Categories are collected the same way, 100 per page until an empty page; their names
            // are compared later with each row's product_type.
            List<ProductCategory> getCategories = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page1 }, { "per_page", "100" } });

            while (getCategories.Count > 0)
            {
                allwooproductcategories.AddRange(getCategories);
                pageNumber++;
                page1 = pageNumber.ToString();
                getCategories = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page1 }, { "per_page", "100" } });
            }


            // SqlConn is the outer connection: it carries the main product reader, the picture
            // queries nested in it and, after the reopen below, the whole variation pass.
            using (SqlConnection SqlConn = SqlConnect())
            {
                //Get the products first

                sql = @"SELECT 
                    replace(ISNULL(STOCK_MASTER.[ONLINE_NAME], STOCK_MASTER.DESCRIPTION),'\','\\') as ONLINE_NAME,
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
                    isnull(cast(STOCK_MASTER.[ONLINE_WEIGHT] as decimal(7,3)),0.000) as Weight,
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
                    STOCK_MASTER.ONLINE_SUPPLIER_VIDEO_URL
					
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
                    and (ITEM_TYPE in (12,22, 8) or (ITEM_TYPE = 1 and isnull(PARENT_PLU ,'') not in (select PLU from STOCK_MASTER WITH (NOLOCK) where ITEM_TYPE = 22)))
                    and case when (STOCK_GROUP.PUBLISHED_ONLINE = 0 or STOCK_SUPER_GROUP.PUBLISHED_ONLINE = 0 or STOCK_DEPARTMENT.PUBLISHED_ONLINE = 0) then 0 else 1 end = 1
					and isnull(STOCK_MASTER.[ONLINE_STORE],0) = 1 
                    
                    group by
                    Item_Type,
                    STOCK_MASTER.[PLU],
                    STOCK_MASTER.[Barcode],
                    STOCK_MASTER.[SKU],
                    STOCK_MASTER.[Description] ,
                    STOCK_MASTER.[ALTERNATE_DESCRIPTION] ,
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
                    STOCK_MASTER.PRICE_9,STOCK_MASTER.VAT, z.ID, z.productid, z.ParentID,
                    STOCK_MASTER.ONLINE_NAME, STOCK_MASTER.DESCRIPTION, ONLINE_SHORT_DESC, ONLINE_FULL_DESC, SUPPLIER,  Date_Adjusted, PROMOTION,  STOCK_MASTER.ONLINE_SUPPLIER_VIDEO_URL

                    Order by STOCK_GROUP.DESCRIPTION,STOCK_MASTER.DESCRIPTION";

                // The query returns one row per eligible item: not obsolete, ONLINE_STORE set to
                // 1, ITEM_TYPE 12, 22 or 8, or ITEM_TYPE 1 when its PARENT_PLU is not a type-22
                // item, and with no PUBLISHED_ONLINE of 0 on its group, super group or department.
                // A NULL PUBLISHED_ONLINE counts as published, because NULL = 0 is not true and
                // the CASE falls to 1. Stock on hand is summed over the STOCK_CONSOLIDATION_MTD
                // rows of the stores whose ONLINE_SOH is 1, and backslashes in the name and
                // descriptions are doubled.
                using (SqlCommand cmdproducts = new SqlCommand(sql, SqlConn))
                {
                    // The lookups below use names such as "SKU", "ITEMTYPE" and "PRICE" while the
                    // query's aliases are sku, ItemType and Price; SqlDataReader falls back to a
                    // case-insensitive match when no exact one exists, so these still resolve.
                    using (SqlDataReader rdrproducts = cmdproducts.ExecuteReader())
                    {
                        while (rdrproducts.Read())
                        {
                            bool exists = true;

                            // The casts need the columns' SQL types to match: the string casts
                            // need non-NULL text, which ISNULL gives the name and both
                            // descriptions, and (double) needs PRICE to arrive as a float column,
                            // otherwise InvalidCastException is thrown. price and regular_price
                            // both take ACTIVE_PRICE as stored.
                            Product product = new Product()
                            {
                                name = (string)rdrproducts["ONLINE_NAME"],
                                sku = (string)rdrproducts["SKU"],
                                short_description = (string)rdrproducts["ONLINE_SHORT_DESC"],
                                description = (string)rdrproducts["ONLINE_FULL_DESC"],
                                price = Convert.ToDecimal((double)rdrproducts["PRICE"]),
                                regular_price = Convert.ToDecimal((double)rdrproducts["PRICE"])
                            };


                            // Items of ITEM_TYPE 12 or 22 become variable products with attribute
                            // lines; every other row the query lets through, type 8 or type 1, is
                            // sent as a simple product.
                            if ((Convert.ToInt32((int)rdrproducts["ITEMTYPE"]) == 12 | Convert.ToInt32((int)rdrproducts["ITEMTYPE"]) == 22))
                            {
                                // The shop's attributes are fetched again for every variable row,
                                // and only the first 50 are requested, so an attribute beyond that
                                // page is never matched by name below.
                                product.type = "variable";

                                //Find existing attributes

                                List<ProductAttribute> getAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>() { { "page", "1" }, { "per_page", "50" } });

                                //Find attributes linked to product

                                sql = @"Select sm.PLU, ssc.Description
                                            from Stock_master sm , STOCK_CATEGORY sc , STOCK_CATEGORY_LINK scl , STOCK_SUB_CATEGORY ssc
                                            where sm.MATRIX_ITEM = sc.ROWID
                                            and sc.ROWID = scl.CATEGORY_ID
                                            and ssc.ROWID= scl.SUB_CATEGORY_ID
                                            and sm.PLU = @PLU";

                                // attributes collects one line for each of the item's attribute
                                // rows that has a shop attribute of the same name and at least one
                                // variant value.
                                List<ProductAttributeLine> attributes = new List<ProductAttributeLine>();

                                // cats is the 1-based position of the current attribute row and
                                // picks the CATEGORY_n column the variants hold its values in. It
                                // moves on for every row, matched or not: with rows Size then
                                // Colour, Size reads CATEGORY_1 and Colour reads CATEGORY_2 even
                                // when Size has no shop attribute.
                                int cats = 1;

                                // This reader runs while rdrproducts is still open on SqlConn,
                                // which is why it uses SqlConn1.
                                using (SqlCommand cmdattr = new SqlCommand(sql, SqlConn1))
                                {
                                    cmdattr.Parameters.AddWithValue("@PLU", (string)rdrproducts["SKU"]);
                                    using (SqlDataReader rdrattr = cmdattr.ExecuteReader())
                                    {
                                        while (rdrattr.Read())
                                        {
                                            // Attribute rows are matched to shop attributes by
                                            // exact, case-sensitive name; a row with no match adds
                                            // nothing but still advances cats.
                                            int? attrid = getAttributes.Find(c => c.name == (string)rdrattr["Description"])?.id;
                                            if (attrid != null)
                                            {
                                                // Only the column number is put into the text, built
                                                // from the integer cats; the parent PLU goes in as a
                                                // parameter. Children count as variants when they
                                                // are ITEM_TYPE 13, or ITEM_TYPE 1 with a parent,
                                                // are flagged ONLINE_STORE and hold a non-empty
                                                // value in that column. Overwriting the shared sql
                                                // field does not touch commands already built, since
                                                // each SqlCommand keeps its own reference to its
                                                // text.
                                                sql = @"Select PLU , DESCRIPTION , CATEGORY_" + cats.ToString() + @" as Category
                                                from STOCK_MASTER
                                                where (ITEM_TYPE = 13 or (ITEM_TYPE = 1 and isnull(PARENT_PLU,'')<> ''))
                                                and CATEGORY_" + cats.ToString() + @" is not null
                                                and isnull(CATEGORY_" + cats.ToString() + @",'') <> ''
                                                and isnull(ONLINE_STORE,0)  =1
                                                and PARENT_PLU = @PARENT_PLU";

                                                // variants holds the raw column values, one per
                                                // child, so two children with the same value put
                                                // that option in the list twice.
                                                List<string> variants = new List<string>();

                                                // Nested a level deeper than rdrattr on SqlConn1,
                                                // this reader needs the third connection, SqlConn2.
                                                using (SqlCommand cmdvariant = new SqlCommand(sql, SqlConn2))
                                                {
                                                    cmdvariant.Parameters.AddWithValue("@PARENT_PLU", (string)rdrproducts["SKU"]);
                                                    using (SqlDataReader rdrvariant = cmdvariant.ExecuteReader())
                                                    {
                                                        while (rdrvariant.Read())
                                                        {
                                                            variants.Add((string)rdrvariant["Category"]);
                                                        }
                                                    }
                                                }

                                                // An attribute that no child holds a value for is
                                                // left off the product rather than sent with an
                                                // empty option list.
                                                if (variants.Count != 0)
                                                {
                                                    // variation = true marks the attribute as one the
                                                    // product's variations choose from; the children
                                                    // added in the second pass each select one of these
                                                    // options.
                                                    ProductAttributeLine variant = new ProductAttributeLine()
                                                    {
                                                        id = attrid,
                                                        name = (string)rdrattr["Description"],
                                                        variation = true,
                                                        options = variants,
                                                        visible = true
                                                    };

                                                    attributes.Add(variant);
                                                }

                                            }
                                            cats++;
                                        }

                                    }
                                    // Assigned after the attribute reader ends; a variable item
                                    // whose attribute rows all fail to match is sent with an empty
                                    // list.
                                    product.attributes = attributes;
                                }
                            }
                            else
                            {
                                // Simple products get no attribute lines.
                                product.type = "simple";
                            }

                            // The query's PromoPrice is PRICE_9 times one plus the VAT_TABLE rate
                            // that GLOBALS.VAT_RATE points at, over 100, when PROMOTION is 1, and
                            // ACTIVE_PRICE otherwise. So in the else branch sale_price equals the
                            // regular price.
                            if (Convert.ToInt32((int)rdrproducts["PROMOTION"]) == 1)
                            {
                                product.on_sale = true;
                                product.sale_price = Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]);
                            }
                            else
                            {
                                product.on_sale = false;
                                 product.sale_price = Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]);
                            }

                            // The query sums stock on hand across the stores flagged ONLINE_SOH. A
                            // zero or negative total is sent as a quantity of 0, out of stock.
                            if (Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]) > 0)
                            {
                                // Convert.ToInt32 rounds the summed double to the nearest whole
                                // number, halves going to the even one: 2.5 becomes 2, 3.5 becomes
                                // 4, and a total of 0.4 becomes 0 and lands in the out-of-stock
                                // branch.
                                product.stock_quantity = Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]);
                                product.in_stock = true;
                            }
                            else
                            {
                                product.stock_quantity = 0;
                                product.in_stock = false;
                            }

                            // Weight is cast to decimal(7,3) and defaults to 0.000 in the query,
                            // so this cast never meets NULL; a zero weight leaves product.weight
                            // unset instead of sending 0.
                            if(Convert.ToDecimal((decimal)rdrproducts["Weight"]) != 0)
                            {
                                product.weight = Convert.ToDecimal((decimal)rdrproducts["Weight"]);
                            }

                            // Dimensions are sent as text; a NULL column becomes an empty string,
                            // since Convert.ToString turns DBNull into String.Empty.
                            product.dimensions = new ProductDimension()
                            {
                                length = Convert.ToString(rdrproducts["Length"]),
                                height = Convert.ToString(rdrproducts["Height"]),
                                width = Convert.ToString(rdrproducts["Width"])
                            };

                            // external_url takes the supplier video URL column, and is an empty
                            // string when that column is NULL.
                            product.external_url = Convert.ToString(rdrproducts["ONLINE_SUPPLIER_VIDEO_URL"]);

                            // Pictures are written under the working directory's ValvirelWebImage
                            // subfolder, which is created below when missing.
                            string path = Directory.GetCurrentDirectory();

                            // Pictures of the item itself and of every child whose PARENT_PLU is
                            // this item are returned. FileName is the PLU with each space replaced
                            // by the characters 20, so a PLU of "AB 12" is stored as AB2012, and
                            // ext is .png when MIMETYPE is 'TdxPNGImage' and .jpg for anything
                            // else, NULL included.
                            sql = @"select sp.PLU, sp.PICTURE, replace(sp.PLU,' ','20') FileName, [ext] = case sp.MIMETYPE when 'TdxPNGImage' then '.png' else '.jpg' end
                                        from STOCK_MASTER sm,  STOCK_PICS sp
                                        where sm.plu = sp.PLU
                                        and (sm.PARENT_PLU  = @PLU or sm.PLU = @PLU)";

                            // This command runs on SqlConn while rdrproducts is still open on it,
                            // which SQL Server accepts only when the connection string enables
                            // multiple active result sets.
                            using (SqlCommand cmdimages = new SqlCommand(sql, SqlConn))
                            {
                                cmdimages.Parameters.AddWithValue("@PLU", (string)rdrproducts["SKU"]);
                                using (SqlDataReader rdrimages = cmdimages.ExecuteReader())
                                {
                                    List<ProductImage> productImages = new List<ProductImage>();
                                    
                                    // AppSettings returns null for a missing key, so
                                    // ImageUploadUrl must be configured or ToString throws here.
                                    // Its value is put directly in front of each file name to form
                                    // the image src, so it must end with its own separator.
                                    string sitepath = ConfigurationManager.AppSettings["ImageUploadUrl"].ToString();

                                    // WebImageFolder is joined to the working directory, and the
                                    // file name to it, by plain string concatenation, so the field
                                    // has to carry the path separators itself.
                                    bool folderExists = Directory.Exists(path + WebImageFolder);
                                    if (!folderExists)
                                        Directory.CreateDirectory(path + WebImageFolder);

                                    while (rdrimages.Read())
                                    {
                                        try
                                        {
                                            // The bytes go into the base64String field just before
                                            // Base64ToImage, which takes no argument, is called; a
                                            // NULL picture fails the byte[] cast and lands in the
                                            // catch.
                                            base64String = Convert.ToBase64String((byte[])rdrimages["PICTURE"]);
                                            Image productImage = Base64ToImage();

                                            // The file is written locally first, and the same full
                                            // path is handed to UploadImageToFtp; a failure while
                                            // decoding, saving or uploading is only logged.
                                            productImage.Save(path + WebImageFolder + (string)rdrimages["FileName"] + (string)rdrimages["EXT"]);
                                            UploadImageToFtp(System.IO.Directory.GetCurrentDirectory() + WebImageFolder + (string)rdrimages["FileName"] + (string)rdrimages["EXT"]);
                                        }
                                        catch(Exception ex)
                                        {
                                            OutToLog(ex.Message.ToString());
                                        }

                                        // The image entry is added whether or not the try
                                        // succeeded, so the product points at sitepath plus the
                                        // file name even when that file was not saved or uploaded.
                                        productImages.Add(
                                                new ProductImage()
                                                {
                                                    name = product.name,
                                                    src = Convert.ToString(sitepath) + (string)rdrimages["FileName"] + (string)rdrimages["EXT"],
                                                    alt = (string)rdrimages["PLU"],
                                                    position = 0,
                                                    date_modified = DateTime.Now,
                                                    date_modified_gmt = DateTime.UtcNow
                                                }
                                            );
                                        // The same list is reassigned on each pass; a product with
                                        // no picture rows keeps images unset.
                                        product.images = productImages;
                                    }
                                }
                            }

                            // With manage_stock set, the shop tracks the stock_quantity worked out
                            // above.
                            product.manage_stock = true;

                            // Creation dates are stamped from the local and UTC clocks when the
                            // object is built, not when the shop accepts it.
                            product.date_created = DateTime.Now;
                            product.date_created_gmt = DateTime.UtcNow;

                            try
                            {
                                // Categories are matched on product_type, which is the group's
                                // online description with its spaces collapsed and & encoded as
                                // &amp;. If that is NULL, the group description is used instead.
                                // Names that are not found fall back to the shop category named
                                // "Uncategorised".
                                if(allwooproductcategories.Exists(pc => pc.name == (string)rdrproducts["product_type"]))
                                {
                                    // Exists and Find apply the same exact-name test, so Find here
                                    // returns the first category carrying that name.
                                    int catid = allwooproductcategories.Find(c => c.name == (string)rdrproducts["product_type"]).id.Value;
                                    product.categories = new List<ProductCategoryLine>() { new ProductCategoryLine() { id = catid } };
                                }
                                else
                                {
                                    // If there is no "Uncategorised" category, Find returns null
                                    // and the member access throws, which sends control to the
                                    // catch.
                                    int catid = allwooproductcategories.Find(c => c.name == "Uncategorised").id.Value;
                                    product.categories = new List<ProductCategoryLine>() { new ProductCategoryLine() { id = catid } };
                                }
                                
                            }
                            catch (Exception ex)
                            {
                                // If no "Uncategorised" category exists either, the product is
                                // sent with no category.
                                int? catid = allwooproductcategories.Find(c => c.name == "Uncategorised")?.id;
                                if (catid != null)
                                    product.categories = new List<ProductCategoryLine>() { new ProductCategoryLine() { id = catid } };
                                // label5 only shows progress on the form; the exception text goes
                                // to the log on the next line.
                                label5.Text = "Progress: Cannot find " + (string)rdrproducts["product_type"] + " for item " + product.id + " so we adding it to the Uncategorised category...";
                                OutToLog(ex.Message.ToString());
                            }

                            // Products are only added, never updated: a row whose SKU exactly
                            // matches one in the shop is logged and skipped. The check uses the
                            // listing taken before this loop, and products added during the loop
                            // are not put into it.
                            if (!allwooproducts.Exists(p => p.sku == product.sku))
                            {
                                try
                                {
                                    // Add returns the product as the shop stored it, so product.id
                                    // holds the new shop id for the progress text; a rejected
                                    // request is logged and the loop goes on to the next row.
                                    product = await wc.Product.Add(product);
                                    label5.Text = "Progress: Adding new item..." + product.id;
                                    OutToLog("Adding new item..." + product.id);
                                }
                                catch (Exception ex)
                                {
                                    OutToLog("There was an exception : " + ex.Message.ToString());
                                }
                            }
                            else
                            {
                                label5.Text = "Progress: " + product.sku + " " + product.name + " item code already exists...";
                                OutToLog(product.sku + " " + product.name + " item code already exists...");
                            }
                        }
                    }
                    // Closing ends the first pass; SqlConn is still in scope inside its using
                    // block and is opened again below, which SqlConnection allows after Close.
                    SqlConn.Close();
                    SqlConn1.Close();
                    SqlConn2.Close();
                }

                // The connections are reopened for the variation pass, whose readers all run on
                // SqlConn.
                SqlConn.Open();
                SqlConn1.Open();
                SqlConn2.Open();

                pageNumber = 1;

                page = pageNumber.ToString();
                // The shop's products are fetched again so parents added in the first pass appear
                // with their ids. allwooproducts is cleared before the new pages are added, so the
                // new listing replaces the old one instead of being appended to it.
                getProducts = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
                allwooproducts.Clear();

                while (getProducts.Count > 0)
                {
                    allwooproducts.AddRange(getProducts);
                    pageNumber++;
                    page = pageNumber.ToString();
                    getProducts = await wc.Product.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
                }

                pageNumber = 1;
                page = pageNumber.ToString();

                // Only the first 100 shop attributes are fetched; variation attributes are matched
                // against these by name.
                List<ProductAttribute> getVariations = await wc.Attribute.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });

                // The query selects child items: ITEM_TYPE 13, or ITEM_TYPE 1 with a PARENT_PLU
                // whose parent is flagged ONLINE_STORE. AND binds tighter than OR in that WHERE
                // clause, so the parent check applies only to the ITEM_TYPE 1 branch. Each child
                // also needs a CATEGORY_1 value and its own ONLINE_STORE flag, and its stock is
                // summed over the ONLINE_SOH stores as in the first pass.
                sql = @"Select STOCK_MASTER.PLU , DESCRIPTION , CATEGORY_1, CATEGORY_2 , CATEGORY_3 , PARENT_PLU,
					replace(ISNULL([ONLINE_NAME],DESCRIPTION),'\','\\') as ONLINE_NAME,
                    replace(ISNULL(ONLINE_SHORT_DESC,''), '\','\\') ONLINE_SHORT_DESC,
                    replace(ISNULL([ONLINE_FULL_DESC],''),'\','\\') as ONLINE_FULL_DESC,
                    isnull((Select Description from STOCK_BRAND zz WITH (NOLOCK) where Brand = zz.ROWID),'') as Brand,
                    isnull((Select Name from SUPPLIERS zz WITH (NOLOCK) where SUPPLIER = zz.ACC_NO),'') as Supplier,
					 barcode ,
                    ITEM_TYPE ItemType,
                    sum(STOCK_ON_HAND_UNITS) as [StockOnHandUnits]  ,
                       isnull(cast(STOCK_MASTER.[ONLINE_WEIGHT] as decimal(7,3)),0.000) as Weight,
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
					PRICE_11 * (Select 1 + (az.VAT_RATE/100) from VAT_TABLE az WITH (NOLOCK), GLOBALS bz WITH (NOLOCK) where az.ROWID = bz.VAT_RATE) Price_11
                    from STOCK_MASTER WITH (NOLOCK) ,   STOCK_CONSOLIDATION_MTD WITH (NOLOCK)
                    where (ITEM_TYPE = 13 or (ITEM_TYPE = 1 and isnull(PARENT_PLU,'')<> '') and ((Select isnull(ONLINE_STORE,0) from STOCK_MASTER z where z.PLU = STOCK_MASTER.PARENT_PLU) = 1))
                    and isnull(CATEGORY_1,'') <> ''
					and isnull(STOCK_MASTER.[ONLINE_STORE],0) = 1 
					and STOCK_MASTER.PLU = STOCK_CONSOLIDATION_MTD.PLU
					and STORE_ID in (select STORE_ID from STORES WITH (NOLOCK) WHERE ISNULL(ONLINE_SOH,0) = 1)

					group by Item_Type,STOCK_MASTER.[PLU],[Barcode],[SKU],DESCRIPTION,SUPPLIER,[COST_PRICE] ,[LAST_COST] ,[ACTIVE_PRICE_EXCL] ,[ACTIVE_PRICE] ,PRICE_1,PRICE_2,
					PRICE_3,PRICE_4,PRICE_5,PRICE_6,PRICE_7,PRICE_9,PRICE_10,PRICE_11,[ONLINE_STORE],[ONLINE_NAME],[ONLINE_SHORT_DESC],[ONLINE_FULL_DESC],[ONLINE_WEIGHT] ,[ONLINE_LENGTH],
                    [ONLINE_WIDTH],[ONLINE_HEIGHT],Brand ,PARENT_PLU,CATEGORY_1,CATEGORY_2, CATEGORY_3, CATEGORY_4,PROMOTION
					ORDER BY DESCRIPTION";

                using (SqlCommand cmdattrib = new SqlCommand(sql, SqlConn))
                {
                    using (SqlDataReader rdrattrib = cmdattrib.ExecuteReader())
                    {
                        while (rdrattrib.Read())
                        {
                            // pid is the shop id of the product whose SKU equals this child's
                            // PARENT_PLU; it stays null when no such product is in the listing.
                            int? pid = allwooproducts.Find(c => c.sku == (string)rdrattrib["parent_plu"])?.id;
                            // A child is posted only when its own PLU is not already a SKU in the
                            // product listing and its parent was found; otherwise the row is
                            // skipped without logging.
                            if (!allwooproducts.Exists(p => p.sku == (string)rdrattrib["PLU"]))
                            {
                                if (pid != null)
                                {
                                    sql = @"Select sm.PLU, ssc.Description
                                from Stock_master sm , STOCK_CATEGORY sc , STOCK_CATEGORY_LINK scl , STOCK_SUB_CATEGORY ssc
                                where sm.MATRIX_ITEM = sc.ROWID
                                and sc.ROWID = scl.CATEGORY_ID
                                and ssc.ROWID= scl.SUB_CATEGORY_ID
                                and sm.PLU = @PARENT_PLU Order by [Order]";

                                    // The parent's attribute rows come back in [Order] order, and
                                    // the loop below pairs the first with CATEGORY_1 and the
                                    // second with CATEGORY_2. This reader also runs on SqlConn
                                    // while rdrattrib is open.
                                    SqlCommand cmdattrib1 = new SqlCommand(sql, SqlConn);
                                    cmdattrib1.Parameters.AddWithValue("@PARENT_PLU", (string)rdrattrib["parent_plu"]);
                                    SqlDataReader rdrattrib1 = cmdattrib1.ExecuteReader();

                                    Variation variation = new Variation();
                                    var attributes = new List<VariationAttribute>();
                                    // Only i = 1 and 2 run, so a variation carries at most two
                                    // attributes. With parent attribute rows Size then Colour and
                                    // a child whose CATEGORY_1 is L and CATEGORY_2 is Red, the
                                    // child is sent as Size L, Colour Red.
                                    for (int i = 1; i < 3; i++)
                                    {
                                        bool hasRow = rdrattrib1.Read();

                                        // A NULL category leaves that attribute off, but its row
                                        // has still been read, so the next index pairs with the
                                        // next attribute row. A parent with fewer attribute rows
                                        // than categories leaves the rest off.
                                        if (hasRow && rdrattrib["category_" + i.ToString()] != DBNull.Value)
                                        {
                                            VariationAttribute variant = new VariationAttribute();

                                            // The attribute id comes from the shop attribute whose
                                            // name equals the parent's attribute row; a name
                                            // missing from the fetched shop attributes drops that
                                            // attribute from the variation.
                                            int? vid = getVariations.Find(c => c.name == (string)rdrattrib1["Description"])?.id;

                                            if (vid != null)
                                            {
                                                variant.id = vid;
                                                // The option is the child's own CATEGORY_i value; in
                                                // the first pass the parent's option lists were
                                                // built from the same CATEGORY_n columns of its
                                                // children.
                                                variant.option = (string)rdrattrib["category_" + i.ToString()];
                                                attributes.Add(variant);
                                            }
                                        }

                                    }

                                    variation.attributes = attributes;
                                    variation.sku = (string)rdrattrib["plu"];
                                    // The variation takes the child's ACTIVE_PRICE as both price
                                    // and regular price, as the parent did.
                                    variation.price = Convert.ToDecimal((double)rdrattrib["PRICE"]);
                                    variation.regular_price = Convert.ToDecimal((double)rdrattrib["PRICE"]);
                                    // Same promotion rule as the parent: when PROMOTION is not 1,
                                    // PromoPrice falls back to ACTIVE_PRICE, so sale_price then
                                    // equals the price.
                                    if (Convert.ToInt32((int)rdrattrib["PROMOTION"]) == 1)
                                    {
                                        variation.on_sale = true;
                                        variation.sale_price = Convert.ToDecimal((double)rdrattrib["PROMOPRICE"]);
                                    }
                                    else
                                    {
                                        variation.on_sale = false;
                                        variation.sale_price = Convert.ToDecimal((double)rdrattrib["PROMOPRICE"]);
                                    }

                                    // The stock rule matches the parent's: a zero or negative
                                    // total becomes 0, out of stock.
                                    if (Convert.ToInt32((double)rdrattrib["StockOnHandUnits"]) > 0)
                                    {
                                        // Same rounding as the parent: Convert.ToInt32 turns 4.5
                                        // into 4 and 5.5 into 6.
                                        variation.stock_quantity = Convert.ToInt32((double)rdrattrib["StockOnHandUnits"]);
                                        variation.in_stock = true;
                                    }
                                    else
                                    {
                                        variation.stock_quantity = 0;
                                        variation.in_stock = false;
                                    }
                                    // A zero weight leaves variation.weight unset, as for the
                                    // parent.
                                    if (Convert.ToDecimal((decimal)rdrattrib["Weight"]) != 0)
                                    {
                                        variation.weight = Convert.ToDecimal((decimal)rdrattrib["Weight"]);
                                    }

                                    var len = Convert.ToString(rdrattrib["Length"]);

                                    // Height and width are sent as the columns' text, empty when
                                    // the column is NULL.
                                    variation.dimensions = new VariationDimension()
                                    {
                                        length = String.Format("{0:#.000}", len),
                                        height = Convert.ToString(rdrattrib["Height"]).ToString(),
                                        width = Convert.ToString(rdrattrib["Width"]).ToString()
                                    };

                                    variation.manage_stock = true;
                                    // A variation gets only date_modified, stamped with local
                                    // time.
                                    variation.date_modified = DateTime.Now;

                                    try
                                    {
                                        // pid was checked for null above, so .Value does not
                                        // throw; the variation is posted under that parent's shop
                                        // id.
                                        await wc.Product.Variations.Add(variation, pid.Value);
                                        label5.Text = "Progress: Adding new variant...";
                                        OutToLog("Adding new varaint...");
                                    }
                                    catch (Exception ex)
                                    {
                                        // The error message is compared as an exact string; every
                                        // failure, this one included, still reaches the general
                                        // log line below.
                                        if (ex.Message == "Invalid or duplicated SKU." )
                                        {
                                            OutToLog(variation.id + " "+ variation.attributes + " already exists...");
                                        }
                                        // label5 is overwritten on each failure, so it shows only
                                        // the latest one.
                                        label5.Text = "Progress: " +variation.id + " " + variation.sku + " updating or already exists...";
                                        OutToLog("There was an exception : " + ex.Message.ToString());
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }

    }
}
