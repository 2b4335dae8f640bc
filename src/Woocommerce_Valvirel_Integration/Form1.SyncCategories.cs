/*
 * Copies product categories from a WooCommerce store into the SHOPIFY_CATEGORIES table, and pushes
 * local stock sub-categories and brands to the store as select attributes with terms.
 * button1_Click drives the run. With no command-line arguments it disables the form's buttons and
 * runs AddCategories, the category download, the attribute push and the brand push in that order,
 * each in its own try so one failure does not stop the rest. With arguments it runs only the
 * attribute push and then exits the process. Every step builds its own REST client from the URL,
 * key and secret text boxes and overwrites the form's shared sql field before running a command.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using Newtonsoft.Json;
using System.Windows.Forms;
using System.Security.Cryptography;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// The whole download finishes before anything is written, and an exception from GetAll
        /// leaves the method before the truncate, so a failed download keeps the previous table
        /// contents.
        /// </summary>
        async private System.Threading.Tasks.Task GetCategories (string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber = 1;

            List<ProductCategory> getCategories = await wc.Category.GetAll(new Dictionary<string, string>
            {
                ["page"] = pageNumber.ToString()
            });

            // The loop reuses this dictionary and only advances its page entry, so every request
            // asks for up to 100 categories.
            Dictionary<string, string> parameters = new Dictionary<string, string>
            {
                //LIMIT RESULTS on HOW MUCH WE RETURN PER PAGE
                ["per_page"] = "100",
                ["page"] = pageNumber.ToString()
            };

            List<ProductCategory> categories = new List<ProductCategory>();
            bool endWhile = false;
            
            // Paging ends on the first empty page: with 250 categories, pages 1 to 3 return 100,
            // 100 and 50 rows and page 4 returns none, so four requests are made.
            while (endWhile != true)
            {
                List<ProductCategory> GetAllCategories = await wc.Category.GetAll(parameters);
                if (GetAllCategories.Count > 0)
                {
                    categories.AddRange(GetAllCategories);
                    label5.Text = "Progress: Retreiving categories...";
                    OutToLog(@"Retrieving categories page " + pageNumber.ToString() + @"...");
                    pageNumber++;
                    parameters["page"] = pageNumber.ToString();
                }
                else
                    endWhile = true;
            }


            // The table is emptied once before the inserts, so categories gone from the store do
            // not linger; a failed insert below leaves that category missing rather than leaving
            // an old row.
            sql = "truncate table SHOPIFY_CATEGORIES";
            using (SqlConnection SqlConn = SqlConnect())
            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            {
                cmd.ExecuteNonQuery();
            }

            // The overall bar takes one step per category, while the item bar is reset to a single
            // step for each category.
            progressBarOverall.Maximum = categories.Count;
            progressBarOverall.Value = 0;
            progressBarOverall.Step = 1;
            
            foreach (var category in categories)
            {
                
                progressBarItemStepping.Maximum = 1;
                progressBarItemStepping.Value = 0;
                progressBarItemStepping.Step = 1;
                
                // Each insert opens its own connection and has its own try, so a failed row is
                // logged and the loop goes on to the next category.
                try
                {
                    sql = "Insert into SHOPIFY_CATEGORIES (id, Name, ParentID, Display, Description) values (@id, @name, @parent, @display, @description)";
                    using (SqlConnection SqlConn = SqlConnect())
                    using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                    {
                        cmd.Parameters.AddWithValue("@id", Convert.ToString(category.id));
                        // A null name or description is sent as DBNull, since SqlClient treats a
                        // parameter whose value is null as not supplied and rejects the command.
                        cmd.Parameters.AddWithValue("@name", (object)category.name ?? DBNull.Value);
                        cmd.Parameters.AddWithValue("@parent", Convert.ToString(category.parent));
                        cmd.Parameters.AddWithValue("@display", Convert.ToString(category.display));
                        cmd.Parameters.AddWithValue("@description", (object)category.description ?? DBNull.Value);
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog("There was an exception " + ex.Message.ToString());
                }
                // The store returns names with & as &amp;, so it is turned back into & for display
                // only. The stored name keeps the form the store sent.
                label5.Text = "Progress: Saving category id " + category.id + " " + category.name.Replace("&amp;", "&") + @"...";
                OutToLog(@"Saving category id " + category.id + " " + category.name.Replace("&amp;", "&") + @"...");
                // Both bars advance whether the insert worked or failed, so the overall bar
                // reaches its maximum after the last category.
                progressBarItemStepping.Value++;
                progressBarOverall.Value++;
            }
        }

        /// <summary>
        /// Runs a sync either from the button or, when the program was started with arguments, as
        /// an unattended run that ends the process.
        /// </summary>
        async private void button1_Click(object sender, EventArgs e)
            {
            string[] args = Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the program path first, so fewer than two entries means no
            // arguments were passed and this is an interactive run.
            if (args.Length < 2)
            {
                // The buttons stay disabled while the awaits run, so no second sync can start on
                // the same form; they are turned back on at the end.
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Categories";
                
                label4.Text = @"Sync all categories and attributes.";
                OutToLog("Connecting to API...");
                label5.Text = @"Progress: Connecting to Woocomerce REST API...";
                cbSyncAll.Enabled = false;
                dtDateLastSync.Enabled = false;
                OutToLog(@"URL : " + tbURL.Text + @"...");
                label5.Text = @"Progress: Using URL : " + tbURL.Text + @"...";

                try
                {
                    // AddCategories runs before GetCategories, so anything it changes in the store
                    // is part of the download that follows.
                    await AddCategories(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog(@"Oops : " + ex.Message);
                }

                try
                {
                    await GetCategories(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog(@"Oops : " + ex.Message);
                }

                try
                {
                    // Attributes run before brands, but AddUpdateBrands creates its own Brand
                    // attribute, so it does not need this step to succeed.
                    await AddUpdateAttributes(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog(@"Oops : " + ex.Message);
                }

                try
                {
                    await AddUpdateBrands(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog(@"Oops : " + ex.Message);
                }

                OutToLog("\r\nProcess complete...");
                label5.Text = @"Progress: All data sync'd...";

                // The catches above swallow every step's exception, so the controls are always
                // re-enabled here, even after failures.
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
                btnGetOrders.Enabled = true;
                cbSyncAll.Enabled = true;
                dtDateLastSync.Enabled = true;
                return;
            }
            //Else if we run the automated process we already know the command line args
            else
            {
                // The unattended run pushes only the sub-category attributes and their terms;
                // categories and brands are left alone.
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                groupBox4.Visible = true;
                groupBox4.Text = "Sync categories";
                label4.Text = @"Syncing all categories and attributes in woocommerce...";
                OutToLog("Connecting to API...");
                label5.Text = @"Progress: Connecting to Woocomerce REST API...";
                OutToLog(@"URL : " + tbURL.Text + @"...");
                label5.Text = @"Progress: Using URL : " + tbURL.Text + @"...";

                try
                {
                    await AddUpdateAttributes(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog(@"Oops : " + ex.Message);
                }

                OutToLog("\r\nProcess complete...");
                label5.Text = @"Progress: All data sync'd...";
                // Exit ends the process with code 0 even if the attribute step threw, since its
                // catch logged the error and let the run continue.
                Environment.Exit(0);
            }
        }
        /// <summary>
        /// Makes sure a Brand select attribute exists in the store and adds each local brand
        /// description to it as a term with a slug derived from the description.
        /// </summary>
        async private System.Threading.Tasks.Task AddUpdateBrands(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber = 1;

            SqlConnection SqlConn = SqlConnect();
            // The slug collapses runs of spaces into one hyphen: "Big  Red" becomes "Big<><>Red",
            // then "Big<>Red" after removing "><", then "Big Red", then "big-red". A null
            // description becomes "None", and the rows named ALL or None are left out.
            sql = @"select DESCRIPTION term, lower(replace(replace(replace(replace(isnull(Description, 'None'),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug,
                     'Brand' as parent from STOCK_BRAND
                    where DESCRIPTION not in ('ALL','None')";

            // The data reader stays open across every await in the loop, so this connection is
            // held for the whole brand push.
            using (SqlConn)
            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                List<ProductAttribute> brandattributes = new List<ProductAttribute>();
                string page = pageNumber.ToString();

                // Fetched once before the loop so the first row can see whether Brand already
                // exists.
                List<ProductAttribute> getBrandAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>
                {
                    ["page"] = page,
                    ["per_page"] = "50"
                });

                // After the first row, the list refetched at the end of the previous pass already
                // holds Brand, so Add is tried again only while earlier adds have failed.
                while (rdr.Read())
                {
                    //first push the attributes to the root
                    //Create the product attribute object
                    ProductAttribute brand = new ProductAttribute
                    {
                        name = "Brand",
                        type = "select",
                        order_by = "menu_order"
                    };

                    //where our attribute doesnt already exist then add it
                    if (!getBrandAttributes.Exists(c => c.name == brand.name))
                    {
                        try
                        {
                            var newBrandAttribute = await wc.Attribute.Add(brand);
                            label5.Text = "Progress: Adding Brand attribute...";
                            OutToLog("Adding Brand attribute...");
                        } catch (Exception ex)
                        {
                            OutToLog(ex.Message.ToString());
                        }

                    }


                    //need to get the parent ID
                    pageNumber = 1;
                    // The attribute list is fetched again for every brand row, so a Brand
                    // attribute added in this pass has an id for the lookup below; with N brands
                    // this adds N requests.
                    page = pageNumber.ToString();

                    //clear our list so we dont have double ups
                    brandattributes.Clear();
                    //load the new attributes that we created
                    getBrandAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>
                    {
                        ["page"] = page,
                        ["per_page"] = "50"
                    });

                    // The shop lists every attribute whatever the page size. Its id is the parent to
                    // which the brand term is added; with no Brand attribute (its add failed above)
                    // the term is skipped.
                    int? parentid = getBrandAttributes.Find(c => c.name == (string)rdr["parent"])?.id;
                    if (parentid == null)
                        continue;

                    // The term is posted with the slug built in the query rather than leaving the
                    // store to make one.
                    ProductAttributeTerm brandAttributeTerm = new ProductAttributeTerm
                    {
                        name = (string)rdr["term"],
                        slug = (string)rdr["slug"]
                    };

                    try
                    {
                        // Any failure here, including a rejection because the term is already
                        // there, is reported as already existing, and the loop moves on to the
                        // next brand.
                        var x = await wc.Attribute.Terms.Add(brandAttributeTerm, parentid.Value);
                        label5.Text = "Progress: Adding attribute term " + parentid + " " + (string)rdr["term"];
                    } catch (Exception ex)
                    {
                        label5.Text = "Progress: Attribute term " + parentid + " " + (string)rdr["term"] + " already exists";
                        OutToLog("Error: " + ex.Message.ToString());
                    }
                    
                }

            }
        }
        /// <summary>
        /// Pushes each stock sub-category as a select attribute, then each of its descriptions as a
        /// term of that attribute, in two passes over two queries on the same connection.
        /// </summary>
        async private System.Threading.Tasks.Task AddUpdateAttributes(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber = 1;

            SqlConnection SqlConn = SqlConnect();
            SqlConnection SqlConn1 = SqlConnect();

            //Using our parent attribute table
            sql = "select lower(replace(replace(replace(replace(Description,' ','<>'),'><',''),'<>',' '), ' ', '-')) attribute_name,  replace(DESCRIPTION,'&','&amp;') attribute_label from STOCK_SUB_CATEGORY";

            using (SqlConn)
            using (SqlConn1)
            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                List<ProductAttribute> productattributes = new List<ProductAttribute>();
                string page = pageNumber.ToString();

                // The list is fetched once before the loop and not refreshed inside it. Two rows
                // with the same label both miss it, so Add runs twice and the second failure lands
                // in the catch.
                List<ProductAttribute> getAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>
                {
                    ["page"] = page,
                    ["per_page"] = "50"
                });

                // attribute_label has & written as &amp;, the form the store sends names back in,
                // so the Exists check compares like with like.
                while (rdr.Read())
                {
                    //first push the attributes to the root
                    //Create the product attribute object
                    ProductAttribute attribute = new ProductAttribute
                    {
                        name = (string)rdr["attribute_label"],
                        type = "select",
                        order_by = "menu_order"
                    };

                    //where our attribute doesnt already exist then add it
                    if (!getAttributes.Exists(c => c.name == attribute.name))
                    {
                        try
                        {
                            var newProductAttribute = await wc.Attribute.Add(attribute);
                            OutToLog("Adding product attribute" + ( " (" + attribute.name + ")...") );
                            label5.Text = "Progress: Adding product attribute (" + attribute.name + ")...";
                            }
                        catch (Exception ex)
                        {
                            // A failed add is only logged and labelled as an update; nothing is
                            // changed in the store for that attribute here.
                            OutToLog("Error: " + ex.Message.ToString());
                            label5.Text = "Progress: Updating product attribute (" + attribute.name + ")...";
                        }
                        
                    }
                    else
                    {
                        OutToLog("Attributes (" + attribute.name + ") already exists...");
                        label5.Text = "Progress: Product attribute (" + attribute.name + ") already exits...";
                    }

                }
                // The reader must be closed before the next command on SqlConn, because a
                // connection takes one open reader at a time unless multiple active result sets
                // are enabled.
                rdr.Close();

                pageNumber = 1;
                page = pageNumber.ToString();

                //clear our list so we dont have double ups
                productattributes.Clear();
                //load the new attributes that we created
                getAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>
                {
                    ["page"] = page,
                    ["per_page"] = "50"
                });

                //now append the attribute terms
                //using our attribute table
                sql = @"select replace(b.DESCRIPTION,'&','&amp;') term, replace(a.DESCRIPTION,'&','&amp;') as parent
                            from STOCK_SUB_CATEGORY a, STOCK_SUB_CATEGORY_DESCRIPTIONS b
                            WHERE a.ROWID = b.SUB_CATEGORY_ID";


                // The join pairs each description with its sub-category through ROWID =
                // SUB_CATEGORY_ID, and both columns get & escaped so parent names match the
                // attribute names in the store.
                using (SqlCommand cmd1 = new SqlCommand(sql, SqlConn))
                using (SqlDataReader rdr1 = cmd1.ExecuteReader())
                {
                    while (rdr1.Read())
                    {
                        // Find looks up the parent attribute by its description, with & written
                        // as &amp; as the attribute was added, and the id of the match becomes the
                        // attribute id to which the term is posted. A term whose attribute is not
                        // in the shop (its add failed above) is skipped.
                        int? parentid = getAttributes.Find(c => c.name == (string)rdr1["parent"])?.id;
                        if (parentid == null)
                            continue;
                        // Only a name is sent, unlike brand terms; no slug is set here.
                        ProductAttributeTerm productAttributeTerm = new ProductAttributeTerm
                        {
                            name = (string)rdr1["term"]
                        };


                        try
                        {
                            // A failed term add is logged and the loop continues, so one rejected
                            // term does not stop the remaining terms or attributes.
                            var x = await wc.Attribute.Terms.Add(productAttributeTerm, parentid.Value);
                            label5.Text = "Progress: Adding attribute term " + parentid + " " + (string)rdr1["term"];
                        } catch (Exception ex)
                        {
                            OutToLog("Error: " + ex.Message.ToString());
                            label5.Text = "Progress: Updating product attribute (" + productAttributeTerm.name + ")...";
                        }

                    }
                }
            }
        }
    }

}
