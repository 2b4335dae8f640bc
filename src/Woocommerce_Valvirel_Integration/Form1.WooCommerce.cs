/*
 * Pulls WooCommerce products and their variations through the REST API and writes them into the
 * SHOPIFY_PRODUCTS table, reporting progress on label5, the log and two progress bars. GetProducts
 * reads product pages 100 at a time until an empty page comes back, empties the table, inserts
 * each product as ItemType 1, and then calls getProductVariants for that product.
 * getProductVariants pages the variations the same way and inserts each one as ItemType 2, with
 * the product's id as its parent. Both methods assign the shared sql field just before building
 * each command. The button handler locks the form controls while AddProducts runs; when extra
 * command-line arguments are present, it runs without locking the form and then ends the process.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data.SqlClient;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using System.Windows.Forms;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1
    {
        /// <summary>
        /// Every page is fetched before the table is truncated, so an API failure thrown from
        /// GetAll leaves the existing rows untouched.
        /// </summary>
        private async Task GetProducts(string URL,string CK,string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS,AuthorizedHeader);
            var wc = new WCObject(rest);

            int pageNumber = 1;
            var p = await wc.Product.GetAll(new Dictionary<string, string> { { "per_page", "100" },{"page",pageNumber.ToString()} });

            // Paging trace: 250 products give pages 1, 2 and 3 with 100, 100 and 50 items, and
            // page 4 comes back empty, which ends the loop.
            Dictionary<string, string> parameters = new Dictionary<string, string> { { "per_page", "100" }, { "page", pageNumber.ToString() } };
            List<Product> products = new List<Product>();
            bool endWhile = false;

            while (endWhile == false)
            {
             
                List<Product> productsTemp = await wc.Product.GetAll(parameters);
                if (productsTemp.Count > 0)
                {
                    
                    products.AddRange(productsTemp);
                    pageNumber++;
                    parameters["page"] = pageNumber.ToString();
                    
                    // pageNumber has already been incremented here, so the text names the page
                    // about to be requested, not the one just read.
                    label5.Text = "Progress: Retrieving product page " + pageNumber.ToString() + "...";
                    OutToLog("Retrieving product page " + pageNumber.ToString() + "...");
                }
                else
                    endWhile = true;
            }

            // Truncation runs once per call and only after fetching succeeds, so the product rows
            // inserted below replace the whole table.
            sql = "truncate table SHOPIFY_PRODUCTS";
            using (SqlConnection SqlConn = SqlConnect())
            {
                // Create Command.
                using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                {
                    cmd.CommandTimeout = 30;
                    // Execute the Command.
                    cmd.ExecuteNonQuery();
                }
            }

            // The bar's maximum is the product count, and each loop pass adds one step.
            progressBarOverall.Maximum = products.Count;
            progressBarOverall.Value = 0;
            progressBarOverall.Step = 1;
            foreach (Product product in products)
            {
                // A failed insert is only logged, so the loop carries on and the product's
                // variations are still fetched.
                try
                {
                    // ProductId is always stored as an empty string literal, and ItemType 1
                    // separates products from the variation rows, which use 2.
                    sql = "Insert into SHOPIFY_PRODUCTS (id,ProductId,sku,ItemType,ParentID,ProductName,short_description,description,weight,length,height,width,external_url) " +
                    "values (@id,'',@sku,1,@parentId,@name,@shortDescription,@description,@weight,@length,@height,@width,@externalUrl)";
                    // Each product insert opens and disposes its own connection.
                    using (SqlConnection SqlConn = SqlConnect())
                    {
                        using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                        {
                           cmd.Parameters.AddWithValue("@id", Convert.ToString((object)product.id));
                           cmd.Parameters.AddWithValue("@sku", Convert.ToString((object)product.sku));
                           // A null parent_id is sent as DBNull so that the column receives SQL
                           // NULL.
                           cmd.Parameters.AddWithValue("@parentId", (object)product.parent_id ?? DBNull.Value);
                           cmd.Parameters.AddWithValue("@name", product.name);
                           cmd.Parameters.AddWithValue("@shortDescription", Convert.ToString((object)product.short_description));
                           cmd.Parameters.AddWithValue("@description", Convert.ToString((object)product.description));
                           // A null weight converts to 0, while text that isn't a number throws;
                           // the catch then logs it, and the row is skipped.
                           cmd.Parameters.AddWithValue("@weight", Convert.ToDecimal(product.weight));
                           // If dimensions is null, this throws, and the catch skips the row.
                           cmd.Parameters.AddWithValue("@length", Convert.ToString((object)product.dimensions.length));
                           cmd.Parameters.AddWithValue("@height", Convert.ToString((object)product.dimensions.height));
                           cmd.Parameters.AddWithValue("@width", Convert.ToString((object)product.dimensions.width));
                           cmd.Parameters.AddWithValue("@externalUrl", Convert.ToString((object)product.external_url));
                           cmd.ExecuteNonQuery();
                        }
                    }
                }
                catch (Exception ex)
                {
                    OutToLog("There was an exception " + ex.Message.ToString());
                }

                // This call sits outside the try, so an API or other uncaught failure while
                // loading variations ends the whole product loop.
                await getProductVariants(URL,CK,CS,product.id);
             
                label5.Text = "Progress: Saving product id " + product.id + " " + product.name + "...";
                OutToLog("Saving product id "+product.id+" "+product.name+"...");
                // The bar advances whether or not the insert succeeded.
                progressBarOverall.Value++;
  
            }
        }

        /// <summary>
        /// parentId is both the product whose variations are requested and the value stored in each
        /// variation row's ParentID.
        /// </summary>
        private async Task getProductVariants(string URL, string CK, string CS, int? parentId)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS,AuthorizedHeader);
            var wc = new WCObject(rest);
            int pageNumber = 1;
           
            Dictionary<string, string> parameters = new Dictionary<string, string> { { "per_page", "100" }, { "page", pageNumber.ToString() } };
            List<Variation> variations = new List<Variation>();
            bool endWhile = false;

            while (endWhile == false)
            {
                // The variation pages are read with the same per_page and page loop as the
                // products, stopping at the first empty page.
                List<Variation> variants = await wc.Product.Variations.GetAll(parentId, parameters);
               
                if (variants.Count > 0)
                {
                    
                    variations.AddRange(variants);
                    pageNumber++;
                    parameters["page"] = pageNumber.ToString();

                    label5.Text = "Progress: Retrieving product variants...";
                    OutToLog("Retrieving product variants...");
                }
                else
                    endWhile = true;
            }
            
            // One connection is opened after all pages are fetched and is shared by every
            // variation insert, then disposed after the loop.
            SqlConnection SqlConn = SqlConnect();
            // With no variations the bar is given a maximum of 1 and filled at once, so it still
            // shows this product as done.
            if(variations.Count == 0)
            {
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
            foreach (Variation variant in variations)
            {
                try
                {
                    // Variation rows have an empty ProductName and store the image src in
                    // external_url and the image id in picture.
                    sql = "Insert into SHOPIFY_PRODUCTS (id,ProductId,sku,ItemType,ParentID,ProductName,weight,length,height,width,external_url,picture) " +
                    "values (@id,'',@sku,2,@parentId,'',@weight,@length,@height,@width,@externalUrl,@picture)";

                   
                    using (SqlCommand cmdVariants = new SqlCommand(sql, SqlConn))
                    {
                        cmdVariants.Parameters.AddWithValue("@id", Convert.ToString((object)variant.id));
                        cmdVariants.Parameters.AddWithValue("@sku", Convert.ToString((object)variant.sku));
                        cmdVariants.Parameters.AddWithValue("@parentId", (object)parentId ?? DBNull.Value);
                        cmdVariants.Parameters.AddWithValue("@weight", Convert.ToDecimal(variant.weight));
                        cmdVariants.Parameters.AddWithValue("@length", Convert.ToString((object)variant.dimensions.length));
                        cmdVariants.Parameters.AddWithValue("@height", Convert.ToString((object)variant.dimensions.height));
                        cmdVariants.Parameters.AddWithValue("@width", Convert.ToString((object)variant.dimensions.width));
                        // A variation without an image throws here, and the catch skips that row.
                        cmdVariants.Parameters.AddWithValue("@externalUrl", Convert.ToString((object)variant.image.src));
                        cmdVariants.Parameters.AddWithValue("@picture", Convert.ToString((object)variant.image.id));
                        cmdVariants.ExecuteNonQuery();
                    }

                    label5.Text = "Progress: Saving product id " + variant.id + " " + variant.sku + "...";
                    OutToLog("Saving product id " + variant.id + " " + variant.description + "...");
                    // Because this step is inside the try, the bar only advances for variations
                    // that were saved.
                    progressBarItemStepping.Value++;
                }
                catch(Exception ex)
                {
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }
            }
            
            SqlConn.Dispose();
        }


        /// <summary>
        /// Handles the sync button, choosing between an interactive run and an unattended run that
        /// ends the process.
        /// </summary>
        private async void btnAddProducts_Click(object sender, EventArgs e)
        {
            string[] args = System.Environment.GetCommandLineArgs();

           
            // GetCommandLineArgs puts the executable path first, so fewer than 2 elements means
            // the program was started with no extra argument and runs interactively.
            if (args.Length < 2)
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
                label5.Text = "Progress: Connecting to Woocomerce REST API...";

                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
                cbSyncAll.Enabled = false;
                dtDateLastSync.Enabled = false;

                OutToLog("Connecting to API...");
                OutToLog("URL : " + tbURL.Text + "...");
                OutToLog("Retreiving products...");
                try
                {
                    await AddProducts(tbURL.Text, tbCK.Text, tbCS.Text);

                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }


                // Completion is reported even after an exception, because the catch only logs and
                // then falls through.
                OutToLog("\r\nProcess complete...\r\n");
                label5.Text = "Progress: All data sync'd...";


                // The controls disabled above are turned back on, so the user can start another
                // sync.
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                button2.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
                btnGetOrders.Enabled = true;
                cbSyncAll.Enabled = true;
                dtDateLastSync.Enabled = true;
            }
            else
            {

                Application.EnableVisualStyles();
                try
                {
                    await AddProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                    
                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog("There was an exception : {" + ex.Message.ToString() + "}");
                }

                // The process always exits with code 0 here, including after an exception from
                // AddProducts.
                Environment.Exit(0);
            }
        }
    }
}
