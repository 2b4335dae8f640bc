/*
 * Pulls WooCommerce orders with status processing into the SQL staging tables SHOPIFY_ORDERS and
 * SHOPIFY_ORDER_LINE_ITEMS, passes each staged order id to the SHOPIFY_ORDER_PROC stored
 * procedure, then writes invoice results back to the shop as notes and status changes. GetOrders
 * drives this flow. It pages through the orders, truncates and refills the staging tables, and
 * calls getOrderLineItems and getShippingItems for each order; both helpers add rows to
 * SHOPIFY_ORDER_LINE_ITEMS keyed by the order id. The methods share the form's sql field, which
 * each assigns just before building a command, and they report through OutToLog, label5 and
 * ErrorLogging. Staging has to finish before the stored procedure pass, because that pass reads
 * the staged rows back. The file also holds two button handlers that call product-sync routines,
 * and the error log writer.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using System.Windows.Forms;
using WooCommerceNET;
using WooCommerceNET.Base;
using WooCommerceNET.WooCommerce.v2;

namespace Woocommerce_Valvirel_Integration
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Both branches run GetProducts and then UpdateProductsPrices. With no command-line
        /// argument the buttons are locked during the run and unlocked afterwards. With any
        /// argument the program exits once the run ends.
        /// </summary>
        private async void butUpdateExistingStockPrices_Click(object sender, EventArgs e)
        {
            // GetCommandLineArgs puts the program path in element 0, so a Length below 2 means the
            // program was started with no arguments, which is the interactive case.
            string[] source = Environment.GetCommandLineArgs();
            if (source.Length < 2) {
                // Every action button is disabled first, so the user cannot start another sync
                // from these buttons while this one is awaiting.
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                btnSaveImages.Enabled = false;
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Existing Woocommerce products";
                label4.Text = "Sync all existing Woocommerce products prices only with Valvirel.";
                label5.Text = "Progress: Connecting to Woocomerce REST API...";
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
                OutToLog("Connecting to Woocommerce REST API...");
                OutToLog("URL : " + tbURL.Text + "...");
                try {
                    // GetProducts is awaited before UpdateProductsPrices, so the price update
                    // starts only after the product fetch completes. If either call throws, the
                    // rest of the try is skipped and the catch logs the exception.
                    await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                    await UpdateProductsPrices(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex) {
                    ErrorLogging(ex);
                    OutToLog("Oops : " + ex.Message.ToString());
                }
                // These lines come after the catch, so the buttons are re-enabled and "All data
                // sync'd" is shown even when the run failed. The failure shows up only in the
                // on-screen log and in DEBOUT.txt.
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
            else {
                btnAddProducts.Enabled = false;
                button1.Enabled = false;
                button2.Enabled = false;
                butUpdateExistingStockPrices.Enabled = false;
                butUpdateExistingStockUnits.Enabled = false;
                btnUpdateAllProducts.Enabled = false;
                btnGetOrders.Enabled = false;
                btnSaveImages.Enabled = false;
                groupBox4.Visible = true;
                groupBox4.Text = "Sync Existing Woocommerce products";
                label4.Text = "Sync all existing Woocommerce products prices only with Valvirel.";
                label5.Text = "Progress: Connecting to Woocomerce REST API...";
                label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
                OutToLog("Connecting to Woocommerce REST API...");
                OutToLog("URL : " + tbURL.Text + "...");
                try {
                    await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                    await UpdateProductsPrices(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex) {
                    ErrorLogging(ex);
                    OutToLog("Oops : " + ex.Message.ToString());
                }
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                // The exit code is 0 whether or not the run threw, so a caller cannot tell success
                // from failure by the exit code.
                Environment.Exit(0);
            }
        }
        private static void AddSqlValues(SqlCommand cmd, params object[] values)
        {
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, Convert.ToString(values[i]));
            }
        }
        /// <summary>
        /// Stages all processing orders, 100 per page, then runs the stored procedure pass and then
        /// the invoice write-back, and all three phases share one WCObject. An exception not caught
        /// by an inner handler ends the whole run at the outer catch. For example, a failed page
        /// fetch leaves the later phases unrun.
        /// </summary>
        private async Task GetOrders(string URL, string CK, string CS)
        {
            try {
                MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(rest);
                int pageNumber = 1;
                string page = pageNumber.ToString();
                // Page 1 is requested here. The loop below asks for the next page while a page
                // comes back full (100 orders) and stages them all once a shorter page arrives.
                List<Order> getOrders = await wc.Order.GetAll(new Dictionary<string, string>
                {
                    {
                        "page",
                        page
                    },
                    {
                        "per_page",
                        "100"
                    },
                    {
                        "status",
                        "processing"
                    }
                });
                // orders collects every page fetched so far, while getOrders holds only the most
                // recent page.
                List<Order> orders = new List<Order>();
                while (true)
                {
                    // A page shorter than 100 is taken as the last one. With 250 orders, pages 1
                    // and 2 (100 each) go through the else branch, page 3 (50) lands here, and
                    // orders then holds all 250. With exactly 200 orders, the third page is empty
                    // and arrives here with Count 0.
                    if (getOrders.Count < 100)
                    {
                        // The bar's maximum is the size of the last page only, not the total: with
                        // 250 orders it is 50.
                        progressBarItemStepping.Maximum = getOrders.Count;
                        progressBarItemStepping.Value = 0;
                        progressBarItemStepping.Step = 1;
                        orders.AddRange(getOrders);
                        // pageNumber is already past the last fetched page here, so the log names
                        // a page that is never requested. With 250 orders it reads 4.
                        pageNumber++;
                        OutToLog("Retrieving processing orders " + pageNumber.ToString() + "...");
                        label5.Text = "Progress: Retrieving processing orders " + pageNumber.ToString() + "...";
                        // Both staging tables are emptied before the inserts, so each run replaces
                        // the rows of the previous run instead of adding to them. This includes
                        // the line items written by the two helper calls below.
                        sql = "truncate table SHOPIFY_ORDERS; truncate table SHOPIFY_ORDER_LINE_ITEMS;";
                        SqlConnection SqlConn = SqlConnect();
                        SqlCommand cmd = new SqlCommand(sql, SqlConn);
                        cmd.ExecuteNonQuery();
                        foreach (Order order in orders)
                        {
                            try
                            {
                                sql = "INSERT INTO[dbo].[SHOPIFY_ORDERS] ([Id],[Parent_Id],[Number],[Order_key],[Created_via],[Status],[Date_Created],[Date_modified_gmt],[Discount_Total],[Discount_Tax],[Shipping_Total],[Shipping_Tax],[Cart_tax],[Total],[total_tax],[prices_include_tax],[customer_id],[customer_note],[first_name],[last_name],[company],[address_1],[address_2],[city],[state],[postcode],[email],[phone]) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18,@p19,@p20,@p21,@p22,@p23,@p24,@p25,@p26,@p27)";
                                cmd = new SqlCommand(sql, SqlConn);
                                // The 28 values line up with @p0..@p27 and with the column list.
                                // The billing fields fill the name, address and contact columns.
                                // If billing is null, the exception is caught by the per-order
                                // catch and only that order's row is skipped.
                                AddSqlValues(cmd, order.id, order.parent_id, order.number, order.order_key, order.created_via, order.status, order.date_created, order.date_modified_gmt, order.discount_total, order.discount_tax, order.shipping_total, order.shipping_tax, order.cart_tax, order.total, order.total_tax, order.prices_include_tax, order.customer_id, order.customer_note, order.billing.first_name, order.billing.last_name, order.billing.company, order.billing.address_1, order.billing.address_2, order.billing.city, order.billing.state, order.billing.postcode, order.billing.email, order.billing.phone);
                                cmd.ExecuteNonQuery();
                                OutToLog("Getting order no " + order.id + "...");
                                label5.Text = "Progress: Getting details for order no " + order.id + "...";
                            }
                            catch (Exception ex)
                            {
                                ErrorLogging(ex);
                                OutToLog("Oops : " + ex.Message.ToString());
                            }
                            // These calls run even when the insert above failed, so line items can
                            // be stored for an order that has no SHOPIFY_ORDERS row. Each call
                            // makes its own REST requests and opens its own connection.
                            await getOrderLineItems(URL, CK, CS, order.id);
                            await getShippingItems(URL, CK, CS, order.id);
                        }
                        SqlConn.Dispose();
                        // This break is the only way out of the while loop.
                        break;
                    }
                    else
                    {
                        pageNumber++;
                        OutToLog("Retrieving processing orders " + pageNumber.ToString() + "...");
                        // orders holds only the pages gathered before the current one, so when
                        // page 1 is full this loop has no rows. The final branch truncates both
                        // tables again and inserts all gathered orders afresh.
                        using (SqlConnection SqlConn = SqlConnect())
                        {
                            sql = "truncate table SHOPIFY_ORDERS";
                            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
                            {
                                foreach (Order order in orders)
                                {
                                    try
                                    {
                                        sql = "INSERT INTO[dbo].[SHOPIFY_ORDERS] ([Id],[Parent_Id],[Number],[Order_key],[Created_via],[Status],[Date_Created],[Date_modified_gmt],[Discount_Total],[Discount_Tax],[Shipping_Total],[Shipping_Tax],[Cart_tax],[Total],[total_tax],[prices_include_tax],[customer_id],[customer_note],[first_name],[last_name],[company],[address_1],[address_2],[city],[state],[postcode],[email],[phone]) values(@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10,@p11,@p12,@p13,@p14,@p15,@p16,@p17,@p18,@p19,@p20,@p21,@p22,@p23,@p24,@p25,@p26,@p27)";
                                        cmd.ExecuteNonQuery();
                                        OutToLog("Saving order id " + order.id + "...");
                                        label5.Text = "Progress: Getting line items for order " + order.id + "...";
                                    }
                                    catch (Exception ex)
                                    {
                                        ErrorLogging(ex);
                                        OutToLog("Oops : " + ex.Message.ToString());
                                    }
                                }
                            }
                        }

                        OutToLog("Orders..." + pageNumber.ToString());
                        // The current page is added to orders only after the block above. The next
                        // page is then fetched, and the loop tests that new page.
                        orders.AddRange(getOrders);
                        getOrders = await wc.Order.GetAll(new Dictionary<string, string> { { "page", pageNumber.ToString() }, { "per_page", "100" }, { "status", "processing" } });
                    }
                }
                // A separate connection serves the stored procedure pass and the invoice
                // write-back. It is disposed at the end of the try.
                SqlConnection SqlConn1 = SqlConnect();
                sql = "SELECT * from SHOPIFY_ORDERS";
                SqlCommand cmd1 = new SqlCommand(sql, SqlConn1);
                // rdr stays open through this loop and through the later commands on SqlConn1.
                // Those commands therefore need a connection that allows multiple active result
                // sets.
                SqlDataReader rdr = cmd1.ExecuteReader();
                while (rdr.Read())
                {
                    using (SqlCommand cmd2 = new SqlCommand("[SHOPIFY_ORDER_PROC]", SqlConn1))
                    {
                        cmd2.CommandType = CommandType.StoredProcedure;
                        // ID is cast to string before conversion, so the column must come back as
                        // a string type; a numeric column would throw InvalidCastException and end
                        // the run at the outer catch. For example, an ID of "1234" is passed as
                        // 1234.
                        cmd2.Parameters.Add("@ID", SqlDbType.Int).Value = Convert.ToInt32((string)rdr["ID"]);
                        // The BillingStore app setting is passed as the store id. The parameter is
                        // typed Int, so the setting must hold a whole number, and a missing
                        // setting makes ToString throw.
                        cmd2.Parameters.Add("@STORE_ID", SqlDbType.Int).Value = ConfigurationManager.AppSettings["BillingStore"].ToString();
                        cmd2.ExecuteNonQuery();
                        label5.Text = "Progress: New Sales Order generated for " + Convert.ToInt32((string)rdr["ID"]);
                    }
                }
                // The query joins INVOICE_MASTER to itself. Row b is an Online invoice whose
                // TENDERED is 1 or 2, and row a is the invoice whose REFUND_INVOICE points at b.
                // Invoices already in SHOPIFY_ORDERS_LOG are left out. The TENDERED column read
                // below is a's, not b's.
                sql = "SELECT a.DATETIME, a.INVOICE_NO, b.REFUND_INVOICE, b.LAST_MOD_TYPE, a.TENDERED\r\n                        FROM INVOICE_MASTER a , INVOICE_MASTER b\r\n                        WHERE b.SALES_PERSON = 'Online'\r\n\t\t\t\t\t\tand a.REFUND_INVOICE = b.INVOICE_NO\r\n                        and (b.TENDERED in (1, 2)) and a.INVOICE_NO NOT IN (SELECT INVOICE_NO from SHOPIFY_ORDERS_LOG)";
                using (SqlCommand cmd2 = new SqlCommand(sql, SqlConn1))
                {
                    using (SqlDataReader rdr1 = cmd2.ExecuteReader())
                    {
                        while (rdr1.Read())
                        {
                            // LAST_MOD_TYPE holds the shop order id. It is looked up only among
                            // the orders fetched above; an order no longer processing is passed
                            // over.
                            int? orderid = orders.Find(c => c.id == Convert.ToInt32((string)rdr1["LAST_MOD_TYPE"]))?.id;
                            if (orderid == null)
                                continue;
                            // A fresh Order is sent, so only the fields set in the branches below
                            // are given values.
                            Order ord = new Order();
                            // a.TENDERED picks the action. A value of 1 sets a customer note
                            // naming the invoice, 9 sets status on-hold, and any other value sets
                            // a note and status completed. For example, a TENDERED of 2 completes
                            // the shop order.
                            if (Convert.ToInt32(rdr1["TENDERED"]) == 1)
                            {
                                List<OrderNote> orderNoteList = new List<OrderNote>
                                {
                                    new OrderNote
                                    {
                                        note = "Sales Order generated from Valvirel Backoffice : " + (string)rdr1["INVOICE_NO"],
                                        date_created = (DateTime)rdr1["DATETIME"],
                                        customer_note = false
                                    }
                                };
                                ord.customer_note = "Sales Order generated from Valvirel Backoffice : " + (string)rdr1["INVOICE_NO"];
                                label5.Text = "Progress: Sales Order generated from Valvirel Backoffice : " + (string)rdr1["INVOICE_NO"];
                            }
                            else
                            {
                                // The on-hold case and the TENDERED 1 case are never written to
                                // SHOPIFY_ORDERS_LOG. Such invoices therefore match the query
                                // again on every run, and their update is sent again each time.
                                if (Convert.ToInt32(rdr1["TENDERED"]) == 9)
                                {
                                    ord.status = "on-hold";
                                    label5.Text = "Progress: Sales Order " + (string)rdr1["REFUND_INVOICE"] + " invoiced : " + (string)rdr1["INVOICE_NO"];
                                }
                                else
                                {
                                    ord.customer_note = "Sales Order " + (string)rdr1["REFUND_INVOICE"] + " invoiced : " + (string)rdr1["INVOICE_NO"];
                                    label5.Text = "Progress: Sales Order " + (string)rdr1["REFUND_INVOICE"] + " invoiced : " + (string)rdr1["INVOICE_NO"];
                                    ord.status = "completed";
                                    label5.Text = "Progress: Order Status set to completed for : " + orderid.Value + "...";
                                }
                            }
                            try
                            {
                                // Errors from the shop update are logged, and the next invoice
                                // row is processed.
                                await wc.Order.Update(orderid.Value, ord);
                                OutToLog("Updating Order id " + orderid.ToString() + "...");
                                if (ord.status == "completed")
                                {
                                    // POSTED is written as the literal 1. Logging the invoice once
                                    // its order is completed keeps it out of the query on later
                                    // runs; an invoice whose update failed is tried again.
                                    sql = "INSERT INTO SHOPIFY_ORDERS_LOG (INVOICE_NO, DATETIME, POSTED) values (@p0,@p1," + 1 + ")";
                                    SqlCommand cmd5 = new SqlCommand(sql, SqlConn1);
                                    AddSqlValues(cmd5, (string)rdr1["INVOICE_NO"], rdr1["DATETIME"]);
                                    cmd5.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                // This catch writes only to the on-screen log, not to DEBOUT.txt.
                                OutToLog("Oops : " + ex.Message.ToString());
                            }
                        }
                    }
                }
                // PerformStep runs once per call, after all invoices are handled, so the bar
                // advances one step per run rather than one per order.
                progressBarItemStepping.PerformStep();
                SqlConn1.Dispose();
                OutToLog("All orders sync\'d successfully...");
            }
            catch (Exception ex)
            {
                ErrorLogging(ex);
                OutToLog("Oops : " + ex.Message.ToString());
            }

        }
        /// <summary>
        /// Stores one order's shipping lines as rows in SHOPIFY_ORDER_LINE_ITEMS. id must have a
        /// value: a null id makes id.Value throw, and the outer catch logs it.
        /// </summary>
        private async Task getShippingItems(string URL, string CK, string CS, int? id)
        {
            try {
                MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(rest);
                int pageNumber = 1;
                bool endWhile = false;
                while (true) {
                    if (endWhile)
                        break;
                    string page = pageNumber.ToString();
                    // This page of all orders only drives the loop. A non-empty page stores the
                    // order's shipping lines once and ends the loop, as does an empty page.
                    List<Order> getShippingItems = await wc.Order.GetAll(new Dictionary<string, string>
                    {
                        {
                            "per_page",
                            "50"
                        },
                        {
                            "page",
                            pageNumber.ToString()
                        }
                    });
                    List<OrderShippingLine> shippingitems = new List<OrderShippingLine>();
                    // The single order is fetched before the page count is checked, so this Get
                    // runs even when nothing will be stored.
                    Order shiplines = await wc.Order.Get(id.Value);
                    if (getShippingItems.Count > 0) {
                        shippingitems.AddRange(shiplines.shipping_lines);
                        pageNumber++;
                        OutToLog("Retreiving shipping lines for order no " + shiplines.id);
                        label5.Text = "Progress: Getting shipping details for order no " + shiplines.id;
                        SqlConnection SqlConn = SqlConnect();
                        foreach (OrderShippingLine shippingitem in shippingitems) {
                            try {
                                // Shipping is stored as a line item. variation_id is the literal
                                // '0' and quantity is '1'. method_id fills both product_id and
                                // sku, total fills subtotal, total and price, and total_tax fills
                                // both tax columns. The nine values map to @p0..@p8 in that order.
                                sql = "INSERT INTO[dbo].[SHOPIFY_ORDER_LINE_ITEMS](Id, name, product_id, variation_id, quantity, subtotal, subtotal_tax, total, total_tax, sku, price) values(@p0, @p1, @p2, '0', '1', @p3, @p4, @p5, @p6, @p7, @p8)";
                                SqlCommand cmd = new SqlCommand(sql, SqlConn);
                                AddSqlValues(cmd, shiplines.id, shippingitem.method_title, shippingitem.method_id, shippingitem.total, shippingitem.total_tax, shippingitem.total, shippingitem.total_tax, shippingitem.method_id, shippingitem.total);
                                cmd.ExecuteNonQuery();
                                // "{0:#.00}" prints two decimals with no leading zero below 1, so
                                // 12.5 shows as 12.50 and 0.5 as .50.
                                OutToLog("Saving shipping for order no " + shiplines.id + " method " + shippingitem.method_title + " Total : " + string.Format("{0:#.00}", shippingitem.total));
                                label5.Text = "Progress: Saving shipping details for order no " + shiplines.id;
                            }
                            catch (Exception ex) {
                                ErrorLogging(ex);
                                OutToLog("Oops : " + ex.Message.ToString());
                            }
                        }
                        // One connection serves all shipping lines of this order and is disposed
                        // after them.
                        SqlConn.Dispose();
                        endWhile = true;
                    }
                    else {
                        endWhile = true;
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogging(ex);
                OutToLog("Oops : " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// Stores one order's line items in SHOPIFY_ORDER_LINE_ITEMS, keyed by the order's id,
        /// using the same two REST calls and single-pass loop as getShippingItems. parentId must
        /// have a value. Line items and shipping rows for an order share the Id column, so only
        /// their other columns tell them apart.
        /// </summary>
        private async Task getOrderLineItems(string URL, string CK, string CS, int? parentId)
        {
            try {
                MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(rest);
                int pageNumber = 1;
                bool endWhile = false;
                while (true) {
                    if (endWhile)
                        break;
                    string page = pageNumber.ToString();
                    // As with shipping, only the page count from this call is used. The loop stops
                    // once the lines are stored, or when a page comes back empty.
                    List<Order> getLineItems = await wc.Order.GetAll(new Dictionary<string, string>
                    {
                        {
                            "per_page",
                            "50"
                        },
                        {
                            "page",
                            pageNumber.ToString()
                        }
                    });
                    List<OrderLineItem> lineitems = new List<OrderLineItem>();
                    Order lines = await wc.Order.Get(parentId.Value);
                    if (getLineItems.Count > 0) {
                        // The query selects each line item unchanged, so it copies
                        // lines.line_items into lineitems. A null line_items list throws here and
                        // is caught by the outer catch.
                        lineitems.AddRange((from c in lines.line_items select c).ToList());
                        pageNumber++;
                        OutToLog("retriveing line items for order no " + lines.id);
                        label5.Text = "Progress: Getting line items details for order no " + lines.id;
                        SqlConnection SqlConn = SqlConnect();
                        foreach (var lineitem in lineitems) {
                            try {
                                // The eleven values map to the column list in order. Each row
                                // keeps the item's own product_id, variation_id, quantity and sku,
                                // unlike the fixed values written for shipping rows.
                                sql = "INSERT INTO [dbo].[SHOPIFY_ORDER_LINE_ITEMS] (Id, name, product_id, variation_id, quantity, subtotal, subtotal_tax, total, total_tax, sku, price) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6,@p7,@p8,@p9,@p10)";
                                SqlCommand cmd = new SqlCommand(sql, SqlConn);
                                AddSqlValues(cmd, lines.id, lineitem.name, lineitem.product_id, lineitem.variation_id, lineitem.quantity, lineitem.subtotal, lineitem.subtotal_tax, lineitem.total, lineitem.total_tax, lineitem.sku, lineitem.price);
                                cmd.ExecuteNonQuery();
                                // The price uses the same "#.00" format, so a price of 3 prints as
                                // 3.00.
                                OutToLog("Saving item SKU " + lineitem.sku + " " + lineitem.name + ", qty : " + lineitem.quantity + " Price : " + string.Format("{0:#.00}", lineitem.price) + "...");
                                label5.Text = "Progress: Saving item SKU " + lineitem.sku + " " + lineitem.name + ", qty : " + lineitem.quantity + " Price : " + string.Format("{0:#.00}", lineitem.price) + "...";
                            }
                            catch (Exception ex) {
                                ErrorLogging(ex);
                                OutToLog("Oops : " + ex.Message.ToString());
                            }
                        }
                        SqlConn.Dispose();
                        endWhile = true;
                    }
                    else {
                        endWhile = true;
                    }
                }
            }
            catch (Exception ex) {
                ErrorLogging(ex);
                OutToLog("Oops : " + ex.Message.ToString());
            }
        }
        /// <summary>
        /// With no command-line argument, runs only UpdateAllProducts. It also locks the last-sync
        /// date picker and the sync-all checkbox, and unlocks everything afterwards. With an
        /// argument, runs GetProducts and then UpdateAllProducts. The controls then stay locked and
        /// the program keeps running.
        /// </summary>
        private async void btnUpdateAllProducts_Click(object sender, EventArgs e)
        {
            string[] source = Environment.GetCommandLineArgs();
            if (source.Length < 2) {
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
                dtDateLastSync.Enabled = false;
                cbSyncAll.Enabled = false;
                OutToLog("Connecting to Woocommerce REST API...");
                OutToLog("URL : " + tbURL.Text + "...");
                try {
                    await UpdateAllProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                    // The last-sync date is set to now only when UpdateAllProducts returns without
                    // throwing, because this line sits inside the try.
                    dtDateLastSync.Value = DateTime.Now;
                }
                catch (Exception ex) {
                    ErrorLogging(ex);
                    OutToLog("Oops : " + ex.Message.ToString());
                }
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
                btnAddProducts.Enabled = true;
                button1.Enabled = true;
                button2.Enabled = true;
                butUpdateExistingStockPrices.Enabled = true;
                butUpdateExistingStockUnits.Enabled = true;
                btnUpdateAllProducts.Enabled = true;
                btnGetOrders.Enabled = true;
                cbSyncAll.Enabled = true;
                dtDateLastSync.Enabled = true;
            }
            else {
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
                OutToLog("Connecting to Woocommerce REST API...");
                OutToLog("URL : " + tbURL.Text + "...");
                try {
                    await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                    await UpdateAllProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                }
                catch (Exception ex) {
                    ErrorLogging(ex);
                    OutToLog("Oops : " + ex.Message.ToString());
                }
                OutToLog("\r\nProcess complete...");
                label5.Text = "Progress: All data sync'd...";
            }
        }
        /// <summary>
        /// Appends the exception message and stack trace, each stamped with the local time, to
        /// DEBOUT.txt. The path is relative, so the file lands in the process's current working
        /// directory.
        /// </summary>
        public static void ErrorLogging(Exception ex)
        {
            string filePath = "DEBOUT.txt";
            // Dispose releases the handle that File.Create returns. Without it, the file would
            // still be held open when AppendText tries to open it below.
            if (!File.Exists(filePath)) {
                File.Create(filePath).Dispose();
            }
            using (StreamWriter streamWriter = File.AppendText(filePath)) {
                streamWriter.WriteLine(DateTime.Now + " Error Message: " + ex.Message);
                streamWriter.WriteLine(DateTime.Now + " Stack Trace: " + ex.StackTrace);
            }
        }
    }
}
