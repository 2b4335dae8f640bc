/*
 * Pushes the local stock catalogue to a WooCommerce store. It empties WOO_COMMERCE_LOG, reads the
 * stock rows that pass the query's online filters and match a SHOPIFY_PRODUCTS entry, and
 * downloads all store products and categories page by page before walking the rows. Rows whose
 * WooItemType is 1 become Product objects, either simple or variable with attribute lines built
 * from child items; they are updated when the store already has their SKU and added otherwise.
 * Other rows become Variation objects updated under their ParentID. Pictures from STOCK_PICS are
 * saved to disk, passed to UploadImageToFtp and referenced by URL under the ImageUploadUrl
 * setting. The main reader and its nested attribute, option and picture queries share one
 * connection, while each log insert opens its own.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using Newtonsoft.Json.Linq;

namespace Woocommerce_Valvirel_Integration
{
	public partial class Form1 : Form
	{
		/// <summary>
		/// Runs as async void, so no caller can await it or catch what it throws. Each await
		/// resumes on the WinForms UI thread, which is why label5, the progress bar and pictureBox2
		/// are set directly, while every SQL call runs synchronously on that same thread. The
		/// shared sql field is reassigned before each command, so each SqlCommand has to be built
		/// right after its text is set.
		/// </summary>
		private async void SyncAllProducts()
		{
			// The REST client and its WCObject wrapper are built once and reused for every
			// product, category, attribute and variation call below.
			MyRestAPI myRestAPI = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
			WCObject wooCommerce = new WCObject(myRestAPI);
			pictureBox2.ImageLocation = "";
			int pageno = 1;
			// The log table is cleared first so that after the run it holds only the rows written
			// by the insert steps further down. The command runs with no Open call, so the
			// connection SqlConnect returns must already be open.
			sql = "Delete from WOO_COMMERCE_LOG";
			using (SqlConnection con2 = Form1.SqlConnect())
			{
				using (SqlCommand cmd2 = new SqlCommand(sql, con2))
				{
					cmd2.ExecuteNonQuery();
				}
			}

			// Each PRICE_n is multiplied by 1 + VAT_RATE/100 from the GLOBALS VAT row: with
			// VAT_RATE 15 and PRICE_9 of 80, PromoPrice is 92; without a promotion PromoPrice is
			// just ACTIVE_PRICE. Stock is summed over stores flagged ONLINE_SOH. A level with
			// PUBLISHED_ONLINE 0 hides the item, while NULL counts as published. product_type
			// collapses runs of spaces ('A   B' becomes 'A<><><>B', then 'A<>B', then 'A B') and
			// escapes & as &amp;. Backslashes in the name and descriptions are doubled.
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

			// con3 carries the open rdrproducts reader and also the attribute, option and picture
			// commands run inside its loop, so several readers are open on it at once. SqlClient
			// allows that only when the connection string enables Multiple Active Result Sets.
			using (SqlConnection con3 = Form1.SqlConnect())
			{
				using (SqlCommand cmd3 = new SqlCommand(sql, con3))
				{
					using (SqlDataReader rdrproducts = cmd3.ExecuteReader())
					{
						// Store products are fetched 100 at a time until a page comes back empty.
						// With 250 products, pages 1 to 3 return 100, 100 and 50, page 4 returns
						// none, and list ends with all 250. This finishes before the first row is
						// read, so every SKU lookup below searches the full store list.
						pageno = 1;
						string page = pageno.ToString();
						List<Product> products = await wooCommerce.Product.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
						List<Product> list = new List<Product>();
						while (products.Count > 0)
						{
							list.AddRange(products);
							pageno++;
							page = pageno.ToString();
							products = await wooCommerce.Product.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
						}

						// Categories are paged the same way into catlist, which the category
						// matching near the end of each product row searches by name.
						pageno = 1;
						List<ProductCategory> catlist = new List<ProductCategory>();
						page = pageno.ToString();
						List<ProductCategory> categories = await wooCommerce.Category.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
						while (categories.Count > 0)
						{
							catlist.AddRange(categories);
							pageno++;
							page = pageno.ToString();
							categories = await wooCommerce.Category.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
						}

						while (rdrproducts.Read())
						{
							// WooItemType comes from SHOPIFY_PRODUCTS. A value of 1 takes the
							// product path, and any other value takes the variation path further
							// down. The cast needs an int column, and a NULL throws.
							if ((int)rdrproducts["WooItemType"] == 1)
							{
								// The bar is reset to the store product count on every product
								// row.
								progressBarOverall.Maximum = list.Count;
								progressBarOverall.Value = 0;
								progressBarOverall.Step = 1;
								// The name and descriptions can't be NULL because the query wraps
								// them in ISNULL. The sku and price are cast directly, so a NULL
								// there throws, and the double cast also needs PRICE to come back
								// as SQL float. Price and regular price both take ACTIVE_PRICE.
								Product prod = new Product()
								{
									sku = (string)rdrproducts["sku"],
									name = (string)rdrproducts["ONLINE_NAME"],
									short_description = (string)rdrproducts["ONLINE_SHORT_DESC"],
									description = (string)rdrproducts["ONLINE_FULL_DESC"],
									price = new decimal?(Convert.ToDecimal((double)rdrproducts["PRICE"])),
									regular_price = new decimal?(Convert.ToDecimal((double)rdrproducts["PRICE"]))
								};
								// ITEM_TYPE 12 or 22 marks a variable product; the
								// non-short-circuit | simply evaluates both tests.
								if (Convert.ToInt32((int)rdrproducts["ITEMTYPE"]) == 12 | Convert.ToInt32((int)rdrproducts["ITEMTYPE"]) == 22)
								{
									prod.type = "variable";
									// The attribute request asks for the first page, on which the
									// shop lists every attribute.
									List<ProductAttribute> attributes = await wooCommerce.Attribute.GetAll(new Dictionary<string, string>() { { "page", "1" }, { "per_page", "100" } });
									// Lists the sub-category names of the item's matrix category.
									// Their row order decides which CATEGORY_n column each name
									// draws its option values from, and the query has no ORDER BY.
									sql = "Select sm.PLU, ssc.Description\r\n                                            from Stock_master sm , STOCK_CATEGORY sc , STOCK_CATEGORY_LINK scl , STOCK_SUB_CATEGORY ssc\r\n                                            where sm.MATRIX_ITEM = sc.ROWID\r\n                                            and sc.ROWID = scl.CATEGORY_ID\r\n                                            and ssc.ROWID= scl.SUB_CATEGORY_ID\r\n                                            and sm.PLU = @SKU";
									List<ProductAttributeLine> attributeLines = new List<ProductAttributeLine>();
									// catno pairs the n-th attribute row with column CATEGORY_n,
									// so the second name read takes its options from CATEGORY_2.
									int catno = 1;
									using (SqlCommand cmdattr = new SqlCommand(sql, con3))
									{
										cmdattr.Parameters.AddWithValue("@SKU", (string)rdrproducts["SKU"]);
										using (SqlDataReader rdrattr = cmdattr.ExecuteReader())
										{
											while (rdrattr.Read())
											{
												// Find returns null when no store attribute has this
												// name, and the HasValue test then skips it.
												int? attrid = attributes.Find((ProductAttribute a) => a.name == (string)rdrattr["Description"])?.id;
												if (attrid.HasValue)
												{
													// Only the integer catno is concatenated, so the
													// column name is the only varying part and the SKU
													// still goes in as a parameter. Children are
													// ITEM_TYPE 13 items, or type 1 items with a parent,
													// that have this SKU as PARENT_PLU, a non-empty
													// category value and ONLINE_STORE set. Each child
													// adds its value to options, repeats included.
													sql = "Select PLU , DESCRIPTION , CATEGORY_" + catno.ToString() + " as Category\r\n                                                        from STOCK_MASTER\r\n                                                        where (ITEM_TYPE = 13 or (ITEM_TYPE = 1 and isnull(PARENT_PLU,'')<> ''))\r\n                                                        and CATEGORY_" + catno.ToString() + " is not null\r\n                                                        and isnull(CATEGORY_" + catno.ToString() + ",'') <> ''\r\n                                                        and isnull(ONLINE_STORE,0)  =1\r\n                                                        and PARENT_PLU = @SKU";
													List<string> options = new List<string>();
													using (SqlCommand cmdopt = new SqlCommand(sql, con3))
													{
														cmdopt.Parameters.AddWithValue("@SKU", (string)rdrproducts["SKU"]);
														using (SqlDataReader rdropt = cmdopt.ExecuteReader())
														{
															while (rdropt.Read())
															{
																options.Add((string)rdropt["Category"]);
															}
														}
													}
													// An attribute with no child values is left out of
													// the product.
													if (options.Count != 0)
													{
														ProductAttributeLine attributeLine = new ProductAttributeLine()
														{
															id = attrid,
															name = (string)rdrattr["Description"],
															variation = new bool?(true),
															options = options,
															visible = new bool?(true)
														};
														attributeLines.Add(attributeLine);
													}
												}
												// catno advances for every attribute row, whether or
												// not it matched a store attribute, so the column
												// pairing follows row position rather than the
												// number of lines kept.
												catno++;
											}
											// Set even when the list is empty, so a variable
											// product with no matching attributes is sent with an
											// empty attribute list.
											prod.attributes = attributeLines;
										}
									}
								}
								else
								{
									prod.type = "simple";
								}
								// sale_price is sent in both branches. With no promotion
								// PromoPrice equals ACTIVE_PRICE, so an item priced 50 goes with a
								// sale price of 50 and on_sale false.
								if (Convert.ToInt32((int)rdrproducts["PROMOTION"]) == 1)
								{
									prod.on_sale = new bool?(true);
									prod.sale_price = new decimal?(Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
								}
								else
								{
									prod.on_sale = new bool?(false);
									prod.sale_price = new decimal?(Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
								}
								// Negative stock on hand is sent as 0, out of stock.
								if (Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]) <= 0)
								{
									prod.stock_quantity = new int?(0);
									prod.in_stock = new bool?(false);
								}
								else
								{
									// Convert.ToInt32 rounds the summed double to the nearest
									// integer, with halves going to even, so 2.5 units are sent as
									// 2 and 3.5 as 4. In the test above, 0.4 rounds to 0 and
									// counts as out of stock.
									prod.stock_quantity = new int?(Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]));
									prod.in_stock = new bool?(true);
								}
								// Any weight that is not zero, such as 0.3, is sent.
								if (Convert.ToDecimal((decimal)rdrproducts["Weight"]) != 0)
								{
									// A zero weight leaves the property unset. The query casts
									// weight to decimal(5,3), so a stored weight of 100 or more
									// makes the query itself fail with an overflow.
									prod.weight = new decimal?(Convert.ToDecimal((decimal)rdrproducts["Weight"]));
								}
                                // The dimensions are turned into strings before formatting, and a
                                // string ignores the numeric pattern. Each value therefore goes as
                                // read: 12.5 stays '12.5', and a NULL becomes an empty string.
                                string length = Convert.ToString(rdrproducts["Length"]);
                                string height = Convert.ToString(rdrproducts["Height"]);
                                string width = Convert.ToString(rdrproducts["Width"]);
                                prod.dimensions = new ProductDimension()
                                {
                                    length = string.Format("{0:#,0.000}", length).ToString(),
                                    height = string.Format("{0:#,0.000}", height).ToString(),
                                    width = string.Format("{0:#,0.000}", width).ToString()
                                };
								// A NULL video URL becomes an empty string.
								prod.external_url = Convert.ToString(rdrproducts["ONLINE_SUPPLIER_VIDEO_URL"]);
                                string currentFolder = Directory.GetCurrentDirectory();

								// Pictures are taken from the item and from every child whose
								// PARENT_PLU is this SKU. FileName swaps each space in the PLU for
								// '20', so 'AB 12' is stored as 'AB2012'. Only the MIMETYPE
								// 'TdxPNGImage' gives .png, and anything else is saved as .jpg.
								sql = "select sp.PLU, sp.PICTURE, replace(sp.PLU,' ','20') FileName, [ext] = case sp.MIMETYPE when 'TdxPNGImage' then '.png' else '.jpg' end\r\n                                        from STOCK_MASTER sm,  STOCK_PICS sp\r\n                                        where sm.plu = sp.PLU\r\n                                        and (sm.PARENT_PLU  = @SKU or sm.PLU = @SKU)";
								using (SqlCommand cmdimg1 = new SqlCommand(sql, con3))
								{
									cmdimg1.Parameters.AddWithValue("@SKU", (string)rdrproducts["SKU"]);
									using (SqlDataReader rdrimgs = cmdimg1.ExecuteReader())
									{
										List<ProductImage> images = new List<ProductImage>();
                                        // A missing ImageUploadUrl setting throws here on
                                        // ToString. Each image's public address is this setting
                                        // followed by the file name and extension.
                                        string urlStr = ConfigurationManager.AppSettings["ImageUploadUrl"].ToString();
                                        if (!Directory.Exists(currentFolder + WebImageFolder))
                                        {
                                            Directory.CreateDirectory(currentFolder + WebImageFolder);
                                        }

										if (rdrimgs.HasRows)
										{
											while (rdrimgs.Read())
											{
												try
												{
													// The bytes are put in the base64String field right
													// before Base64ToImage is called, and the saved file
													// is then passed to UploadImageToFtp. If decoding,
													// saving or uploading throws, the message is logged
													// and the URL is still offered to the store below.
													base64String = Convert.ToBase64String((byte[])rdrimgs["PICTURE"]);
													Base64ToImage().Save(currentFolder + Convert.ToString(@"\ValvirelWebImage\") + (string)rdrimgs["FileName"] + (string)rdrimgs["EXT"]);
													UploadImageToFtp(Directory.GetCurrentDirectory() + Convert.ToString(@"\ValvirelWebImage\") + (string)rdrimgs["FileName"] + (string)rdrimgs["EXT"]);
												}
												catch (Exception ex)
												{
													OutToLog(ex.Message.ToString());
												}

												// Images are attached only when the store already
												// has a product with this SKU, so a product that is
												// about to be added gets none.
												Product existingprod = list.Find((Product p) => p.sku == (string)rdrproducts["sku"]);

												if (existingprod != null)
												{
													List<ProductImage> impimage = existingprod.images;
													int? imgid;
													// When any store image has id 0, imgid is set to 0
													// but nothing is added for this picture, because the
													// add sits in the else branch.
													if (impimage.Exists((ProductImage i) => i.id == 0))
													{
														imgid = new int?(0);
													}
													else
													{
														// The new image reuses the id of the existing
														// image whose name matches the product name, one
														// entry a picture row while the product has an
														// image; when no name matches, the id is left empty.
														imgid = impimage.Find((ProductImage i) => i.name == existingprod.name)?.id;
														if (impimage.Count > 0)
														{
															images.Add(new ProductImage
															{
																id = imgid,
																name = prod.name,
																src = Convert.ToString(urlStr) + (string)rdrimgs["FileName"] + (string)rdrimgs["EXT"],
																alt = (string)rdrimgs["PLU"],
																position = new int?(0),
																date_modified = new DateTime?(DateTime.Now),
																date_modified_gmt = new DateTime?(DateTime.UtcNow)
															});
															// images is created once per product, so prod.images
															// ends up holding every picture added over the loop.
															prod.images = images;
														}
													}
												}
											}
										}
									}
								}
								if ((int)rdrproducts["OnlineStore"] == 1)
								{
									prod.status = "publish";
								}
								else
								{
									prod.status = "pending";
								}
								// manage_stock true makes the store track the stock_quantity set
								// above.
								prod.manage_stock = new bool?(true);
								prod.date_modified = new DateTime?(DateTime.Now);
								prod.date_modified_gmt = new DateTime?(DateTime.UtcNow);
								try
								{
									// A product whose group has no store category of the same name
									// goes to 'Uncategorised', or to no category when the store has
									// none of that name either.
									if (catlist.Exists((ProductCategory c) => c.name == (string)rdrproducts["product_type"]))
									{
										int uncat = catlist.Find((ProductCategory c) => c.name == (string)rdrproducts["product_type"]).id.Value;
                                        prod.categories = new List<ProductCategoryLine>
										{
											new ProductCategoryLine
											{
												id = new int?(uncat)
											}
										};
                                    }
									else
									{
										// If the store has no 'Uncategorised' category, .id.Value
										// on the null result throws and control moves to the catch
										// below.
										int uncatn = catlist.Find((ProductCategory c) => c.name == "Uncategorised").id.Value;
										prod.categories = new List<ProductCategoryLine>
										{
											new ProductCategoryLine
											{
												id = new int?(uncatn)
											}
										};
									}
								}
								catch (Exception exc)
								{
									// This lookup uses ?. so it can't throw again. prod.id has not
									// been set at this point, so the progress message shows no
									// item number.
									int? uncat = catlist.Find((ProductCategory c) => c.name == "Uncategorised")?.id;
									if (uncat != null)
									prod.categories = new List<ProductCategoryLine>
									{
										new ProductCategoryLine
										{
											id = uncat
										}
									};
									label5.Text = "Progress: Cannot find " + (string)rdrproducts["product_type"] + " for item " + prod.id + " so we adding it to the Uncategorised category...";
									OutToLog(exc.Message.ToString());
								}
								Product listed = list.Find((Product p) => p.sku == (string)rdrproducts["sku"]);
								// pid is the store id of the product with this SKU, or 0 when
								// there is none. Only the update branch reads it, and that branch
								// runs only when the SKU is found.
								int pid = listed != null ? listed.id.Value : 0;
								if (list.Exists((Product p) => p.sku == (string)rdrproducts["sku"]))
								{
									try
									{
										// Update returns the store's copy, which replaces prod. If
										// the call throws, prod keeps the local object and the log
										// row is still written.
										prod = await wooCommerce.Product.Update(pid, prod);
										label5.Text = "Progress: Updating item " + prod.id + " " + prod.name;
										OutToLog("Updating item " + prod.id + " " + prod.name);
									}
									catch (Exception exc)
									{
										OutToLog("There was an exception : " + exc.Message.ToString());
									}
									// Only updated products get a log row; added ones don't. The
									// row takes the raw reader values, so a stock of -3 is logged
									// as -3 although the store was sent 0. A separate connection
									// is opened for each insert.
									sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";
									using (SqlConnection con4 = Form1.SqlConnect())
									{
										using (SqlCommand cmd4 = new SqlCommand(sql, con4))
										{
											cmd4.Parameters.AddWithValue("@PLU", (string)rdrproducts["sku"]);
											cmd4.Parameters.AddWithValue("@SellingPrice", (double)rdrproducts["PRICE"]);
											cmd4.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
											cmd4.Parameters.AddWithValue("@OnPromo", (int)rdrproducts["PROMOTION"]);
											cmd4.Parameters.AddWithValue("@SOH", (double)rdrproducts["StockOnHandUnits"]);
											cmd4.ExecuteNonQuery();
										}
									}
									// Logged after every update attempt, whether it succeeded or
									// threw.
									OutToLog(prod.sku + " " + prod.name + " item code already exists...");
								}
								else
								{
									try
									{
										// Add returns the created product with the id the store
										// assigned, and the progress text shows that id.
										prod = await wooCommerce.Product.Add(prod);
										label5.Text = "Progress: Adding new item " + prod.id.ToString() + " " + prod.name;
										OutToLog("Adding new item " + prod.id.ToString());
									}
									catch (Exception exc)
									{
										// The exception message is logged as it is, JSON or not.
										OutToLog("There was an exception : " + exc.Message.ToString());
									}
								}
							}
							else
							{
								// A variation row carries its store id in the id column as text.
								// Convert.ToInt32 parses it outside any try, so a non-numeric id
								// ends the run. Name and descriptions aren't sent for variations.
								Variation prod = new Variation()
								{
									id = new int?(Convert.ToInt32((string)rdrproducts["Id"])),
									sku = (string)rdrproducts["sku"],
									price = new decimal?(Convert.ToDecimal((double)rdrproducts["PRICE"])),
									regular_price = new decimal?(Convert.ToDecimal((double)rdrproducts["PRICE"]))
								};
								// Promotion and stock follow the same rules as the product path:
								// sale_price is always sent, and stock at or below zero after
								// rounding goes as 0 and out of stock.
								if (Convert.ToInt32((int)rdrproducts["PROMOTION"]) == 1)
								{
									prod.on_sale = new bool?(true);
									prod.sale_price = new decimal?(Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
								}
								else
								{
									prod.on_sale = new bool?(false);
									prod.sale_price = new decimal?(Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
								}
								if (Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]) <= 0)
								{
									prod.stock_quantity = new int?(0);
									prod.in_stock = new bool?(false);
								}
								else
								{
									prod.stock_quantity = new int?(Convert.ToInt32((double)rdrproducts["StockOnHandUnits"]));
									prod.in_stock = new bool?(true);
								}
								if (Convert.ToDecimal((decimal)rdrproducts["Weight"]) != 0)
								{
									prod.weight = new decimal?(Convert.ToDecimal((decimal)rdrproducts["Weight"]));
								}
								// Unlike the product path, the raw values are formatted here. A
								// numeric 1234.5 becomes '1,234.500' with the current culture's
								// separators, and a NULL becomes an empty string.
								prod.dimensions = new VariationDimension()
								{
									length = string.Format("{0:#,0.000}", rdrproducts["Length"]).ToString(),
									height = string.Format("{0:#,0.000}", rdrproducts["Height"]).ToString(),
									width = string.Format("{0:#,0.000}", rdrproducts["Width"]).ToString()
								};
								string currentFolder = Directory.GetCurrentDirectory();
								// Only this item's own pictures are read.
								sql = "select sp.PLU, sp.PICTURE,  replace(sp.PLU,' ','20') FileName, [ext] = case sp.MIMETYPE when 'TdxPNGImage' then '.png' else '.jpg' end\r\n                                        from STOCK_MASTER sm,  STOCK_PICS sp\r\n                                        where sm.plu = sp.PLU\r\n                                        and (sm.PLU  = @SKU)";
								using (SqlCommand cmdimg2 = new SqlCommand(sql, con3))
								{
									cmdimg2.Parameters.AddWithValue("@SKU", (string)rdrproducts["SKU"]);
									using (SqlDataReader rdrimgs = cmdimg2.ExecuteReader())
									{
										string urlStr = ConfigurationManager.AppSettings["ImageUploadUrl"].ToString();
										if (!Directory.Exists(currentFolder + WebImageFolder))
										{
											Directory.CreateDirectory(currentFolder + WebImageFolder);
										}
										// With no picture rows the loop is skipped and prod.image
										// stays unset.
										while (rdrimgs.Read())
										{
											try
											{
												base64String = Convert.ToBase64String((byte[])rdrimgs["PICTURE"]);
												// The picture is saved under ValvirelWebImage but
												// uploaded from ValvirelWebImage, so the upload only
												// works if a file with that name is already in that
												// folder.
												Base64ToImage().Save(currentFolder + Convert.ToString("\\ValvirelWebImage\\") + (string)rdrimgs["FileName"] + (string)rdrimgs["EXT"]);
												UploadImageToFtp(Directory.GetCurrentDirectory() + Convert.ToString(@"\ValvirelWebImage\") + (string)rdrimgs["FileName"] + (string)rdrimgs["EXT"]);
											}
											catch (Exception ex)
											{
												OutToLog(ex.Message);
											}
											List<Variation> lstVariations = new List<Variation>();
											// The parent's variations are fetched once for every
											// picture; if no variation has this SKU, the image goes
											// without an id.
											lstVariations = await wooCommerce.Product.Variations.GetAll(rdrproducts["ParentID"]);
											Variation prodVariation = lstVariations.Find((Variation v) => v.sku == prod.sku);
											int? id = prodVariation?.image.id;
											// prod.image is replaced on each picture row, so with
											// three pictures only the third is sent.
											prod.image = new VariationImage
											{
												id = id,
												src = Convert.ToString(urlStr) + (string)rdrimgs["FileName"] + (string)rdrimgs["EXT"],
												alt = (string)rdrimgs["PLU"],
												position = new int?(0),
												date_modified = new DateTime?(DateTime.Now),
												date_modified_gmt = new DateTime?(DateTime.UtcNow)
											};
											// The picture box shows the uploaded URL of the
											// current picture.
											pictureBox2.ImageLocation = prod.image.src.ToString();
										}
									}
								}
								// visible follows the row's OnlineStore flag.
								if ((int)rdrproducts["OnlineStore"] == 1)
								{
									prod.visible = new bool?(true);
								}
								else
								{
									prod.visible = new bool?(false);
								}
								prod.manage_stock = true;
								prod.date_modified = new DateTime?(DateTime.Now);

								try
								{
									// The variation id and ParentID both come from
									// SHOPIFY_PRODUCTS; ParentID must be an int, while id is text
									// that is parsed again here. The returned variation is not
									// kept.
									await wooCommerce.Product.Variations.Update(Convert.ToInt32((string)rdrproducts["id"]), prod, (int)rdrproducts["ParentID"]);
									label5.Text = "Progress: Updating item variant for " + (int)rdrproducts["ParentID"] + " " + (string)rdrproducts["ONLINE_NAME"];
									OutToLog("Updating item variant for " + (int)rdrproducts["ParentID"] + " " + (string)rdrproducts["ONLINE_NAME"]);
								}
								catch (Exception exc)
								{
									OutToLog("There was an exception on id " + (string)rdrproducts["id"] + ": {" + exc.Message.ToString() + "}");
								}
								// Every variation row is logged on its own connection, whether its
								// update succeeded or threw.
								sql = "Insert into WOO_COMMERCE_LOG(PLU, DateTime, SellingPrice, PromoPrice, OnPromo, SOH) values(@PLU, getdate(), @SellingPrice, @PromoPrice, @OnPromo, @SOH)";
								using (SqlConnection con5 = Form1.SqlConnect())
								{
									using (SqlCommand cmd5 = new SqlCommand(sql, con5))
									{
										cmd5.Parameters.AddWithValue("@PLU", (string)rdrproducts["sku"]);
										cmd5.Parameters.AddWithValue("@SellingPrice", (double)rdrproducts["PRICE"]);
										cmd5.Parameters.AddWithValue("@PromoPrice", Convert.ToDecimal((double)rdrproducts["PROMOPRICE"]));
										cmd5.Parameters.AddWithValue("@OnPromo", (int)rdrproducts["PROMOTION"]);
										cmd5.Parameters.AddWithValue("@SOH", (double)rdrproducts["StockOnHandUnits"]);
										cmd5.ExecuteNonQuery();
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
