/*
 * Copies the store's processing orders into local SQL tables and writes back-office invoice
 * progress back to the store. It also holds the click handlers that run the price, stock and
 * full-product syncs. GetOrders pages through processing orders and stores each order header. For
 * each order it calls getOrderLineItems and getShippingItems, which both append rows to
 * SHOPIFY_ORDER_LINE_ITEMS keyed by that order id. It then runs a stored procedure per stored
 * order, and matches invoices to store orders to update notes or status. All methods share the
 * form's sql field, label5 and OutToLog, and each REST method builds its own client from the same
 * URL and key pair.
 */
namespace Woocommerce_TelreVan
{
    using System;
    using System.Collections.Generic;
    using System.Data.SqlClient;
    using System.Threading.Tasks;
    using System.Windows.Forms;
    using WooCommerceNET;
    using WooCommerceNET.WooCommerce.v2;

    public partial class Form1 : Form
    {
        private static void AddTextParameters(SqlCommand cmd, params object[] values)
        {
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, Convert.ToString(values[i]));
        }

        /// <summary>
        /// Runs in three stages that depend on each other's tables. It loads processing orders and
        /// rewrites SHOPIFY_ORDERS along with their line items. It then calls SHOPIFY_ORDER_PROC
        /// for each stored row. Finally, it pushes invoice notes and completion status back to the
        /// store. Errors outside the per-order try blocks fall into the outer catch, which logs the
        /// message and ends the whole sync at that point.
        /// </summary>
        private async Task GetOrders(string URL, string CK, string CS)
        {
            try
            {
                // AuthorizedHeader is a form member passed through to the client. The same client
                // wc serves the paging requests and the order updates near the end of this method.
                MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(rest);

                var pageNumber = 1;
                var page = pageNumber.ToString();
                // Page 1 of up to 100 processing orders is requested here. The loop below asks for
                // the next page while a page comes back full, and orders, the list of every page,
                // is the one searched later when matching invoices to store orders.
                var getOrders = await wc.Order.GetAll(new Dictionary<string, string>()
                    {
                        { "page", page },
                        { "per_page", "100" },
                        { "status", "processing" }
                    });

                List<Order> orders = new List<Order>();

                // Worked example with 250 processing orders. Page 1 returns 100, so the full-page
                // branch raises pageNumber to 2, appends those 100 and fetches page 2. Page 2 also
                // returns 100, so pageNumber becomes 3 and page 3 is fetched. Page 3 returns 50,
                // which is below 100, so the final branch appends it (250 in orders), writes
                // everything and breaks. With exactly 100 orders, page 2 comes back empty and the
                // final branch runs with an empty last page.
                while (true)
                {
                    if (getOrders.Count < 100)
                    {
                        // The Maximum is the size of the final page only, for example 50 in the
                        // 250-order case, not the total number of orders.
                        this.progressBarItemStepping.Maximum = getOrders.Count;
                        this.progressBarItemStepping.Value = 0;
                        this.progressBarItemStepping.Step = 1;
                        // add the products to the list
                        orders.AddRange(getOrders);
                        // This increment only changes the logged page number. The loop exits at
                        // the break below, so no further page is requested.
                        OutToLog("Retrieving processing orders " + (++pageNumber).ToString() + "...");
                        label5.Text = "Progress: Retrieving processing orders " + pageNumber.ToString() + "...";
                        SqlConnection SqlConn = SqlConnect();
                        // Both tables are emptied once before any insert. Each run therefore
                        // replaces the previous snapshot, and the line-item and shipping helpers
                        // called below append to an empty SHOPIFY_ORDER_LINE_ITEMS.
                        sql = "truncate table SHOPIFY_ORDERS; truncate table SHOPIFY_ORDER_LINE_ITEMS;";
                        SqlCommand cmd = new SqlCommand(sql, SqlConn);
                        cmd.ExecuteNonQuery();

                        foreach (var order in orders)
                        {
                            try
                            {
                                sql = "INSERT INTO[dbo].[SHOPIFY_ORDERS] " +
                                        "([Id],[Parent_Id],[Number],[Order_key],[Created_via],[Status],[Date_Created],[Date_modified_gmt]" +
                                        ",[Discount_Total],[Discount_Tax],[Shipping_Total],[Shipping_Tax],[Cart_tax],[Total],[total_tax],[prices_include_tax]" +
                                        ",[customer_id],[customer_note],[first_name],[last_name],[company],[address_1],[address_2],[city],[state],[postcode],[email],[phone])" +

                                        "values(@p0,@p1,@p2,@p3,@p4,@p5" +
                                        ",@p6,@p7,@p8,@p9,@p10" +
                                        ",@p11,@p12,@p13,@p14,@p15" +
                                        ",@p16,@p17,@p18,@p19" +
                                        ",@p20,@p21,@p22,@p23" +
                                        ",@p24,@p25,@p26,@p27)";
                                cmd = new SqlCommand(sql, SqlConn);
                                // There are 28 values for @p0 to @p27, in the same order as the
                                // column list. An order whose billing is null throws here. The
                                // catch logs it, and that order's line items and shipping are
                                // still fetched, because those calls sit outside the try.
                                AddTextParameters(cmd, order.id, order.parent_id, order.number, order.order_key, order.created_via, order.status,
                                    order.date_created, order.date_modified_gmt, order.discount_total, order.discount_tax, order.shipping_total,
                                    order.shipping_tax, order.cart_tax, order.total, order.total_tax, order.prices_include_tax,
                                    order.customer_id, order.customer_note, order.billing.first_name, order.billing.last_name,
                                    order.billing.company, order.billing.address_1, order.billing.address_2, order.billing.city,
                                    order.billing.state, order.billing.postcode, order.billing.email, order.billing.phone);
                                cmd.ExecuteNonQuery();

                                OutToLog("Getting order id " + order.id + "...");
                                label5.Text = "Progress: Getting details for order " + order.id + "...";
                            }
                            catch (Exception e)
                            { OutToLog("Oops : " + e.Message.ToString()); }

                            // The two calls run one after the other for each order. Each helper
                            // makes two REST requests (a page of orders and the single order), so
                            // 250 orders cost 1000 requests on top of the paging.
                            await getOrderLineItems(URL, CK, CS, order.id);
                            await getShippingItems(URL, CK, CS, order.id);
                        }

                        SqlConn.Dispose();

                        break;
                    }
                    // A full page of 100 means more may follow. pageNumber is raised before the
                    // next request so that the request at the bottom of the loop asks for the
                    // following page.
                    pageNumber++;
                    OutToLog("Retrieving processing orders " + pageNumber.ToString() + "...");
                    {
                        SqlConnection SqlConn = SqlConnect();
                        sql = "truncate table SHOPIFY_ORDERS";
                        SqlCommand cmd = new SqlCommand(sql, SqlConn);

                        foreach (var order in orders)
                        {
                            try
                            {
                                sql = "INSERT INTO[dbo].[SHOPIFY_ORDERS] " +
                                            "([Id],[Parent_Id],[Number],[Order_key],[Created_via],[Status],[Date_Created],[Date_modified_gmt]" +
                                            ",[Discount_Total],[Discount_Tax],[Shipping_Total],[Shipping_Tax],[Cart_tax],[Total],[total_tax],[prices_include_tax]" +
                                            ",[customer_id],[customer_note],[first_name],[last_name],[company],[address_1],[address_2],[city],[state],[postcode],[email],[phone])" +

                                            "values(@p0,@p1,@p2,@p3,@p4,@p5" +
                                            ",@p6,@p7,@p8,@p9,@p10" +
                                            ",@p11,@p12,@p13,@p14,@p15" +
                                            ",@p16,@p17,@p18,@p19" +
                                            ",@p20,@p21,@p22,@p23" +
                                            ",@p24,@p25,@p26,@p27)";
                                cmd.ExecuteNonQuery();

                                OutToLog("Saving order id " + order.id + "...");
                                label5.Text = "Progress: Getting line items for order " + order.id + "...";
                            }
                            catch (Exception e)
                            { OutToLog("Oops : " + e.Message.ToString()); }
                        }
                        SqlConn.Dispose();
                    }
                    OutToLog("Orders..." + pageNumber.ToString());
                    // Full pages are added to orders before the next page is requested, so by the
                    // time the final branch runs, orders holds every page fetched.
                    orders.AddRange(getOrders);
                    getOrders = await wc.Order.GetAll(new Dictionary<string, string>() { { "page", pageNumber.ToString() }, { "per_page", "100" }, { "status", "processing" } });
                }

                // A separate connection serves both the stored-procedure pass and the invoice
                // pass, and it stays open until the end of the method.
                SqlConnection SqlConn1 = SqlConnect();
                sql = "SELECT * from SHOPIFY_ORDERS";
                SqlCommand cmd2 = new SqlCommand(sql, SqlConn1);
                SqlDataReader rdr = cmd2.ExecuteReader();

                while (rdr.Read())
                {
                    using (SqlCommand cmd1 = new SqlCommand("[SHOPIFY_ORDER_PROC]", SqlConn1))
                    {
                        cmd1.CommandType = System.Data.CommandType.StoredProcedure;
                        // ID is read as a string, because AddTextParameters stored every column
                        // value as text, and is then parsed to int. A non-numeric value throws a
                        // FormatException, which the outer catch logs, ending the sync.
                        cmd1.Parameters.Add("@ID", System.Data.SqlDbType.Int).Value = Convert.ToInt32((string)rdr["ID"]);
                        cmd1.Parameters.Add("@STORE_ID", System.Data.SqlDbType.Int).Value = "2";
                        cmd1.ExecuteNonQuery();
                        label5.Text = "Progress: New Sales Order generated for " + Convert.ToInt32((string)rdr["ID"]);
                    }
                }

                //Invoice to complete
                // Joins each invoice a to the invoice b it refers to through REFUND_INVOICE,
                // limited to "Online" sales with b.TENDERED of 1 or 2. Invoices already in
                // SHOPIFY_ORDERS_LOG are skipped, so an invoice is reported back only until it is
                // logged.
                sql = @"SELECT a.DATETIME, a.INVOICE_NO, b.REFUND_INVOICE, b.LAST_MOD_TYPE, a.TENDERED
                        FROM INVOICE_MASTER a , INVOICE_MASTER b
                        WHERE b.SALES_PERSON = 'Online'
						and a.REFUND_INVOICE = b.INVOICE_NO
                        and (b.TENDERED in (1, 2)) and a.INVOICE_NO NOT IN (SELECT INVOICE_NO from SHOPIFY_ORDERS_LOG)";

                using (SqlCommand cmd1 = new SqlCommand(sql, SqlConn1))
                using (SqlDataReader rdr1 = cmd1.ExecuteReader())
                {
                    // Each invoice row is handled independently. A row whose referenced order is
                    // not among the fetched orders is skipped without any store call.
                    while (rdr1.Read())
                    {
                        // LAST_MOD_TYPE of the referenced invoice holds the store order id. It is
                        // looked up among the orders fetched above; an order no longer processing
                        // is passed over.
                        int? orderid = orders.Find(c => c.id == Convert.ToInt32((string)rdr1["LAST_MOD_TYPE"]))?.id;
                        if (orderid == null)
                            continue;
                        // A new, empty Order is sent as the update. It carries only the note or
                        // status set in the branch below.
                        Order ord = new Order();
                        // TENDERED here is invoice a's own value, while the query filtered on
                        // b.TENDERED. That is why values such as 9 can reach this check even
                        // though the filter admits only 1 or 2.
                        if (Convert.ToInt32(rdr1["TENDERED"]) == 1)
                        {
                            List<OrderNote> orderNote = new List<OrderNote>() {new OrderNote { note = "Sales Order generated from Valvirel Backoffice : " + (string)(rdr1["INVOICE_NO"]), date_created = (System.DateTime)rdr1["DATETIME"], customer_note = false }};
                            ord.customer_note = "Sales Order generated from Valvirel Backoffice : " + (string)(rdr1["INVOICE_NO"]);
                            label5.Text = "Progress: Sales Order generated from Valvirel Backoffice : " + (string)(rdr1["INVOICE_NO"]);
                        }
                        else 
                        {
                            if (Convert.ToInt32(rdr1["TENDERED"]) == 9)
                            {
                                // On-hold orders get only a status change with no note, and
                                // because the status is not "completed", no log row is written for
                                // them.
                                ord.status = "on-hold";
                                label5.Text = "Progress: Sales Order " + (string)(rdr1["REFUND_INVOICE"]) + " invoiced : " + (string)(rdr1["INVOICE_NO"]);
                            }
                            else
                            {
                                ord.customer_note = "Sales Order " + (string)(rdr1["REFUND_INVOICE"]) + " invoiced : " + (string)(rdr1["INVOICE_NO"]);
                                label5.Text = "Progress: Sales Order " + (string)(rdr1["REFUND_INVOICE"]) + " invoiced : " + (string)(rdr1["INVOICE_NO"]);

                                // The label is set twice in this branch, and the second text
                                // replaces the first one shown to the user.
                                ord.status = "completed";
                                label5.Text = "Progress: Order Status set to completed for : " + orderid + "...";
                            }
                        }

                        try
                        {
                            // A failed store update is logged, and its invoice is left out of the
                            // log so that the next run tries it again.
                            await wc.Order.Update((int)orderid, ord);
                            OutToLog("Updating Order id " + orderid + "...");
                            // Only completed updates are logged. A note-only update (TENDERED 1)
                            // or an on-hold update leaves the invoice out of SHOPIFY_ORDERS_LOG,
                            // so the query selects it again on the next run and the same update is
                            // sent again.
                            if (ord.status == "completed")
                            {
                                // POSTED is written as the literal 1. INVOICE_NO and DATETIME are
                                // bound as @p0 and @p1, both in string form.
                                sql = "INSERT INTO SHOPIFY_ORDERS_LOG (INVOICE_NO, DATETIME, POSTED) values (@p0,@p1," + (1) + ")";
                                SqlCommand cmd5 = new SqlCommand(sql, SqlConn1);
                                AddTextParameters(cmd5, (string)(rdr1["INVOICE_NO"]), rdr1["DATETIME"]);
                                cmd5.ExecuteNonQuery();
                            }
                        }
                        catch (Exception e)
                        {
                            OutToLog("Oops : " + e.Message.ToString());
                        }
                    }
                }

                // Runs a single step after all invoices are processed, so the bar advances by one
                // regardless of how many orders were handled.
                progressBarItemStepping.PerformStep();

                SqlConn1.Dispose();
                OutToLog("All orders sync'd successfully...");
            }
            catch (Exception e)
            { OutToLog("Oops : " + e.Message.ToString()); }
        }

