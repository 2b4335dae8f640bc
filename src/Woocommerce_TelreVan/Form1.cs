/*
 * Holds the main window's state: the store address, key and secret, the API version that picks the
 * date format, optional hooks for JSON text and web traffic, and the controls the form shows. The
 * credentials start empty and the hooks start as null until something assigns them. Version can
 * only be set inside this class, and IsLegacy and DateTimeFormat are worked out from it each time
 * they are read. A helper trims invisible characters off text from the API before it is parsed.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Drawing;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using WooCommerceNET.WooCommerce.v3;
using Woocommerce_Valvirel_Integration;
using Image = System.Drawing.Image;
using Order = WooCommerceNET.WooCommerce.v3.Order;
using Product = WooCommerceNET.WooCommerce.v3.Product;
using ProductAttribute = WooCommerceNET.WooCommerce.v3.ProductAttribute;
using ProductCategory = WooCommerceNET.WooCommerce.v3.ProductCategory;
using ProductImage = WooCommerceNET.WooCommerce.v3.ProductImage;
using ProductVariation = WooCommerceNET.WooCommerce.v3.ProductVariation;

namespace Woocommerce_TelreVan {
    public partial class Form1 : Form {
        private Form2    frmSettings;
        private MainForm mainForm;

        /// <summary>
        /// Optional hooks that can rewrite JSON text on the way out and on the way in; both are
        /// null until assigned.
        /// </summary>
        private Func<string, string> jsonSeFilter = null;
        private Func<string, string> jsonDeseFilter = null;

        /// <summary>
        /// Optional callbacks that receive the raw HttpWebRequest and HttpWebResponse; they are
        /// also null until set.
        /// </summary>
        private Action<HttpWebRequest> webRequestFilter = null;
        private Action<HttpWebResponse> webResponseFilter = null;

        private Button               BtnSettings;
        private StatusStrip          statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel toolStripStatusLabel2;
        private PictureBox           pictureBox1;
        private Label                label3;
        private Label                label2;
        private Label                label1;
        private TextBox              tbCS;
        private TextBox              tbCK;
        private TextBox              tbURL;
        private RichTextBox          CommentsLog;
        private Button               butUpdateExistingStockPrices;
        private Button               butUpdateExistingStockUnits;
        internal Button              btnGetOrders;
        private Button               button2;
        private Button               btnAddProducts;
        private Button               button1;
        internal PictureBox          pictureBox3;
        internal Label               Label7;
        private Button               btnUpdateAllProducts;
        private Button               btnSaveImages;
        private PictureBox           pictureBox2;
        private GroupBox             groupBox4;
        internal ProgressBar         progressBarItemStepping;
        public  Label                label5;
        private Label                label4;
        internal ProgressBar         progressBarOverall;
        public  Label                label8;

        private bool   AuthorizedHeader { get; set; }
        private bool   FormCanClose { get; set; }
        /// <summary>
        /// True only when Version equals APIVersion.Legacy, so it follows any later change to
        /// Version.
        /// </summary>
        public  bool   IsLegacy => Version == APIVersion.Legacy;
        /// <summary>
        /// Store address, consumer key and secret all start as empty strings.
        /// </summary>
        private string wc_url = string.Empty;
        private string wc_key = "";
        private string wc_secret = "";

        public  APIVersion Version { get; private set; }
        private string     sql     = "";

        private IContainer components = null;

        public Form1() {
            // Runs the form's designer setup before anything else in the class touches the
            // controls.
            InitializeComponent();
        }
        //This just removes any errant characters otherwise we get an error thrown when trying to deserialise the result from the API
        private string trimstr(string json) { return json.Trim(new char[] { (char)0xFEFF, (char)0x200B }); }

        /// <summary>
        /// Legacy formats end in a literal Z, while every other version gets the same pattern with
        /// no zone marker.
        /// </summary>
        public string DateTimeFormat => IsLegacy ? "yyyy-MM-ddTHH:mm:ssZ" : "yyyy-MM-ddTHH:mm:ss";
    }
}
