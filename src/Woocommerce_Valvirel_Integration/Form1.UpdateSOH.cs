using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET;
using System.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;



    namespace Woocommerce_Valvirel_Integration
    {
        public partial class Form1 : Form
    {
        // webserver connection and keys
        private string URL = ConfigurationManager.AppSettings.Get("USERNAME");
        private string CK = ConfigurationManager.AppSettings.Get("PASSWORD");
        private string CS = ConfigurationManager.AppSettings.Get("SERVERNAME");

        // launch webserver connection
        public async void UpdateSOH()
        {
            var restAPI = new MyRestAPI(URL, CK, CS);
            var wcObject = new WCObject(restAPI);

            // get inventory items in webserver
            var page = 1;


            //object to save the wooitems
            List<WooCommerceNET.WooCommerce.v2.Product> products = new List<WooCommerceNET.WooCommerce.v2.Product>();

            //bool to loop whilst there are products available to save
            bool productsToSave = true;

            SqlConnection conn = new SqlConnection();
            SqlCommand cmd = new SqlCommand();

            // Pages of 100 are requested until a page comes back short. A total that is an exact
            // multiple of 100 costs one extra, empty request. Paging runs inside the try, so its
            // failures reach the catch below.
            try
            {
                while (productsToSave)
                {

                    List<WooCommerceNET.WooCommerce.v2.Product> items = await wcObject.Product.GetAll(new Dictionary<string, string>() { { "page", page.ToString() }, { "per_page", "100" } });

                    // The whole catalogue is held in memory so each database row matches by sku
                    // without another request.
                    products.AddRange(items);
                    page++;
                    //save reference for next page of products
                    productsToSave = items.Count == 100;
                }

                // update the stock of all inventory items that we stock on the webserver

                //create initial sql server connection
                conn = new SqlConnection(ConfigurationManager.ConnectionStrings["ValvirelDBAPI.Properties.Settings.BelvatorConnectionString"].ConnectionString);

                conn.Open();

                //sql server commands
                cmd = new SqlCommand("dbo.GetWebProducts", conn);

                cmd.CommandType = CommandType.StoredProcedure;

                // get items from Valvirel DB
                SqlDataReader rdrUpdateSOH;

                rdrUpdateSOH = cmd.ExecuteReader();
                while (rdrUpdateSOH.Read())
                {
                    string hashtag = rdrUpdateSOH["hashtag2"] as string;

                    // Only rows tagged with one of these two hashtag2 values are pushed to the
                    // shop.
                    if (hashtag == "Laminex" || hashtag == "Laminex parent")
                    {


                        // find item in local 

                        WooCommerceNET.WooCommerce.v2.Product p = products.Find(w => w.sku == (string)rdrUpdateSOH["sku"]);


                        // if item in local list
                        if (p != null)
                        {
                            // The column is read as a string and parsed. Non-numeric text throws,
                            // which ends every remaining update.
                            p.stock_quantity = Convert.ToInt32((string)rdrUpdateSOH["stock_quantity"]);
                            // Updates are sent one at a time, awaited in turn, while the reader
                            // keeps the connection open.
                            var result = await wcObject.Product.Update((int)p.id, p);
                        }

                    }
                }
            }

            catch (Exception e)
            {
                ErrorLogging(e);
                OutToLog("Oops : " + e.Message.ToString());
                return;
            }
            finally
            {
                // Created empty above, so Close has an object even if opening fails.
                conn.Close();

            }

            // Set only when every update went through.
            label1.Text = "Sales On Hand updated at : " + DateTime.Now;

        }

        private async void label1_Click(object sender, EventArgs e)
        {
            // runs the UpdateSOH once
            UpdateSOH();
        }


    }
}