        /// <summary>
        /// Stores the shipping lines of one order as extra rows in SHOPIFY_ORDER_LINE_ITEMS, keyed
        /// by that order's id. Each shipping method thereby appears as one order line. Any failure,
        /// including a null id, is logged by the outer catch, and the caller continues with the
        /// next order.
        /// </summary>
        private async Task getShippingItems(string URL, string CK, string CS, int? id)
        {
            try
            {
                MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(rest);
                var pageNumber = 1;

                bool endWhile = false;
                // Paging follows the store's full order list, 50 per page, and stops once the rows
                // are stored, or at an empty page. The rows themselves come from the single order
                // fetched by id.
                while (!endWhile)
                {
                    var page = pageNumber.ToString();
                    // This request lists orders of every status, 50 per page. Its only effect on
                    // the outcome is the emptiness check below.
                    var getShippingItems = await wc.Order.GetAll(new Dictionary<string, string>()
                    {
                        { "per_page", "50" },
                        { "page", pageNumber.ToString() }

                    });

                    List<OrderShippingLine> shippingitems = new List<OrderShippingLine>();
                    // Casting id to int throws when id is null, and the outer catch in this method
                    // logs that.
                    var shiplines = await wc.Order.Get((int)id);

                    if (getShippingItems.Count > 0)
                    {
                        shippingitems.AddRange(shiplines.shipping_lines);
                        pageNumber = pageNumber + 1;
                        OutToLog("Retreiving shipping lines for order " + shiplines.id);
                        label5.Text = "Progress: Getting shipping details for order " + shiplines.id;

                        SqlConnection SqlConn = SqlConnect();
                        foreach (var shippingitem in shippingitems)
                        {
                            try
                            {
                                // variation_id is fixed at '0' and quantity at '1'. The rest map
                                // as follows: @p0 order id, @p1 method_title as name, @p2
                                // method_id as product_id, @p3/@p5/@p8 total as subtotal, total
                                // and price, @p4/@p6 total_tax as subtotal_tax and total_tax, and
                                // @p7 method_id as sku.
                                sql = "INSERT INTO[dbo].[SHOPIFY_ORDER_LINE_ITEMS](Id, name, product_id, variation_id, quantity,"
                                     + " subtotal, subtotal_tax, total, total_tax, sku, price)"
                                     + " values(@p0, @p1, @p2, '0', '1', @p3, @p4, "
                                     + "@p5, @p6, @p7, @p8)";
                                SqlCommand cmd = new SqlCommand(sql, SqlConn);
                                AddTextParameters(cmd, shiplines.id, shippingitem.method_title, shippingitem.method_id, shippingitem.total, shippingitem.total_tax,
                                    shippingitem.total, shippingitem.total_tax, shippingitem.method_id, shippingitem.total);
                                cmd.ExecuteNonQuery();

                                OutToLog("Saving shipping for order " + shiplines.id);
                                label5.Text = "Progress: Saving shipping details for order " + shiplines.id;
                            }
                            catch (Exception e)
                            { OutToLog("Oops : " + e.Message.ToString()); }
                        }
                        SqlConn.Dispose();
                        // Both branches set endWhile, so the loop body runs once. If the first
                        // page of orders is empty, no shipping rows are written at all.
                        endWhile = true;
                    }
                    else
                    {
                        endWhile = true;
                    }
                }
            }
            catch (Exception e)
            { OutToLog("Oops : " + e.Message.ToString()); }
        }

