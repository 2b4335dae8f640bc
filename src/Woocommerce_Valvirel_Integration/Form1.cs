/*
 * Defines the state of a Windows Forms window that works with a WooCommerce store through the
 * WooCommerceNET library. It holds the API version, date format and string and HTTP delegates,
 * fields for a store URL, key, secret, a SQL string and an image folder path, and the controls it
 * displays. The date format follows the version, and its one helper strips invisible characters
 * from the ends of JSON text.
 */
namespace Woocommerce_Valvirel_Integration
{
    using System;
    using System.ComponentModel;
    using System.Data.SqlClient;
    using System.IO;
    using System.Net;
    using System.Windows.Forms;
    using Newtonsoft.Json.Linq;
    using Newtonsoft.Json;
    using WooCommerceNET;
    using WooCommerceNET.WooCommerce.v2;
    using System.Net.Http;
    using System.Security.Cryptography.X509Certificates;

    public partial class Form1 : Form
    {
        #region Properties
        private Form2 frmSettings;
        private MainForm mainForm;

        private Func<string, string> jsonSeFilter;
        private Func<string, string> jsonDeseFilter;
        /// <summary>
        /// Each delegate receives the live request or response object, so it can read or change it
        /// in place.
        /// </summary>
        private Action<HttpWebRequest> webRequestFilter;
        private Action<HttpWebResponse> webResponseFilter;
        /// <summary>
        /// Both flags are auto-properties that start as false until code sets them.
        /// </summary>
        private bool AuthorizedHeader { get; set; }
        private bool FormCanClose { get; set; }

        /// <summary>
        /// Get true if we are to use Legacy, false otherwise
        /// </summary>
        public bool IsLegacy => Version == APIVersion.Legacy;


        /// <summary>
        /// Gets the api version we are using
        /// </summary>
        public APIVersion Version { get; private set; }

        /// <summary>
        /// returns the format of the dateTimep for api Version
        /// </summary>
        public string DateTimeFormat => IsLegacy ? "yyyy-MM-ddTHH:mm:ssZ" : "yyyy-MM-ddTHH:mm:ss";
        #endregion

        #region variables

        private string wc_url = string.Empty;
        private string wc_key = "";
        private string wc_secret = "";
        private string sql = "";
        private string base64String = "";
        /// <summary>
        /// The separator on both sides lets the value go between a base directory and a file name
        /// by plain concatenation: on Windows it is "\ValvirelWebImage\", computed once per
        /// process.
        /// </summary>
        private static readonly string WebImageFolder = Path.DirectorySeparatorChar + "ValvirelWebImage" + Path.DirectorySeparatorChar;

        #endregion

        private System.ComponentModel.IContainer components = null;

        #region Constructors
        public Form1()
        {
            // This call must come before any control field below is used, since those fields are
            // null until it assigns them.
            InitializeComponent();
        }
        #endregion

        #region  Methods
        private string trimstr(string json)
        {
            return json.Trim(new char[] { '\uFEFF', '\u200B' });
        }

        #endregion

        private Button BtnSettings;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripStatusLabel toolStripStatusLabel2;
        private PictureBox pictureBox1;
        private Label label3;
        private Label label2;
        private Label label1;
        private TextBox tbCS;
        private TextBox tbCK;
        private TextBox tbURL;
        private RichTextBox CommentsLog;
        private Button butUpdateExistingStockPrices;
        private Button butUpdateExistingStockUnits;
        internal Button btnGetOrders;
        private Button button2;
        private Button btnAddProducts;
        private Button button1;
        internal PictureBox pictureBox3;
        internal Label Label7;
        private Button btnUpdateAllProducts;
        private Button btnSaveImages;
        private PictureBox pictureBox2;
        private GroupBox groupBox4;
        internal ProgressBar progressBarItemStepping;
        public Label label5;
        private Label label4;
        internal ProgressBar progressBarOverall;
        public Label label8;
        private DateTimePicker dtDateLastSync;
        private Label lblDateLastSync;
        private CheckBox cbSyncAll;
        private Button btnCancelSync;
    }
}
