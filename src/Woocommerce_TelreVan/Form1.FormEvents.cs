/*
 * Loads the WooCommerce REST endpoint and key pair from the WOO_COMMERCE table into read-only text
 * boxes when the form opens, and writes the same three values back when it closes. When the
 * program is started with an argument, Load locks the action buttons and runs the matching handler
 * at once, as an unattended job. The product sync handler checks the arguments again:
 * interactively it locks the buttons while GetProducts runs and unlocks them afterwards, but
 * unattended it ends the process with exit code 0 or 1. SqlConnect hands each caller an already
 * open connection, which the caller must dispose.
 */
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

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {
        #region Private Methods

        #region Form Events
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
                // Every row is read, so with several rows the last row's values are kept, and with
                // no rows the text boxes keep whatever text they had. A NULL in any of the three
                // columns makes the string cast throw.
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        tbURL.Text = (string)reader["URL"];
                        tbCK.Text = (string)reader["CONSUMER_KEY"];
                        tbCS.Text = (string)reader["CONSUMER_SECRET"];
                    }
                }
            }
            SqlConn.Dispose();

            //Clear richtextbox.
            CommentsLog.Clear();

            //Check if any parameters passed in
            string[] commands = System.Environment.GetCommandLineArgs();
            // Element 0 of GetCommandLineArgs is the program's own path, so a count above 1 means
            // at least one real argument was given. An argument that matches no case below leaves
            // the buttons locked and runs nothing.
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
                        button2_Click(sender, e);
                        break;
                    // These run Sync Products and Update Prices, which exit in the same way.
                    case "updateproducts":
                        btnAddProducts_Click(sender, e);
                        break;
                    case "updateprices":
                        butUpdateExistingStockPrices_Click(sender, e);
                        break;
                    case "updatecategories":
                        button1_Click(sender, e);
                        break;
                }
                this.FormCanClose = false;
            }
        }

        public static SqlConnection SqlConnect()
        {
            SqlConnection con;
            // If the "ValvirelConnectionString" entry is missing from the config file, the lookup
            // returns null and this line throws.
            string stringConnection = ConfigurationManager.ConnectionStrings["ValvirelConnectionString"].ConnectionString;
            // The connection is opened before it is returned, so callers can run commands at once
            // and are responsible for disposing it.
            con = new SqlConnection(stringConnection);
            con.Open();
            return con;
        }

        private void OutToLog(string output)
        {
            // Only a log that already has visible text gets a line break first. This keeps the
            // first message from starting with a blank line, while every later message begins on a
            // line of its own.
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
                // The UPDATE has no WHERE clause, so it writes the three values into every row,
                // which matches Load reading whichever row comes last. Because the text boxes are
                // disabled, the values are normally the ones Load read.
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
            // Fewer than two arguments means a user clicked the button. Any argument at all means
            // the run came from the "updateallproducts" startup path in Form1_Load.
            if (commands.Length < 2)
            {
                // All action buttons stay disabled until GetProducts finishes, so a second sync
                // cannot be started while one is still running.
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

                label5.Text = "Progress: Connecting to Woocomerce REST API...";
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
                    // A failure is only logged, so the completion message and the re-enabling of
                    // the buttons still follow it.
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
                    // Exiting here means the Exit(0) below is never reached after a failure, so a
                    // scheduler sees code 1 for a failed sync and code 0 for a good one.
                    Environment.Exit(1);
                }
                Environment.Exit(0);
            }
        }
        #endregion

        #endregion
    }
    #endregion
}