        /// <summary>
        /// Stores the product lines of one order in SHOPIFY_ORDER_LINE_ITEMS, keyed by that order's
        /// id. GetOrders calls it before getShippingItems, so product lines are inserted ahead of
        /// the shipping rows for the same order. A null parentId throws at the cast below and is
        /// logged by the outer catch.
        /// </summary>
        private async Task getOrderLineItems(string URL, string CK, string CS, int? parentId)
        {
            try
            {
                MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
                WCObject wc = new WCObject(rest);
                var pageNumber = 1;

                bool endWhile = false;
                // As with shipping, paging walks the full order list and ends once the rows are
                // stored, or at an empty page, while the rows come from the order fetched by
                // parentId.
                while (!endWhile)
                {
                    var page = pageNumber.ToString();
                    // make a web service call
                    var getLineItems = await wc.Order.GetAll(new Dictionary<string, string>()
                    {
                        { "per_page", "50" },
                        { "page", pageNumber.ToString() }

                    });

                    List<OrderLineItem> lineitems = new List<OrderLineItem>();

                    // Despite its name, parentId is the order id passed in by GetOrders. The order
                    // fetched here supplies line_items, and its id is written as the key of each
                    // row.
                    var lines = await wc.Order.Get((int)parentId);

                    if (getLineItems.Count > 0)
                    {
                        // add the products to the list
                        lineitems.AddRange(lines.line_items);
                        // move to the next page
                        pageNumber = pageNumber + 1;
                        // The log and label show the order's parent_id, which differs from the id
                        // used as the row key below.
                        OutToLog("retriveing lineitems for order " + lines.parent_id);
                        label5.Text = "Progress: Getting line items details for order " + lines.parent_id;

                        //Now populate the orderlineitems
                        SqlConnection SqlConn = SqlConnect();

                        foreach (var lineitem in lineitems)
                        {
                            try
                            {
                                sql = "INSERT INTO [dbo].[SHOPIFY_ORDER_LINE_ITEMS] (Id, name, product_id, variation_id, quantity, subtotal, subtotal_tax, total, total_tax, sku, price) " +
                                "values (@p0,@p1,@p2,@p3,@p4" +
                                ",@p5,@p6,@p7,@p8,@p9,@p10)";
                                SqlCommand cmd = new SqlCommand(sql, SqlConn);
                                // Eleven values fill @p0 to @p10, in the same order as the column
                                // list. A failing insert is logged, and the loop moves on to the
                                // next line item.
                                AddTextParameters(cmd, lines.id, lineitem.name, lineitem.product_id, lineitem.variation_id, lineitem.quantity,
                                    lineitem.subtotal, lineitem.subtotal_tax, lineitem.total, lineitem.total_tax, lineitem.sku, lineitem.price);
                                cmd.ExecuteNonQuery();

                                OutToLog("Saving order id " + lines.id + "...");
                                label5.Text = "Progress: Saving line item details for order " + lines.id + "...";
                            }
                            catch (Exception e)
                            { OutToLog("Oops : " + e.Message.ToString()); }
                        }
                        SqlConn.Dispose();
                        endWhile = true;
                    }
                    else
                    {
                        endWhile = true;
                    }
                }
            }
            catch (Exception e)
            { OutToLog("Oops : " + e.Message.ToString()); }
        }

