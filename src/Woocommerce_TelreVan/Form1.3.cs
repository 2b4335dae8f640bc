using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Configuration;
using System.Threading.Tasks;
using Woocommerce_Valvirel_Integration;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;

namespace Woocommerce_TelreVan
{
    public partial class Form1 : Form
    {
        #region Private Methods

        #region Form Events
        private async void btnAddProducts_Click(object sender, EventArgs e)
        {
            //Set progress bar to show connection
            string[] commands = System.Environment.GetCommandLineArgs();
            // A second command-line argument means a scheduled run. Only the interactive branch
            // locks the buttons here and unlocks them at the end. The scheduled branch ends the
            // whole process when it finishes.
            if (commands.Length < 2)
            {
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Products";
                label4.Text = "Sync all products to there categories and attributes.";

                label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
                OutToLog("Connecting to API...");
                OutToLog("URL : " + tbURL.Text + "...");
                OutToLog("Retreiving products...");

                try
                {
                    await AddProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }

                //Reset Status bar
                OutToLog("\r\nProcess complete...\r\n");
                label5.Text = "Progress: All data sync'd...";
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                button2.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
                btnGetOrders.Enabled = true;
            }
            else
            {
                Application.EnableVisualStyles();

                try
                {
                    // In a scheduled run, Form1_Load has already disabled the buttons. This
                    // handler is only reached when Load dispatches to it.
                    await AddProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }

                // The process always exits with code 0, even when the sync threw and the error was
                // only logged. A scheduler cannot tell success from failure by the exit code.
                Environment.Exit(0);
            }
        }

        private void Form1_Load(object sender, System.EventArgs e)
        {
            //Put this in to overcome the async problem.
            this.FormCanClose = true;

            //Dont allow update of fields.
            tbURL.Enabled = false;
            tbCK.Enabled= false;
            tbCS.Enabled=false;
            label5.Text = "";
            label4.Text = "";
            groupBox4.Visible= false;

            //Load webservice params
            SqlConnection SqlConn = SqlConnect();
            string strCommand = "Select * from WOO_COMMERCE";
            using (SqlCommand cmd = new SqlCommand(strCommand, SqlConn))
            {
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Every row is read, so if WOO_COMMERCE has several rows, the last one read
                    // wins. With no rows, the text boxes keep whatever text they already had.
                    while (reader.Read())
                    {
                        tbURL.Text = (string)reader["URL"];
                        tbCK.Text = (string)reader["CONSUMER_KEY"];
                        tbCS.Text = (string)reader["CONSUMER_SECRET"];
                    }
                }
            }

            //Clear richtextbox.
            CommentsLog.Clear();

            //Check if any parameters passed in
            string[] commands = System.Environment.GetCommandLineArgs();
            // Command-line mode. The buttons are disabled first, so staff cannot start a second
            // sync while the scheduled one runs. An argument that matches no case below leaves
            // them disabled, and nothing exits the process.
            if (commands.Count() > 1)
            {
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                //Command line parameters passed in
                switch (commands[1].ToString())
                {
                    case "updateallproducts":
                        // These handlers are async void and are not awaited. Load returns while
                        // the sync is still running, and the handler itself calls Environment.Exit
                        // when it is done.
                        button2_Click(sender, e);
                        break;
                    // These arguments are accepted but start no work. A run with them leaves the
                    // form open and idle.
                    case "updateproducts":
                        break;
                    case "updateprices":
                        break;
                    case "updatecategories":
                        button1_Click(sender, e);
                        break;
                }
                // This is set after the dispatch. Because the started handler has yielded at its
                // first await by then, it is still running when this runs.
                this.FormCanClose = false;
            }
        }

        /// <summary>
        /// The connection comes back already open. The caller owns it and must dispose of it.
        /// </summary>
        public static SqlConnection SqlConnect()
        {
            SqlConnection con;
            // If the "ValvirelConnectionString" entry is missing from the config file, the lookup
            // returns null and this line throws.
            string stringConnection = ConfigurationManager.ConnectionStrings["ValvirelConnectionString"].ConnectionString;
            con = new SqlConnection(stringConnection);
            con.Open();
            return con;
        }

