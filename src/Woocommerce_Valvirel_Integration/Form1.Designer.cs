namespace Woocommerce_Valvirel_Integration
{
    partial class Form1
    {
        #region Windows Form Designer generated code

        /// <summary>
        /// Creates the window's controls, lays them out and wires their events.
        /// </summary>
        private void InitializeComponent()
        {
            this.BtnSettings = new System.Windows.Forms.Button();
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.toolStripStatusLabel2 = new System.Windows.Forms.ToolStripStatusLabel();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.label3 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.tbCS = new System.Windows.Forms.TextBox();
            this.tbCK = new System.Windows.Forms.TextBox();
            this.tbURL = new System.Windows.Forms.TextBox();
            this.CommentsLog = new System.Windows.Forms.RichTextBox();
            this.butUpdateExistingStockPrices = new System.Windows.Forms.Button();
            this.butUpdateExistingStockUnits = new System.Windows.Forms.Button();
            this.btnGetOrders = new System.Windows.Forms.Button();
            this.button2 = new System.Windows.Forms.Button();
            this.btnAddProducts = new System.Windows.Forms.Button();
            this.button1 = new System.Windows.Forms.Button();
            this.pictureBox3 = new System.Windows.Forms.PictureBox();
            this.Label7 = new System.Windows.Forms.Label();
            this.btnUpdateAllProducts = new System.Windows.Forms.Button();
            this.btnSaveImages = new System.Windows.Forms.Button();
            this.pictureBox2 = new System.Windows.Forms.PictureBox();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.progressBarItemStepping = new System.Windows.Forms.ProgressBar();
            this.label5 = new System.Windows.Forms.Label();
            this.label4 = new System.Windows.Forms.Label();
            this.progressBarOverall = new System.Windows.Forms.ProgressBar();
            this.label8 = new System.Windows.Forms.Label();
            this.dtDateLastSync = new System.Windows.Forms.DateTimePicker();
            this.lblDateLastSync = new System.Windows.Forms.Label();
            this.cbSyncAll = new System.Windows.Forms.CheckBox();
            this.btnCancelSync = new System.Windows.Forms.Button();
            this.groupBox4.SuspendLayout();
            this.SuspendLayout();
            //
            // shop connection
            //
            this.pictureBox1.Location = new System.Drawing.Point(12, 12);
            this.pictureBox1.Size = new System.Drawing.Size(64, 64);
            this.label1.Location = new System.Drawing.Point(90, 15);
            this.label1.Size = new System.Drawing.Size(110, 20);
            this.label1.Text = "Shop URL";
            this.label1.Click += new System.EventHandler(this.label1_Click);
            this.label2.Location = new System.Drawing.Point(90, 43);
            this.label2.Size = new System.Drawing.Size(110, 20);
            this.label2.Text = "Consumer key";
            this.label3.Location = new System.Drawing.Point(90, 71);
            this.label3.Size = new System.Drawing.Size(110, 20);
            this.label3.Text = "Consumer secret";
            this.tbURL.Location = new System.Drawing.Point(205, 12);
            this.tbURL.Size = new System.Drawing.Size(460, 22);
            this.tbCK.Location = new System.Drawing.Point(205, 40);
            this.tbCK.Size = new System.Drawing.Size(460, 22);
            this.tbCS.Location = new System.Drawing.Point(205, 68);
            this.tbCS.Size = new System.Drawing.Size(460, 22);
            this.BtnSettings.Location = new System.Drawing.Point(680, 12);
            this.BtnSettings.Size = new System.Drawing.Size(190, 28);
            this.BtnSettings.Text = "Settings";
            this.BtnSettings.Click += new System.EventHandler(this.BtnSettings_Click);
            this.Label7.Location = new System.Drawing.Point(680, 48);
            this.Label7.Size = new System.Drawing.Size(120, 40);
            this.Label7.Text = "Valvirel";
            this.pictureBox3.Location = new System.Drawing.Point(806, 48);
            this.pictureBox3.Size = new System.Drawing.Size(64, 40);
            //
            // log box
            //
            this.CommentsLog.Location = new System.Drawing.Point(12, 100);
            this.CommentsLog.Size = new System.Drawing.Size(653, 300);
            this.CommentsLog.ReadOnly = true;
            //
            // action buttons
            //
            this.button1.Location = new System.Drawing.Point(680, 100);
            this.button1.Size = new System.Drawing.Size(190, 28);
            this.button1.Text = "Sync Categories";
            this.button1.Click += new System.EventHandler(this.button1_Click);
            this.button2.Location = new System.Drawing.Point(680, 132);
            this.button2.Size = new System.Drawing.Size(190, 28);
            this.button2.Text = "Get Products";
            this.button2.Click += new System.EventHandler(this.button2_Click);
            this.btnAddProducts.Location = new System.Drawing.Point(680, 164);
            this.btnAddProducts.Size = new System.Drawing.Size(190, 28);
            this.btnAddProducts.Text = "Sync Products";
            this.btnAddProducts.Click += new System.EventHandler(this.btnAddProducts_Click);
            this.btnGetOrders.Location = new System.Drawing.Point(680, 196);
            this.btnGetOrders.Size = new System.Drawing.Size(190, 28);
            this.btnGetOrders.Text = "Get Orders";
            this.btnGetOrders.Click += new System.EventHandler(this.btnGetOrders_Click);
            this.butUpdateExistingStockPrices.Location = new System.Drawing.Point(680, 228);
            this.butUpdateExistingStockPrices.Size = new System.Drawing.Size(190, 28);
            this.butUpdateExistingStockPrices.Text = "Update Prices";
            this.butUpdateExistingStockPrices.Click += new System.EventHandler(this.butUpdateExistingStockPrices_Click);
            this.butUpdateExistingStockUnits.Location = new System.Drawing.Point(680, 260);
            this.butUpdateExistingStockUnits.Size = new System.Drawing.Size(190, 28);
            this.butUpdateExistingStockUnits.Text = "Update Stock";
            this.butUpdateExistingStockUnits.Click += new System.EventHandler(this.butUpdateExistingStockUnits_Click);
            this.btnUpdateAllProducts.Location = new System.Drawing.Point(680, 292);
            this.btnUpdateAllProducts.Size = new System.Drawing.Size(190, 28);
            this.btnUpdateAllProducts.Text = "Update All Products";
            this.btnUpdateAllProducts.Click += new System.EventHandler(this.btnUpdateAllProducts_Click);
            this.btnCancelSync.Location = new System.Drawing.Point(680, 324);
            this.btnCancelSync.Size = new System.Drawing.Size(190, 28);
            this.btnCancelSync.Text = "Cancel Sync";
            this.btnCancelSync.Click += new System.EventHandler(this.btnCancelSync_Click);
            this.btnSaveImages.Location = new System.Drawing.Point(680, 356);
            this.btnSaveImages.Size = new System.Drawing.Size(190, 28);
            this.btnSaveImages.Text = "Save Images";
            this.btnSaveImages.Click += new System.EventHandler(this.btnSaveImages_Click);
            //
            // last sync
            //
            this.lblDateLastSync.Location = new System.Drawing.Point(12, 412);
            this.lblDateLastSync.Size = new System.Drawing.Size(110, 20);
            this.lblDateLastSync.Text = "Last sync";
            this.dtDateLastSync.Location = new System.Drawing.Point(125, 408);
            this.dtDateLastSync.Size = new System.Drawing.Size(250, 22);
            this.cbSyncAll.Location = new System.Drawing.Point(390, 408);
            this.cbSyncAll.Size = new System.Drawing.Size(120, 24);
            this.cbSyncAll.Text = "Sync all";
            this.cbSyncAll.CheckedChanged += new System.EventHandler(this.cbSyncAll_CheckedChanged);
            this.pictureBox2.Location = new System.Drawing.Point(680, 392);
            this.pictureBox2.Size = new System.Drawing.Size(190, 150);
            this.pictureBox2.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox2.WaitOnLoad = true;
            //
            // progress
            //
            this.groupBox4.Controls.Add(this.label4);
            this.groupBox4.Controls.Add(this.label5);
            this.groupBox4.Controls.Add(this.progressBarItemStepping);
            this.groupBox4.Controls.Add(this.label8);
            this.groupBox4.Controls.Add(this.progressBarOverall);
            this.groupBox4.Location = new System.Drawing.Point(12, 440);
            this.groupBox4.Size = new System.Drawing.Size(653, 150);
            this.label4.Location = new System.Drawing.Point(10, 20);
            this.label4.Size = new System.Drawing.Size(630, 20);
            this.label5.Location = new System.Drawing.Point(10, 44);
            this.label5.Size = new System.Drawing.Size(630, 20);
            this.progressBarItemStepping.Location = new System.Drawing.Point(10, 70);
            this.progressBarItemStepping.Size = new System.Drawing.Size(630, 20);
            this.label8.Location = new System.Drawing.Point(10, 96);
            this.label8.Size = new System.Drawing.Size(630, 20);
            this.label8.Text = "Overall";
            this.progressBarOverall.Location = new System.Drawing.Point(10, 120);
            this.progressBarOverall.Size = new System.Drawing.Size(630, 20);
            //
            // status strip
            //
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] { this.toolStripStatusLabel1, this.toolStripStatusLabel2 });
            this.toolStripStatusLabel1.Text = "Woocommerce Valvirel Integration";
            //
            // Form1
            //
            this.ClientSize = new System.Drawing.Size(884, 620);
            this.Controls.AddRange(new System.Windows.Forms.Control[] {
                this.pictureBox1, this.label1, this.label2, this.label3, this.tbURL, this.tbCK, this.tbCS,
                this.BtnSettings, this.Label7, this.pictureBox3, this.CommentsLog, this.button1, this.button2,
                this.btnAddProducts, this.btnGetOrders, this.butUpdateExistingStockPrices,
                this.butUpdateExistingStockUnits, this.btnUpdateAllProducts, this.btnCancelSync,
                this.btnSaveImages, this.lblDateLastSync, this.dtDateLastSync, this.cbSyncAll,
                this.pictureBox2, this.groupBox4, this.statusStrip1 });
            this.Text = "Woocommerce Valvirel Integration";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.Form1_FormClosing);
            this.Load += new System.EventHandler(this.Form1_Load);
            this.groupBox4.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