        /// <summary>
        /// Disables every action button for the duration of the price sync, so a second sync cannot
        /// start while this one is awaited. It then shows the progress group, runs
        /// UpdateProductsPrices and re-enables the buttons. Because exceptions from the awaited
        /// task are caught here, this async void handler does not let them escape to the UI thread.
        /// </summary>
        private async void butUpdateExistingStockPrices_Click(object sender, EventArgs e)
        {
            // Disable buttons
            this.btnAddProducts.Enabled = false;
            this.button1.Enabled = false;
            this.button2.Enabled = false;
            this.butUpdateExistingStockPrices.Enabled = false;
            this.butUpdateExistingStockUnits.Enabled = false;
            this.btnUpdateAllProducts.Enabled = false;
            this.btnGetOrders.Enabled = false;
            this.btnSaveImages.Enabled = false;
            //Now make them visisble
            this.groupBox4.Visible = true;
            this.groupBox4.Text = "Sync Existing Woocommerce products";
            this.label4.Text = "Sync all existing Woocommerce products prices only with Valvirel.";
            this.label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();
            label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
            OutToLog("Connecting to Woocommerce REST API...");
            OutToLog("URL : " + tbURL.Text + "...");
            try
            {
                // The current text box values are read at the moment of the click and passed as
                // the store URL and key pair.
                await UpdateProductsPrices(tbURL.Text, tbCK.Text, tbCS.Text);
            }
            catch (Exception ex)
            {
                OutToLog("Oops : " + ex.Message.ToString());
            }

            // The completion message and the button re-enabling run whether or not the sync threw.
            OutToLog("\r\nProcess complete...");
            // Re - enable buttons
            label5.Text = "Progress: All data sync'd...";
            this.btnAddProducts.Enabled = true;
            this.button1.Enabled = true;
            this.button2.Enabled = true;
            this.butUpdateExistingStockPrices.Enabled = true;
            this.butUpdateExistingStockUnits.Enabled = true;
            this.btnUpdateAllProducts.Enabled = true;
            this.btnGetOrders.Enabled = true;
            this.btnSaveImages.Enabled = true;
        }

