/*
 * Copies the stock hierarchy in SQL into WooCommerce product categories in three passes:
 * departments, then super groups, then groups. Each pass first pages through every category
 * already in the shop, then reads the published SQL rows. A row with no shop category of the same
 * name is added, and a row with a match updates that category. Super groups and groups get their
 * parent id by looking up the parent's name among the fetched shop categories, so each level must
 * be in the shop before the next level runs. The order-sync button handler locks the form's action
 * buttons, runs GetOrders with the entered URL and keys, logs any exception and then unlocks the
 * buttons.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Windows.Forms;
using WooCommerceNET;
using WooCommerceNET.Base;
using WooCommerceNET.WooCommerce.v2;
using System.Threading.Tasks;
using System.Data.OleDb;
using System.Configuration.Assemblies;
using System.Diagnostics.Tracing;
using System.Net.Http;
using System.Media;


namespace Woocommerce_TelreVan
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Takes the shop URL, consumer key and consumer secret. One SqlConnection from SqlConnect
        /// serves every reader and count query in all three passes, and it is disposed only on the
        /// method's last line.
        /// </summary>
        private async Task AddCategories(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader, null, null, null);
            // Every category read, add and update in this method goes through this one WCObject
            // built on the REST client above.
            var wc = new WCObject(rest);
            var pageNumber = 1;
            SqlConnection SqlConn = SqlConnect();
            // The name uses ONLINE_DESCRIPTION when it is not null and Description otherwise, with
            // "&" escaped. The slug collapses runs of spaces and then hyphenates, using the
            // unescaped text. For example, "Garden  Tools" with two spaces becomes
            // "Garden<><>Tools", then "Garden<>Tools" once "><" is removed, then "Garden Tools",
            // then "garden-tools".
            sql = @"select isnull(Replace(ONLINE_DESCRIPTION,'&','&amp;'), Replace(Description,'&','&amp;')) as category, lower(replace(replace(replace(replace(isnull(ONLINE_DESCRIPTION, Description),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug 
                        from STOCK_DEPARTMENT WITH (NOLOCK)
                        where PUBLISHED_ONLINE = 1";

            var page = pageNumber.ToString();
            var options = new Dictionary<string, string>
                    {
                        {"page", page},
                        {"per_page", "100"}
                    };
            // Collects every category currently in the shop. Rows are matched against these by
            // exact name.
            List<ProductCategory> allwooproductcategories = new List<ProductCategory>();
            using (SqlCommand cmddept = new SqlCommand(sql, SqlConn))
            {
                using (SqlDataReader rdrdept = cmddept.ExecuteReader())
                {
                    page = pageNumber.ToString();
                    options = new Dictionary<string, string>
                    {
                        {"page", page},
                        {"per_page", "100"}
                    };
                    // Paging starts at page 1 and stops at the first empty page. With 230 shop
                    // categories, pages 1, 2 and 3 return 100, 100 and 30 items, page 4 returns 0,
                    // and the list ends with 230 entries.
                    var getDepartments = await wc.Category.GetAll(options);
                    while (getDepartments.Count > 0)
                    {
                        allwooproductcategories.AddRange(getDepartments);
                        page = (++pageNumber).ToString();
                        options = new Dictionary<string, string>
                        {
                            {"page", page },
                            {"per_page", "100" }
                        };

                        getDepartments = await wc.Category.GetAll(options);
                    }

                    while (rdrdept.Read())
                    {
                        var category = new ProductCategory
                        {
                            name = (string)rdrdept["category"],
                            slug = (string)rdrdept["slug"]
                        };
                        // A name with no match is added inside a try, so a failed add is only
                        // logged and the loop moves on to the next row. The progress label changes
                        // only after the add succeeds.
                        if (allwooproductcategories.Exists(c => c.name == category.name) == false)
                        {
                            try
                            {
                                var cat = await wc.Category.Add(category);
                                label5.Text = "Progress: Adding Department (" + category.name.Replace("&amp;", "&") + ")...";
                                OutToLog("Adding Department (" + category.name.Replace("&amp;", "&") + ")...");
                            }
                            catch (Exception ex)
                            {
                                OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                            }
                        }
                        else
                        {
                            // Find takes the first category with this name, and the update sends
                            // the row's name and slug to that id. This update is not inside a try,
                            // so an error from it ends the method.
                            var catid = allwooproductcategories.Find(c => c.name == category.name).id.Value;
                            var cat = await wc.Category.Update(catid, category);
                            label5.Text = "Progress: Department (" + category.name.Replace("&amp;", "&") + ") category already exists...";
                            OutToLog("Department (" + category.name.Replace("&amp;", "&") + ") category already exists...");
                        }
                    }
                }
            }
            // Names and parent names are escaped to "&amp;" here. The parent lookup compares this
            // text with the category names read back from the shop, and the log lines turn it back
            // into "&" for display.
            sql = @"select isnull(Replace(a.ONLINE_DESCRIPTION,'&','&amp;'), Replace(a.Description,'&','&amp;')) as category, lower(replace(replace(replace(replace(isnull(a.ONLINE_DESCRIPTION, a.Description),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug, isnull(Replace(b.ONLINE_DESCRIPTION,'&','&amp;'), Replace(b.Description,'&','&amp;')) as parent 
                    from STOCK_SUPER_GROUP a, STOCK_DEPARTMENT b
                    where a.PUBLISHED_ONLINE = 1 and b.PUBLISHED_ONLINE = 1 and a.DEPARTMENT_ID = b.ROWID
";
            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            {

                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    // Clears and refetches the list so that the departments added in the first
                    // pass are included with their ids. The parent lookup below depends on that.
                    allwooproductcategories.Clear();
                    pageNumber = 1;
                    page = pageNumber.ToString();
                    options = new Dictionary<string, string>
                    {
                        {"page", page},
                        {"per_page", "100" }
                    };

                    var getCategories1 = await wc.Category.GetAll(options);
                    while (getCategories1.Count > 0)
                    {
                        allwooproductcategories.AddRange(getCategories1);
                        page = (++pageNumber).ToString();
                        options = new Dictionary<string, string>
                        {
                            {"page", page },
                            {"per_page", "100" }
                        };

                        getCategories1 = await wc.Category.GetAll(options);
                        // The count shown is the size of the page just fetched, not the number of
                        // rows still to add. On the last turn of the loop it is zero.
                        if (getCategories1.Count == 0)
                        {
                            label5.Text = "Progress: Found (" + getCategories1.Count + ") Super groups to add...\r\n";
                        }
                        else
                        {
                            label5.Text = "Progress: Found (" + getCategories1.Count + ") Super groups to add...\r\n";
                        }
                        OutToLog("Found (" + getCategories1.Count + ") Super groups to add...\r\n");
                    }
                    while (rdr.Read())
                    {
                        // This runs again for every row read. It re-reads the number of published
                        // super groups and resets the bar to zero, and the step at the end of the
                        // loop then adds one.
                        sql = @"SELECT count(1) numrows from STOCK_SUPER_GROUP a where a.PUBLISHED_ONLINE = 1";
                        using (SqlCommand cmdcount = new SqlCommand(sql, SqlConn))
                        {
                            int numrows = (int)cmdcount.ExecuteScalar();
                            progressBarItemStepping.Maximum = numrows;
                            progressBarItemStepping.Value = 0;
                            progressBarItemStepping.Step = 1;
                        }
                        // Find returns null when no shop category has the parent's name, and
                        // reading id from it then throws. So a super group whose department never
                        // reached the shop stops the whole method.
                        int? parentid = allwooproductcategories.Find(c => c.name == (string)rdr["parent"]).id;
                        var category = new ProductCategory
                        {
                            name = (string)rdr["category"],
                            slug = (string)rdr["slug"],
                            parent = parentid
                        };
                        // A name with no match is added. A name that matches is updated in place,
                        // which also moves it under the parent found above.
                        if (allwooproductcategories.Exists(c => c.name == category.name) == false)
                        {
                            try
                            {
                                var cat = await wc.Category.Add(category);
                                label5.Text = "Progress: Adding Category super group (" + category.name.Replace("&amp;", "&") + ")...";
                                OutToLog("Adding Category super group (" + category.name.Replace("&amp;", "&") + ")...");
                            }
                            catch (Exception ex)
                            {
                                OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                            }
                        }
                        else
                        {
                            label5.Text = "Progress: Super Group (" + category.name.Replace("&amp;", "&") + ") category already exists...";
                            OutToLog("Super Group (" + category.name.Replace("&amp;", "&") + ") category already exists...");
                            // The id comes from the first shop category with the same name, as
                            // fetched before this pass began.
                            int id = allwooproductcategories.Find(c => c.name == category.name).id.Value;
                            try
                            {
                                // A failed update is logged, and the "Updating" messages below are
                                // still written afterwards.
                                var cat = await wc.Category.Update(id, category);
                            }
                            catch (Exception ex)
                            {
                                OutToLog("There was an exception : " + ex.Message.ToString());
                            }
                            label5.Text = "Progress: Updating Super Group (" + category.name.Replace("&amp;", "&") + ") with (Id " + id.ToString() + " -> ParentId " + category.parent + ")...";
                            OutToLog("Updating categories (" + category.name.Replace("&amp;", "&") + ") with (Id " + id.ToString() + " -> ParentId " + category.parent + ")...");
                        }
                        // The bar advances one step per row, whether the add or update succeeded
                        // or failed.
                        progressBarItemStepping.Value = progressBarItemStepping.Value + 1;
                        progressBarItemStepping.Refresh();
                    }

                }
            }

            // A fresh list is fetched after the super group pass, so that super groups created
            // there can be found as parents of groups.
            List<ProductCategory> productCategories = new List<ProductCategory>();
            pageNumber = 1;
            page = pageNumber.ToString();
            options = new Dictionary<string, string>
                    {
                        {"page", page},
                        {"per_page", "100" }
                    };
            // Uses the same paging as above: 100 per page, stopping at the first empty page.
            var getCategories = await wc.Category.GetAll(options);
            while (getCategories.Count > 0)
            {
                productCategories.AddRange(getCategories);
                page = (++pageNumber).ToString();
                options = new Dictionary<string, string>
                        {
                            {"page", page },
                            {"per_page", "100" }
                        };

                getCategories = await wc.Category.GetAll(options);
            }

            // Only groups whose super group and its department are also published are read, so
            // a group under an unpublished super group or department is never sent. The rows are
            // ordered by description, which sets the order they are processed and logged in.
            sql = @"select isnull(Replace(a.ONLINE_DESCRIPTION,'&','&amp;'), Replace(a.Description,'&','&amp;')) as category, lower(replace(replace(replace(replace(isnull(a.ONLINE_DESCRIPTION, a.Description),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug, isnull(replace(b.ONLINE_DESCRIPTION,'&','&amp;'), replace(b.Description,'&','&amp;')) as parent 
                    from STOCK_GROUP a, STOCK_SUPER_GROUP b
                    where a.PUBLISHED_ONLINE = 1  and b.PUBLISHED_ONLINE = 1 and a.SUPER_GROUP = b.ROWID
                    and b.DEPARTMENT_ID in (select ROWID from STOCK_DEPARTMENT where PUBLISHED_ONLINE = 1)
					order by a.Description";
            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            {

                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    while (rdr.Read())
                    {
                        // Counts every published group, not only the rows the query above returns.
                        // Like the super group pass, it resets the bar once for every row.
                        sql = @"SELECT count(1) numrows from STOCK_GROUP a where a.PUBLISHED_ONLINE = 1";
                        using (SqlCommand cmdcount = new SqlCommand(sql, SqlConn))
                        {
                            int numrows = (int)cmdcount.ExecuteScalar();
                            progressBarItemStepping.Maximum = numrows;
                            progressBarItemStepping.Value = 0;
                            progressBarItemStepping.Step = 1;
                        }

                        // Unlike the super group pass, the id is read as a plain int through
                        // Value. A parent missing from the fetched list throws here and ends the
                        // method.
                        int parentid = productCategories.Find(c => c.name == (string)rdr["parent"]).id.Value;
                        var category = new ProductCategory
                        {
                            name = (string)rdr["category"],
                            slug = (string)rdr["slug"],
                            parent = parentid
                        };
                        // The name match is against the list fetched before this pass, so a group
                        // added earlier in this same pass is not in it. A second row with the same
                        // name is then added again rather than updated.
                        if (productCategories.Exists(c => c.name == category.name) == false)
                        {

                            try
                            {
                                var cat = await wc.Category.Add(category);
                                label5.Text = "Progress: Adding Category group (" + category.name.Replace("&amp;", "&") + ")...";
                                OutToLog("Adding Category group (" + category.name.Replace("&amp;", "&") + ")...");
                            }
                            catch (Exception ex)
                            {
                                // Only the exception's message is logged here, without the prefix
                                // that the other handlers add.
                                OutToLog(ex.Message.ToString());
                            }
                        }
                        else
                        {
                            label5.Text = "Progress: Mapping Category (" + category.name.Replace("&amp;", "&") + ")...";
                            OutToLog("Mapping Category (" + category.name.Replace("&amp;", "&") + ")...");
                            // The id is that of the first shop category with this name. The update
                            // sends the new parent along with the name and slug.
                            int id = productCategories.Find(c => c.name == category.name).id.Value;
                            try
                            {
                                var cat = await wc.Category.Update(id, category);
                            }
                            catch (Exception ex)
                            {
                                OutToLog("There was an exception : " + ex.Message.ToString());
                            }
                            label5.Text = "Progress: Updating categories (" + category.name.Replace("&amp;", "&") + ") with (Id " + id.ToString() + " -> ParentId " + category.parent + ")...";
                            OutToLog("Updating categories (" + category.name.Replace("&amp;", "&") + ") with (Id " + id.ToString() + " -> ParentId " + category.parent + ")...");
                        }
                        progressBarItemStepping.Value = progressBarItemStepping.Value + 1;
                        progressBarItemStepping.Refresh();
                    }
                }
            }
            // The overall bar advances by one for the whole category sync, not once per pass.
            progressBarOverall.Value = progressBarOverall.Value + 1;
            // The connection is released here only. An exception that leaves the method earlier
            // skips this line.
            SqlConn.Dispose();
        }
        /// <summary>
        /// This is an async void event handler. It disables the form's action buttons and shows the
        /// order group box before the sync starts, so that another run cannot begin while it is in
        /// progress.
        /// </summary>
        public async void btnGetOrders_Click(object sender, EventArgs e)
        {
            // Initial button and groupbox setup
            btnAddProducts.Enabled = false;
            button1.Enabled = false;
            button2.Enabled = false;
            butUpdateExistingStockPrices.Enabled = false;
            butUpdateExistingStockUnits.Enabled = false;
            btnUpdateAllProducts.Enabled = false;
            btnGetOrders.Enabled = false;
            groupBox4.Visible = true;
            groupBox4.Text = "Sync Orders";

            OutToLog("Connecting to Woocomerce REST API...");
            // Converting the literal with ToString has no effect; the label gets the same text.
            label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();

            OutToLog("URL : " + tbURL.Text + "...");
            label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
            // Any exception from GetOrders is caught here. This means the completion messages and
            // the re-enabling of the buttons below always run.
            try
            {
                await GetOrders(tbURL.Text, tbCK.Text, tbCS.Text);
            }
            catch (Exception ex)
            {
                OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
            }
            // These lines report completion even when an exception was logged just above.
            OutToLog("\r\nProcess complete...");
            label5.Text = "Progress: All data sync'd...";
            // These lines re-enable the same buttons that were disabled at the start. The order
            // group box stays visible.
            btnAddProducts.Enabled = true;
            button1.Enabled = true;
            button2.Enabled = true;
            btnUpdateAllProducts.Enabled = true;
            butUpdateExistingStockPrices.Enabled = true;
            butUpdateExistingStockUnits.Enabled = true;
            btnGetOrders.Enabled = true;
        }
    }
}