        private void OutToLog(string output)
        {
            // The first entry is written without a leading line break. Every later entry starts on
            // its own line.
            if (!String.IsNullOrWhiteSpace(CommentsLog.Text))
            {
                CommentsLog.Select(0, 0);
                CommentsLog.AppendText("\r\n" + output);
                CommentsLog.ScrollToCaret();
            }
            else
            {
                CommentsLog.AppendText(output);
                CommentsLog.ScrollToCaret();
            }
            CommentsLog.ScrollToCaret();
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            frmSettings = new Form2();
            frmSettings.Show();
        }

        private void Form1_FormClosing(object sender, FormClosingEventArgs e)
        {
            //Update webservice params
                sql = "Update WOO_COMMERCE set URL = @url, CONSUMER_KEY = @ck, CONSUMER_SECRET = @cs ";
                using (SqlConnection SqlConn = SqlConnect())
                {
                    using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                    {
                        cmd.Parameters.AddWithValue("@url", tbURL.Text);
                        cmd.Parameters.AddWithValue("@ck", tbCK.Text);
                        cmd.Parameters.AddWithValue("@cs", tbCS.Text);
                        cmd.ExecuteNonQuery();
                    }
                }
        }
        #region Get Products
        private async void button2_Click(object sender, EventArgs e)
        {
            string[] commands = System.Environment.GetCommandLineArgs();
            if (commands.Length < 2)
            {
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Existing Woocommerce products";
                label4.Text = "Sync all existing Woocommerce products with Valvirel.";

                label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
                OutToLog("Connecting to API...");
                OutToLog("URL : " + tbURL.Text + "...");
                OutToLog("Retreiving products...");

                try
                {
                    await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    OutToLog("Oops : " + ex.Message);
                }

                //Reset Status bar
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
                btnGetOrders.Enabled = true;
            }
            else
            {
                try
                {
                    await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    OutToLog("Oops : " + ex.Message);
                }
                Environment.Exit(0);
            }
        }