        // Update All Products

        private async void btnUpdateAllProducts_Click(object sender, EventArgs e)
        {
            // Disable buttons
            this.btnAddProducts.Enabled = false;
            this.button1.Enabled = false;
            this.button2.Enabled = false;
            this.butUpdateExistingStockPrices.Enabled = false;
            this.butUpdateExistingStockUnits.Enabled = false;
            this.btnUpdateAllProducts.Enabled = false;
            this.btnGetOrders.Enabled = false;
            //Now make them visisble
            this.groupBox4.Visible = true;
            this.groupBox4.Text = "Sync Existing Woocommerce products";
            this.label4.Text = "Sync all existing Woocommerce products with Valvirel.";
            this.label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();
            label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
            OutToLog("Connecting to Woocommerce REST API...");
            OutToLog("URL : " + tbURL.Text + "...");
            try
            {
                // The two calls run in order, and UpdateAllProducts starts only after GetProducts
                // finishes. If GetProducts throws, UpdateAllProducts is skipped and the error is
                // logged.
                await GetProducts(tbURL.Text, tbCK.Text, tbCS.Text);
                await UpdateAllProducts(tbURL.Text, tbCK.Text, tbCS.Text);
            }
            catch (Exception ex)
            {
                OutToLog("Oops : " + ex.Message.ToString());
            }

            OutToLog("\r\nProcess complete...");
            // Re - enable buttons
            label5.Text = "Progress: All data sync'd...";
            this.btnAddProducts.Enabled = true;
            this.button1.Enabled = true;
            this.button2.Enabled = true;
            this.butUpdateExistingStockPrices.Enabled = true;
            this.butUpdateExistingStockUnits.Enabled = true;
            this.btnUpdateAllProducts.Enabled = true;
            this.btnGetOrders.Enabled = true;
        }

