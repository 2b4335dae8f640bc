/*
 * Copies the stock hierarchy of departments, super groups and groups from SQL Server into
 * WooCommerce product categories, then handles the order-sync button. AddCategories runs three
 * passes in a fixed order. In each pass it reads published rows, pages through the shop's
 * categories, adds names the shop lacks and updates names it already has. Parents are resolved by
 * name from a shop list fetched after the previous pass, so departments must exist before super
 * groups, and super groups before groups. The passes share the sql field, one SQL connection,
 * label5, the progress bars and OutToLog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using System.Data.SqlClient;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Uses one SQL connection for all three passes and one WCObject built from the URL and key
        /// pair, with AuthorizedHeader passed to MyRestAPI. Each REST call is awaited before the
        /// next, so categories are written one at a time, in reader order.
        /// </summary>
        private async Task AddCategories(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber;
            SqlConnection SqlConn = SqlConnect();
            // The overall bar counts whole runs of this method: its maximum is 1, and it reaches 1
            // only at the end.
            progressBarOverall.Maximum = 1;
            progressBarOverall.Value = 0;

            // Slug example: "Hand  Tools", with two spaces, becomes "Hand<><>Tools". Dropping "><"
            // gives "Hand<>Tools", then "Hand Tools", then "Hand-Tools", lowercased to
            // "hand-tools". Any run of spaces collapses to one hyphen.
            sql = "select isnull(Replace(ONLINE_DESCRIPTION,'&','&amp;'), Replace(Description,'&','&amp;')) as category, lower(replace(replace(replace(replace(isnull(ONLINE_DESCRIPTION, Description),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug " +
                        "from STOCK_DEPARTMENT WITH (NOLOCK)" +
                        "where PUBLISHED_ONLINE = 1";

            using (SqlCommand cmddept = new SqlCommand(sql, SqlConn))
            using (SqlDataReader rdrdept = cmddept.ExecuteReader())
            {
                // Pages through every shop category, 100 per request, until a page comes back
                // empty. With 230 categories, pages 1 to 3 return 100, 100 and 30 and page 4
                // returns none, so four requests are made.
                pageNumber = 1;
                string page = pageNumber.ToString();

                var allwooproductcategories = new List<ProductCategory>();
                List<ProductCategory> getDepartments = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });

                while (getDepartments.Count > 0)
                {
                    allwooproductcategories.AddRange(getDepartments);
                    pageNumber++;
                    page = pageNumber.ToString();
                    getDepartments = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
                }

                // The shop list is not refreshed inside this loop, so two rows with the same name
                // are both treated as missing and each is sent to Add.
                while (rdrdept.Read())
                {

                    // The string casts throw on a NULL column; category and slug are NULL only
                    // when both ONLINE_DESCRIPTION and Description are NULL.
                    ProductCategory category = new ProductCategory { name = (string)rdrdept["category"], slug = (string)rdrdept["slug"] };

                    // Matching is by exact, case-sensitive name against the shop's list, with &
                    // written as &amp; as the shop returns it. A name that differs only in case is
                    // added as a new category.
                    if (!allwooproductcategories.Exists(c => c.name == category.name))
                    {
                        // An Add failure is logged, and the loop goes on with the next row.
                        try
                        {
                            var cat = await wc.Category.Add(category);

                            // '&amp;' is decoded again only for the text shown to the user.
                            label5.Text = "Progress: Adding Department (" + category.name.Replace("&amp;","&") + ")...";
                            OutToLog("Adding Department (" + category.name.Replace("&amp;", "&") + ")...");
                        }
                        catch (Exception ex)
                        {
                            OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                        }
                    }
                    else
                    {
                        // The match is updated with the row's name and slug, so an existing
                        // category's slug is replaced by the one computed in SQL. This Update sits
                        // outside any try, so its failure leaves AddCategories and reaches the
                        // caller.
                        int catid = allwooproductcategories.Find(c => c.name == category.name).id.Value;
                        var cat = await wc.Category.Update(catid, category);
                        label5.Text = "Progress: Department (" + category.name.Replace("&amp;", "&") + ") category already exists...";
                        OutToLog("Department (" + category.name.Replace("&amp;", "&") + ") category already exists...");
                    }
                }
            }


            // The '&' in names is written as '&amp;' so they compare equal to names the shop
            // returns, which come back HTML-encoded. The slug is built from the raw description,
            // before that encoding.
            sql = "select isnull(Replace(a.ONLINE_DESCRIPTION,'&','&amp;'), Replace(a.Description,'&','&amp;')) as category, lower(replace(replace(replace(replace(isnull(a.ONLINE_DESCRIPTION, a.Description),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug, isnull(Replace(b.ONLINE_DESCRIPTION,'&','&amp;'), Replace(b.Description,'&','&amp;')) as parent " +
                    "from STOCK_SUPER_GROUP a, STOCK_DEPARTMENT b\r\n" +
                    "where a.PUBLISHED_ONLINE = 1 and b.PUBLISHED_ONLINE = 1 and a.DEPARTMENT_ID = b.ROWID\r\n";

            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                // Fetched after the department pass, so departments added there are in this list
                // and can be found as parents below.
                var allwooproductcategories = new List<ProductCategory>();
                pageNumber = 1;
                string page = pageNumber.ToString();
                List<ProductCategory> getCategories = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });

                while (getCategories.Count > 0)
                {
                    allwooproductcategories.AddRange(getCategories);
                    pageNumber++;
                    page = pageNumber.ToString();
                    getCategories = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page }, { "per_page", "100" } });
                    if (getCategories.Count == 0)
                    {
                        label5.Text = "Progress: Found (" + getCategories.Count + ") Super groups to add...\r\n";
                    }
                    else
                    {
                        label5.Text = "Progress: Found (" + getCategories.Count + ") Super groups to add...\r\n";
                    }

                    OutToLog("Found (" + getCategories.Count + ") Super groups to add...\r\n");
                }

                while (rdr.Read())
                {

                    sql = "SELECT count(1) numrows from STOCK_SUPER_GROUP a where a.PUBLISHED_ONLINE = 1";

                    using (SqlCommand cmdcount = new SqlCommand(sql, SqlConn))
                    {
                        int numrows = (int)cmdcount.ExecuteScalar();
                        progressBarItemStepping.Maximum = numrows;
                        progressBarItemStepping.Value = 0;
                        progressBarItemStepping.Step = 1;
                    }

                    // The parent is the department's encoded name from the join; its shop id comes
                    // from the list fetched for this pass.
                    int? parentid = allwooproductcategories.Find(c => c.name == (string)rdr["parent"]).id;

                    // The same parent id is sent on Update too, so an existing super group is
                    // placed under the department the database names.
                    ProductCategory category = new ProductCategory { name = (string)rdr["category"], slug = (string)rdr["slug"], parent = parentid };

                    if (!allwooproductcategories.Exists(c => c.name == category.name))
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
                        // The id comes from the first shop category with the same name, wherever
                        // it sits in the shop's tree.
                        int id = allwooproductcategories.Find(c => c.name == category.name).id.Value;
                        try
                        {
                            var cat = await wc.Category.Update(id, category);
                        }
                        catch (Exception ex)
                        {
                            OutToLog("There was an exception : " + ex.Message.ToString());
                        }
                        label5.Text = $"Progress: Updating Super Group ("+category.name.Replace("&amp;","&")+ ") with (Id "+id.ToString()+" -> ParentId "+category.parent+")...";
                        OutToLog($"Updating categories (" + category.name.Replace("&amp;", "&") + ") with (Id "+id.ToString()+" -> ParentId "+category.parent+")...");
                    }

                    // Advances the item bar by one for each row read.
                    progressBarItemStepping.Value = progressBarItemStepping.Value + 1;
                    progressBarItemStepping.Refresh();
                }

            }

            // Fetched again after the super-group pass, so super groups added there can be found
            // as parents of groups.
            var productCategories = new List<ProductCategory>();
            pageNumber = 1;
            string page1 = pageNumber.ToString();

            List<ProductCategory> getCategories1 = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page1 }, { "per_page", "100" } });
            while (getCategories1.Count > 0)
            {
                productCategories.AddRange(getCategories1);
                pageNumber++;
                page1 = pageNumber.ToString();
                getCategories1 = await wc.Category.GetAll(new Dictionary<string, string>() { { "page", page1 }, { "per_page", "100" } });
            }


            // Only groups whose super group and its department are also published are read. The
            // parent is looked up by the super group's encoded name.
            sql = "select isnull(Replace(a.ONLINE_DESCRIPTION,'&','&amp;'), Replace(a.Description,'&','&amp;')) as category, lower(replace(replace(replace(replace(isnull(a.ONLINE_DESCRIPTION, a.Description),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug, isnull(replace(b.ONLINE_DESCRIPTION,'&','&amp;'), replace(b.Description,'&','&amp;')) as parent " +
                "from STOCK_GROUP a, STOCK_SUPER_GROUP b\r\n" +
                "where a.PUBLISHED_ONLINE = 1  and b.PUBLISHED_ONLINE = 1 and a.SUPER_GROUP = b.ROWID\r\n" +
                "and b.DEPARTMENT_ID in (select ROWID from STOCK_DEPARTMENT where PUBLISHED_ONLINE = 1)\r\n" +
                "order by a.Description";

            // Rows come in description order, so groups are written alphabetically.
            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            using (SqlDataReader rdr = cmd.ExecuteReader())
            {
                while (rdr.Read())
                {

                    sql = "SELECT count(1) numrows from STOCK_GROUP a where a.PUBLISHED_ONLINE = 1";

                    using (SqlCommand cmdcount = new SqlCommand(sql, SqlConn))
                    {
                        int numrows = (int)cmdcount.ExecuteScalar();
                        progressBarItemStepping.Maximum = numrows;
                        progressBarItemStepping.Value = 0;
                        progressBarItemStepping.Step = 1;
                    }

                    // The parent is looked up by the super group's encoded name in the list
                    // fetched just before this pass.
                    int parentid = productCategories.Find(c => c.name == (string)rdr["parent"]).id.Value;

                    ProductCategory category = new ProductCategory { name = (string)rdr["category"], slug = (string)rdr["slug"], parent = parentid };

                    // Groups are matched by name against all shop categories, not only those under
                    // this parent. A group named like a department or super group is therefore
                    // treated as existing, and that category is updated with this group's parent.
                    if (!productCategories.Exists(c => c.name == category.name))
                    {
                        try
                        {
                            var cat = await wc.Category.Add(category);

                            label5.Text = "Progress: Adding Category group (" + category.name.Replace("&amp;", "&") + ")...";
                            OutToLog("Adding Category group (" + category.name.Replace("&amp;", "&") + ")...");
                        }
                        catch (Exception ex)
                        {
                            // Only the exception message is logged here, without the prefix the
                            // other passes use.
                            OutToLog(ex.Message.ToString());
                        }
                    }
                    else
                    {
                        label5.Text = "Progress: Mapping Category (" + category.name.Replace("&amp;", "&") + ")...";
                        OutToLog("Mapping Category (" + category.name.Replace("&amp;", "&") + ")...");
                        int id = productCategories.Find(c => c.name == category.name).id.Value;
                        try
                        {
                            var cat = await wc.Category.Update(id, category);
                        }
                        catch (Exception ex)
                        {
                            OutToLog("There was an exception : " + ex.Message.ToString());
                        }
                        label5.Text = $"Progress: Updating categories (" + category.name.Replace("&amp;", "&") + ") with (Id " + id.ToString() + " -> ParentId " + category.parent + ")...";
                        OutToLog($"Updating categories (" + category.name.Replace("&amp;", "&") + ") with (Id " + id.ToString() + " -> ParentId " + category.parent + ")...");
                    }

                    progressBarItemStepping.Value = progressBarItemStepping.Value + 1;
                    progressBarItemStepping.Refresh();
                }

            }

            // Marks the single overall step done once all three passes have finished.
            progressBarOverall.Value = progressBarOverall.Value + 1;

            // The connection is released only here, after the third reader has closed.
            SqlConn.Dispose();
        }

        /// <summary>
        /// Environment.GetCommandLineArgs puts the program path first, so a length below 2 means no
        /// extra argument and an interactive run. With any argument the same sync runs and the
        /// process then exits; the argument's value is not examined.
        /// </summary>
        public async void btnGetOrders_Click(object sender, EventArgs e)
        {
            string[] arguments = Environment.GetCommandLineArgs();
            if (arguments.Length < 2)
            {
                // The buttons stay disabled while GetOrders is awaited, so no second sync or
                // product job starts during this one. They are re-enabled afterwards, even if
                // GetOrders threw.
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
                label5.Text = "Progress: Connecting to Woocomerce REST API...";
                OutToLog("URL : " + tbURL.Text + "...");
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";

                // Exceptions from GetOrders go to ErrorLogging and the log; the completion message
                // follows either way.
                try
                {
                    await GetOrders(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnGetOrders.Enabled = true;
            }
            else
            {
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
                label5.Text = "Progress: Connecting to Woocomerce REST API...";
                OutToLog("URL : " + tbURL.Text + "...");
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";

                try
                {
                    await GetOrders(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                // The process ends with exit code 0 whether GetOrders succeeded or threw. The
                // buttons are not re-enabled in this branch.
                Environment.Exit(0);
            }

        }

    }
}