        private async Task GetProducts(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, this.AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber = 1;
            List<Product> p = await wc.Product.GetAll(new Dictionary<string, string> { { "per_page", "100" }, { "page", pageNumber.ToString() } });

            Dictionary<string, string> parameters = new Dictionary<string, string> { { "per_page", "100" }, { "page", pageNumber.ToString() } };
            List<Product> products = new List<Product>();
            List<ProductImage> productsImages = new List<ProductImage>();

            bool endWhile = false;
            // Pages of 100 are requested until a page comes back empty. For example, 250 products
            // give pages of 100, 100 and 50, then an empty page 4, so four requests are made in
            // total.
            while (!endWhile)
            {
                List<Product> productsTemp = await wc.Product.GetAll(parameters);
                if (productsTemp.Count > 0)
                {
                    products.AddRange(productsTemp);
                    pageNumber++;
                    parameters["page"] = pageNumber.ToString();
                    // pageNumber has already been advanced, so this message names the next page to
                    // be fetched, not the one just received.
                    label5.Text = "Progress: Retrieving product page " + pageNumber.ToString() + "...";
                    OutToLog("Retrieving product page " + pageNumber.ToString() + "...");
                }
                else
                {
                    endWhile = true;
                }
            }

            //Clean down SHOPIFY_PRODUCTS - first clear down
            sql = "truncate table SHOPIFY_PRODUCTS";
            using (SqlConnection SqlConn = SqlConnect())
            {
                using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            //Setup status bar
            progressBarOverall.Maximum = products.Count;
            progressBarOverall.Value = 0;
            progressBarOverall.Step = 1;

            foreach (Product product in products)
            {
                try
                {
                    //ItemType = 1 = Single|2=Variant
                    sql = "Insert into SHOPIFY_PRODUCTS (id,ProductId,sku,ItemType,ParentID,ProductName) values (@id,'',@sku,1,@parentId,@name)";
                    // A new connection is opened for each product. A failed insert is logged, and
                    // the loop moves on to the next product.
                    using (SqlConnection SqlConn = SqlConnect())
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                        {
                            cmd.Parameters.AddWithValue("@id", Convert.ToString(product.id));
                            cmd.Parameters.AddWithValue("@sku", product.sku ?? "");
                            // A null parent_id is stored as a database NULL instead of failing
                            // parameter binding.
                            cmd.Parameters.AddWithValue("@parentId", (object)product.parent_id ?? DBNull.Value);
                            cmd.Parameters.AddWithValue("@name", product.name);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    OutToLog("There was an exception " + ex.Message.ToString());
                }
                //Get Variants
                await getProductVariants(URL, CK, CS, product.id);

                label5.Text = "Progress: Saving product id " + product.id + " " + product.name + "...";
                OutToLog("Saving product id " + product.id + " " + product.name + "...");

                progressBarOverall.Value++;
            }
        }

        /// <summary>
        /// Variations are fetched page by page in the same way as products, until an empty page
        /// comes back.
        /// </summary>
        private async Task getProductVariants(string URL, string CK, string CS, int? parentId)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, this.AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber = 1;
            Dictionary<string, string> varies = new Dictionary<string, string> { { "per_page", "100" }, { "page", pageNumber.ToString() } };
            List<Variation> variations= new List<Variation>();
            bool endWhile = false;
            while (!endWhile)
            {
                List<Variation> variants = await wc.Product.Variations.GetAll(parentId, varies);
                if (variants.Count > 0)
                {
                    variations.AddRange(variants);
                    pageNumber++;
                    varies["page"] = pageNumber.ToString();
                    label5.Text = "Progress: Retrieving product variants...";
                    OutToLog("Retrieving product variants...");
                }
                else
                {
                    endWhile = true;
                }
            }

            // One connection serves every variation insert for this product. It is disposed at the
            // end of the method.
            SqlConnection SqlConn = SqlConnect();
            SqlCommand cmd = new SqlCommand(sql, SqlConn);

            // A product with no variations still fills the item bar to 1 of 1, so it shows as
            // complete.
            if (variations.Count == 0)
            {
                //No variants.
                progressBarItemStepping.Maximum = 1;
                progressBarItemStepping.Value = 0;
                progressBarItemStepping.Step = 1;
                progressBarItemStepping.Value++;
            }
            else
            {
                progressBarItemStepping.Maximum = variations.Count;
                progressBarItemStepping.Value = 0;
                progressBarItemStepping.Step = 1;
            }

            //Save variants to SHOPIFY_PRODUCTS
            foreach (Variation variant in variations)
            {
                try
                {
                    //ItemType = 1 = Single|2=Variant
                    sql = "Insert into SHOPIFY_PRODUCTS (id,ProductId,sku,ItemType,ParentID,ProductName) values (@id,'',@sku,2,@parentId,@name)";
                    using (SqlCommand cmd1 = new SqlCommand(sql, SqlConn))
                    {
                        cmd1.Parameters.AddWithValue("@id", Convert.ToString(variant.id));
                        cmd1.Parameters.AddWithValue("@sku", variant.sku ?? "");
                        cmd1.Parameters.AddWithValue("@parentId", (object)parentId ?? DBNull.Value);
                        // Variations are stored with their description in place of a product name.
                        cmd1.Parameters.AddWithValue("@name", variant.description);
                        cmd1.ExecuteNonQuery();
                    }
                    label5.Text = "Progress: Saving product id " + variant.id + " " + variant.sku + "...";
                    OutToLog("Saving product id " + variant.id + " " + variant.description + "...");
                    // The bar advances only after a successful insert. A failed insert leaves it
                    // short of its maximum.
                    progressBarItemStepping.Value++;
                }
                catch (Exception ex)
                {
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }
            }
            SqlConn.Dispose();
        }
        #endregion

        #region Get Categories
        /// <summary>
        /// A scheduled run takes a different path from the button. It calls only
        /// AddUpdateAttributes and skips AddCategories and GetCategories.
        /// </summary>
        private async void button1_Click(object sender, EventArgs e)
        {
            string[] commands = System.Environment.GetCommandLineArgs();
            if (commands.Length < 2)
            {
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Categories";
                label4.Text = "Sync all categories and attributes.";

                OutToLog("Connecting to API...");
                label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();
                OutToLog("URL : " + tbURL.Text + "...");
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";

                try
                {
                    await AddCategories(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    OutToLog("Oops : " + ex.Message.ToString());
                }

                // Each step has its own try, so GetCategories still runs when AddCategories fails.
                try
                {
                    await GetCategories(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    OutToLog("Oops : " + ex.Message.ToString());
                }
                //Reset Status bar
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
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
                groupBox4.Text = "Sync categories";
                label4.Text = "Syncing all categories and attributes in woocommerce...";
                OutToLog("Connecting to API...");
                label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();
                OutToLog("URL : " + tbURL.Text + "...");
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";

                try
                {
                    // In a scheduled run, this is the only work done before the process exits.
                    await AddUpdateAttributes(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex)
                {
                    OutToLog("Oops : " + ex.Message.ToString());
                }

                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                Environment.Exit(0);
            }
        }

        private async Task GetCategories(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, this.AuthorizedHeader);
            WCObject wc = new WCObject(rest);

            int pageNumber = 1;
            List<ProductCategory> p = await wc.Category.GetAll(new Dictionary<string, string> { { "page", pageNumber.ToString() } });

            // Categories use the same paging as products: 100 per page, stopping at the first
            // empty page.
            Dictionary<string, string> parameters = new Dictionary<string, string> { { "per_page", "100" }, { "page", pageNumber.ToString() } };
            List<ProductCategory> categories = new List<ProductCategory>();

            bool endWhile = false;
            while (!endWhile)
            {
                List<ProductCategory> GetAllCategories = await wc.Category.GetAll(parameters);
                if (GetAllCategories.Count > 0)
                {
                    categories.AddRange(GetAllCategories);
                    label5.Text = "Progress: Retreiving categories...";
                    // Unlike the product loop, pageNumber is logged before it is advanced, so this
                    // message names the page just received.
                    OutToLog("Retrieving categories page " + pageNumber.ToString() + "...");
                    pageNumber++;
                    parameters["page"] = pageNumber.ToString();
                }
                else
                {
                    endWhile = true;
                }
            }

            //Clean down SHOPIFY_CATEGORIES - first clear down
            sql = "truncate table SHOPIFY_CATEGORIES";
            using (SqlConnection SqlConn = SqlConnect())
            {
                using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                {
                    cmd.ExecuteNonQuery();
                }
            }

            //Setup status bar
            progressBarOverall.Maximum = categories.Count;
            progressBarOverall.Value = 0;
            progressBarOverall.Step = 1;

            foreach (ProductCategory category in categories)
            {
                //Set status bar
                progressBarItemStepping.Maximum = 1;
                progressBarItemStepping.Value = 0;
                progressBarItemStepping.Step = 1;

                try
                {
                    sql = "Insert into SHOPIFY_CATEGORIES (id, Name, ParentID, Display, Description) values (@id, @name, @parentId, @display, @description)";
                    using (SqlConnection SqlConn = SqlConnect())
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                        {
                            cmd.Parameters.AddWithValue("@id", Convert.ToString(category.id));
                            cmd.Parameters.AddWithValue("@name", category.name);
                            // The parent id and the display value are stored as text, converted
                            // with Convert.ToString.
                            cmd.Parameters.AddWithValue("@parentId", Convert.ToString(category.parent));
                            cmd.Parameters.AddWithValue("@display", Convert.ToString(category.display));
                            cmd.Parameters.AddWithValue("@description", category.description);
                            cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failed insert is logged, and the loop carries on with the next category.
                    OutToLog("There was an exception " + ex.Message.ToString());
                }

                // The &amp; entity is decoded only for the label and the log. The stored name
                // keeps the text exactly as the API returned it.
                label5.Text = "Progress: Saving category id " + category.id + " " + category.name.Replace("&amp;", "&") + "...";
                OutToLog("Saving category id " + category.id + " " + category.name.Replace("&amp;", "&") + "...");
                progressBarItemStepping.Value++;
                progressBarOverall.Value++;
            }
        }
        #endregion
        #endregion
    }
    #endregion
}