        private async Task UpdateProductCategories(string URL, string CK, string CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            SqlConnection SqlConn = SqlConnect();
        }

        // Update SOH
        private async void butUpdateExistingStockUnits_Click(object sender, EventArgs e)
        {
            // Disable buttons
            this.btnAddProducts.Enabled = false;
            this.button1.Enabled = false;
            this.button2.Enabled = false;
            this.butUpdateExistingStockPrices.Enabled = false;
            this.butUpdateExistingStockUnits.Enabled = false;
            this.btnUpdateAllProducts.Enabled = false;
            this.btnGetOrders.Enabled = false;
            this.btnSaveImages.Enabled = false;
            //Now make them visisble
            this.groupBox4.Visible = true;
            this.groupBox4.Text = "Sync Existing Woocommerce products";
            this.label4.Text = "Sync all existing Woocommerce products stock on hand only with Valvirel.";
            this.label5.Text = "Progress: Connecting to Woocomerce REST API...".ToString();
            label5.Text = "Progress: Using URL : " + tbURL.Text + "...";
            OutToLog("Connecting to Woocommerce REST API...");
            OutToLog("URL : " + tbURL.Text + "...");
            try
            {
                // Only stock on hand is synced here. Any exception is logged, and the buttons are
                // re-enabled below in every case.
                await UpdateProductsSOH(tbURL.Text, tbCK.Text, tbCS.Text);
            }
            catch (Exception ex)
            {
                OutToLog("Oops : " + ex.Message.ToString());
            }

            OutToLog("\r\nProcess complete...");
            // Re - enable buttons
            label5.Text = "Progress: All data sync'd...";
            this.btnAddProducts.Enabled = true;
            this.button1.Enabled = true;
            this.button2.Enabled = true;
            this.butUpdateExistingStockPrices.Enabled = true;
            this.butUpdateExistingStockUnits.Enabled = true;
            this.btnUpdateAllProducts.Enabled = true;
            this.btnGetOrders.Enabled = true;
            this.btnSaveImages.Enabled = true;
        }
    }
}
