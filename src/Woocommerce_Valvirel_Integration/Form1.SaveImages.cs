/*
 * Runs button-driven jobs on the main form: a stock-on-hand sync of existing WooCommerce products,
 * and an export of product pictures from the stock_pics table to a local folder followed by FTP
 * upload. Each job disables the action buttons, shows groupBox4 as a progress console, runs its
 * work, sends errors to ErrorLogging and OutToLog, and in the GUI path re-enables the buttons. The
 * sync awaits GetProducts before UpdateProductsSOH. Picture bytes pass through the shared
 * base64String field into Base64ToImage, are saved under WebImageFolder, and the saved path is
 * handed to UploadImageToFtp.
 */
using System;
using System.Data.SqlClient;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading.Tasks;
using System.Windows.Forms;
using WooCommerceNET.WooCommerce.v2;
using System.Linq;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using System.Configuration;
using System.Diagnostics;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {
        private async Task UpdateProductCategories(string URL, string CK, string CS)
        {

            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WooCommerceNET.WooCommerce.v2.WCObject wc = new WCObject(rest);

            SqlConnection SqlConn = SqlConnect();


        }

        /// <summary>
        /// The two branches run the same awaited sync. The GUI branch then re-enables the buttons,
        /// while the command-line branch ends the process instead.
        /// </summary>
        private async void butUpdateExistingStockUnits_Click(object sender, EventArgs e)
        {
            //Update Stock for existing Woocommerce Products needing Stock on hand only updates
            string[] args = Environment.GetCommandLineArgs();
            
            // GetCommandLineArgs includes the executable path as element 0. Launching "app.exe"
            // alone gives Length 1 and takes this GUI branch. "app.exe x" gives Length 2 and takes
            // the branch that exits afterwards.
            if (args.Length < 2)
            {
                //this form
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                btnSaveImages.Enabled = false;

                //Show console components
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Existing Woocommerce products";
                label4.Text = "Sync all existing Woocommerce products stock on hand only with Valvirel.";
                label5.Text = "Progress: Connecting to Woocomerce REST API...";
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
                OutToLog("Connecting to Woocommerce REST API...");
                OutToLog("URL : " + tbURL.Text + "...");
                try
                {
                    //Get existing products on Woocommerce
                    await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);

                    //Update items that need Stock on hand only Update
                    await UpdateProductsSOH(tbURL.Text, tbCK.Text, tbCS.Text);

                }
                catch (Exception ex)
                {
                    // An exception from either await lands here. If GetProducts throws,
                    // UpdateProductsSOH is not run.
                    ErrorLogging(ex);
                    OutToLog("Oops : " + ex.Message.ToString());
                }
                // Reached after success or a caught exception alike, so the completion message and
                // label appear in both cases.
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
                btnGetOrders.Enabled = true;
                btnSaveImages.Enabled = true;
            }
            else
            {
                //Running from command line with parameters, Don't worry abou GUI elements.
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                btnSaveImages.Enabled = false;

                //Show console components
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Existing Woocommerce products";
                label4.Text = "Sync all existing Woocommerce products stock on hand only with Valvirel.";
                label5.Text = "Progress: Connecting to Woocomerce REST API...";
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
                OutToLog("Connecting to Woocommerce REST API...");
                OutToLog("URL : " + tbURL.Text + "...");
                try
                {
                    //Get existing products on Woocommerce
                    await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);

                    //Update items that need Stock on hand only Update
                    await UpdateProductsSOH(tbURL.Text, tbCK.Text, tbCS.Text);

                }
                catch (Exception ex)
                {
                    ErrorLogging(ex);
                    OutToLog("Oops : " + ex.Message.ToString());
                }

                // Runs after success or a caught error alike, and the exit code below is 0 either
                // way.
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";

                //Close App once done syncing.
                Environment.Exit(0);
            }

        }

            #region btnSaveImages_Click
            /// <summary>
            /// UpdateImages is called without await, so it runs to completion on this thread before
            /// the buttons are re-enabled.
            /// </summary>
            private async void btnSaveImages_Click(object sender, EventArgs e)
        {
            //Upload images to wordpress

            //Disable buttons not in use
             btnAddProducts.Enabled = false;
            button1.Enabled = false;
            button2.Enabled = false;
            butUpdateExistingStockPrices.Enabled = false;
            butUpdateExistingStockUnits.Enabled = false;
            btnUpdateAllProducts.Enabled = false;
            btnGetOrders.Enabled = false;
            btnSaveImages.Enabled = false;
                



            //Show console components
            groupBox4.Visible = true;
            groupBox4.Text = "Process Images from Valvirel";
            // Per-row failures are logged inside UpdateImages' loop. This catch sees failures
            // outside a row's try, such as opening the connection or creating the folder.
            try
            {
                //Upload and delete images
                UpdateImages(); 
            }
            catch (Exception ex)
            {
                ErrorLogging(ex);
                OutToLog("Ohh no!, we have a problem uploading images:" + ex.Message.ToString());
            }

            OutToLog("\r\nProcess complete...");
            label5.Text = "Progress: All images processed...";

            //Enable buttons not in use
            btnAddProducts.Enabled = true;
            button1.Enabled = true;
            button2.Enabled = true;
            btnUpdateAllProducts.Enabled = true;
            butUpdateExistingStockPrices.Enabled = true;
            butUpdateExistingStockUnits.Enabled = true;
            btnGetOrders.Enabled = true;
            btnSaveImages.Enabled = true;
        }
        #endregion btnSaveImages_Click

        #region Images
        /// <summary>
        /// Encodes the image file fileName under ValvirelWebImage in the working directory, keeping
        /// its original format.
        /// </summary>
        public string ImageToBase64(string fileName)
        {
            // The path is built by plain string concatenation, so WebImageFolder has to supply its
            // own separators.
            string path = Directory.GetCurrentDirectory(); //Add directory 
            path += WebImageFolder + fileName;
            using (Image image = Image.FromFile(path))
            {
                using (MemoryStream m = new MemoryStream())
                {
                    // Saving with RawFormat keeps the file's original encoding instead of
                    // re-encoding to a fixed format.
                    image.Save(m, image.RawFormat);
                    byte[] imageBytes = m.ToArray();

                    // The result is also left in the shared base64String field, which
                    // Base64ToImage reads.
                    base64String = Convert.ToBase64String(imageBytes);
                    return base64String;
                }
            }
        }
        /// <summary>
        /// Takes no argument and decodes whatever was last stored in base64String, so the caller
        /// must set that field first, as UpdateImages does. The MemoryStream is not disposed
        /// because a GDI+ Image built from a stream needs the stream for the image's lifetime.
        /// </summary>
        public Image Base64ToImage()
        {

            byte[] imageBytes = Convert.FromBase64String(base64String);
            MemoryStream ms = new MemoryStream(imageBytes, 0, imageBytes.Length);
            // Convert byte[] to Image
            ms.Write(imageBytes, 0, imageBytes.Length);
            Image image = Image.FromStream(ms, true);
            return image;
        }

        /// <summary>
        /// Saves every picture in stock_pics to ValvirelWebImage under the working directory and
        /// uploads each one over FTP as it is saved.
        /// </summary>
        private void UpdateImages()
        {
            //Activate invisible picturebox for processing images
            pictureBox2.Enabled = true;

            //Create a folder to save Web images
            string path = Directory.GetCurrentDirectory(); //Add directory 
            path += WebImageFolder;
            // Directory.CreateDirectory also succeeds on an existing folder, so this check only
            // skips a redundant call.
            bool exists = System.IO.Directory.Exists(path);
            if (!exists)
            {
                System.IO.Directory.CreateDirectory(path);
            }
            
            //Get images from Valvirel database
            sql = "select PLU, PICTURE,  [ext] = case MIMETYPE when 'TdxPNGImage' then '.png' else '.jpg' end from stock_pics";

            // Each row's ext column is ".png" when MIMETYPE is TdxPNGImage and ".jpg" otherwise,
            // and the saved file is PLU plus ext, e.g. PLU "1234" with a PNG gives
            // ValvirelWebImage\1234.png. The reader reads it back as "EXT", which SqlDataReader
            // matches case-insensitively.
            using (SqlConnection SqlConn = SqlConnect())
            {
                using (SqlCommand SqlCmd = new SqlCommand(sql, SqlConn))
                {
                    // ExecuteReader needs an open connection, so SqlConnect must return one
                    // already opened.
                    using (SqlDataReader SqlRdr = SqlCmd.ExecuteReader())
                    {

                        //Save images to folder

                        while (SqlRdr.Read())
                        {
                            // A failing row is logged and the loop moves on to the next row.
                            // Examples are a null PICTURE (casting DBNull to byte[] throws),
                            // undecodable image data, or missing FTP settings.
                            try
                            {
                                // Convert byte to Base64
                                base64String = System.Convert.ToBase64String((byte[])SqlRdr["PICTURE"]);

                                //Convert Base64 to Image
                                using (Image picture = Base64ToImage()) picture.Save(path + (string)SqlRdr["PLU"] + (string)SqlRdr["EXT"]);
                                // The preview and the upload both use the file just saved on disk,
                                // not the in-memory image.
                                pictureBox2.ImageLocation = path + (string)SqlRdr["PLU"] + (string)SqlRdr["EXT"];
                                UploadImageToFtp(path + (string)SqlRdr["PLU"] + (string)SqlRdr["EXT"]);
                                label5.Text = "Progress: processing image " + (string)SqlRdr["PLU"] + (string)SqlRdr["EXT"];
                            }
                            catch (Exception ex)
                            {
                                OutToLog(ex.Message.ToString());
                            }
                            // This runs after the catch too. A null PLU makes the string cast
                            // throw here, outside the per-row try, which ends the loop and reaches
                            // btnSaveImages_Click's catch.
                            pictureBox2.ImageLocation = path + (string)SqlRdr["PLU"] + (string)SqlRdr["EXT"];
                        }


                    }

                }
            }

        }

        private void UploadImageToFtp(string filename)
        {
            FtpWebRequest ftpRequest;
            FileInfo fileinfo = new FileInfo(filename);
           
                // AppSettings returns null for a missing key, so ToString throws here. This
                // happens before the try below, so the exception reaches the caller's per-row
                // catch.
                string ftpHost = System.Configuration.ConfigurationManager.AppSettings["ftpHost"].ToString();
                string ftpUser = System.Configuration.ConfigurationManager.AppSettings["ftpUser"].ToString();
                string ftpPW = System.Configuration.ConfigurationManager.AppSettings["ftpPW"].ToString();
                 string uri = "ftp://" + ftpHost + "/wp-content/uploads/" + fileinfo.Name;
                ftpRequest = (FtpWebRequest)WebRequest.Create(new Uri(uri));


                using (WebClient request = new WebClient())
                {
                    ftpRequest.Credentials = new NetworkCredential(ftpUser, ftpPW);
                    ftpRequest.KeepAlive = true;
                    ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                    ftpRequest.UseBinary = true;
                    // ContentLength is set to the exact file size so the announced length matches
                    // the bytes written below.
                    ftpRequest.ContentLength = fileinfo.Length;

                    //Upload file
                    int buffLength = 1024;
                    byte[] buff = new byte[buffLength];
                    int contentLen;

                    FileStream fs = fileinfo.OpenRead();
                    try
                    {
                        Stream stm = ftpRequest.GetRequestStream();
                        contentLen = fs.Read(buff, 0, buffLength);

                        // Read returns 0 only at end of file, which ends the loop. A 2500-byte
                        // file goes out as 1024, 1024 and then 452 bytes.
                        while (contentLen != 0)
                        {
                            stm.Write(buff, 0, contentLen);
                            contentLen = fs.Read(buff, 0, buffLength);
                        }
                        // Closing the request stream completes the upload. The file stream is
                        // closed both here and in the catch.
                        stm.Close();
                        fs.Close();
                    }
                    catch (Exception ex)
                    {
                        // Upload errors are logged but not rethrown, so UpdateImages still updates
                        // the label for this row.
                        ErrorLogging(ex);
                        OutToLog("FTP Upload Error : " + ex.Message);
                        fs.Close();
                    }
                }
        }

        #endregion Images

        private void button4_Click(object sender, EventArgs e)
        {
            // Delegates to btnGetOrders_Click with the same sender and arguments.
            btnGetOrders_Click(sender, e);
        }

 

        /// <summary>
        /// Set to true only by the cancel button. Nothing in this file sets it back to false.
        /// </summary>
        private bool cancelSync;

        private async void btnCancelSync_Click(object sender, EventArgs e)
        {
            // A running Update All Products stops before its next row.
            cancelSync = true;
        }

        private void cbSyncAll_CheckedChanged(object sender, EventArgs e)
        {
            // The last-sync date picker can only be edited while Sync All is unchecked.
            if(cbSyncAll.Checked == true)
            {
                dtDateLastSync.Enabled = false;
            }
            else
            {
                dtDateLastSync.Enabled = true;
            }
        }

        /// <summary>
        /// Passes disposing through to the base form. When disposing is false, only base.Dispose
        /// runs and the designer's components container is left alone.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
