/*
 * Covers the order job, the settings dialog, saving shop settings on close and the command-line
 * modes. Orders are created straight through the shop API. The window's order button then stages
 * processing orders into SQL tables and writes sales orders. On later runs it moves each order's
 * shop status according to invoices inserted into INVOICE_MASTER. The settings and close tests
 * check the program's config file and the WOO_COMMERCE row. The command-line test runs the
 * executable under mono with no window, resetting the data itself.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Woocommerce_Valvirel_Integration.Tests
{
    public class OrderAndWindowTests
    {
        /// <summary>
        /// Every order made here has one product line of 199.00 and one flat-rate shipping line of
        /// 30.00, totalling 229.00; only the status differs.
        /// </summary>
        private static int NewOrder(string status) => (int)Harness.Shop("orders", "POST", new
        {
            status,
            total = "229.00",
            billing = new { first_name = "Ana", last_name = "Ngata", email = "ana@example.com", city = "Auckland" },
            line_items = new[] { new { name = "Benchtop 2m", product_id = 40, quantity = 1, subtotal = "199.00", total = "199.00", sku = "BT100", price = 199 } },
            shipping_lines = new[] { new { method_id = "flat_rate", method_title = "Flat rate", total = "30.00" } }
        })["id"];

        [Fact]
        public void GetOrdersStagesOrdersMakesSalesOrdersAndReportsInvoicesBackOnce()
        {
            using (var h = new Harness())
            {
                // Three processing orders and one pending one, and only the processing ones are
                // staged, giving a count of 3.
                int noted = NewOrder("processing"), onAccount = NewOrder("processing"), paid = NewOrder("processing");
                NewOrder("pending");
                h.Click("btnGetOrders");

                Assert.Equal(3, (int)Harness.Scalar("select count(*) from SHOPIFY_ORDERS"));
                Assert.Equal("Ana", Harness.Scalar("select first_name from SHOPIFY_ORDERS where Id = '" + paid + "'"));
                // The shipping line is stored beside the product line as a line item: its method
                // id fills sku and its variation_id is "0", while the product line's is empty.
                // Quantities and totals are kept as text.
                var lines = Harness.Sql("select sku, variation_id, quantity, total from SHOPIFY_ORDER_LINE_ITEMS where Id = '" + paid + "' order by sku").Rows;
                Assert.Equal(new object[] { "BT100", "", "1", "199.00" }, lines[0].ItemArray);
                Assert.Equal(new object[] { "flat_rate", "0", "1", "30.00" }, lines[1].ItemArray);
                // The sales order is keyed by the shop order id in LAST_MOD_TYPE and numbered SO
                // followed by that id.
                var salesOrder = Harness.Sql("select INVOICE_NO, TENDERED, STORE_ID from INVOICE_MASTER where SALES_PERSON = 'Online' and LAST_MOD_TYPE = '" + noted + "'").Rows;
                Assert.Equal(new object[] { "SO" + noted, 1, 1 }, salesOrder.Cast<System.Data.DataRow>().Single().ItemArray);
                // The sales order number is written back to the shop order's customer note.
                Assert.Equal("Sales Order generated from Valvirel Backoffice : SO" + noted, (string)Harness.Shop("orders/" + noted)["customer_note"]);

                // Invoices point back to a sales order through REFUND_INVOICE. The order whose
                // invoice has tendered value 9 ends on hold and the one with 3 ends completed,
                // while the order with no invoice stays processing.
                Harness.Sql("insert into INVOICE_MASTER (INVOICE_NO, DATETIME, REFUND_INVOICE, SALES_PERSON, TENDERED) values ('INV9', getdate(), 'SO" + onAccount + "', 'Kim', 9), ('INV3', getdate(), 'SO" + paid + "', 'Kim', 3)");
                h.Click("btnGetOrders");
                Assert.Equal("processing", (string)Harness.Shop("orders/" + noted)["status"]);
                Assert.Equal("on-hold", (string)Harness.Shop("orders/" + onAccount)["status"]);
                Assert.Equal("completed", (string)Harness.Shop("orders/" + paid)["status"]);
                // Only the completed order's invoice is logged, and the rerun makes no new sales
                // orders, so there are still three.
                Assert.Equal("INV3", Harness.Scalar("select INVOICE_NO from SHOPIFY_ORDERS_LOG"));
                Assert.Equal(3, (int)Harness.Scalar("select count(*) from INVOICE_MASTER where SALES_PERSON = 'Online'"));

                // Orders no longer processing are passed over; the invoice after them still counts.
                Harness.Sql("insert into INVOICE_MASTER (INVOICE_NO, DATETIME, REFUND_INVOICE, SALES_PERSON, TENDERED) values ('INV5', getdate(), 'SO" + noted + "', 'Kim', 5)");
                h.Click("btnGetOrders");
                // By this run only one of the three orders is still processing, so it alone is
                // staged. Its new invoice then completes it and joins INV3 in the log.
                Assert.Equal(1, (int)Harness.Scalar("select count(*) from SHOPIFY_ORDERS"));
                Assert.Equal("completed", (string)Harness.Shop("orders/" + noted)["status"]);
                Assert.Equal("INV3,INV5", string.Join(",", Harness.Sql("select INVOICE_NO from SHOPIFY_ORDERS_LOG order by INVOICE_NO").Rows.Cast<System.Data.DataRow>().Select(r => r[0])));
            }
        }

        [Fact]
        public void GetOrdersTakesEveryPageOfProcessingOrdersOnce()
        {
            using (var h = new Harness())
            {
                int first = NewOrder("processing");
                // One hundred processing orders in all, counting the first.
                for (int i = 1; i < 100; i++)
                    NewOrder("processing");
                h.Click("btnGetOrders");
                Assert.Contains("All orders sync'd successfully...", h.Log);
                Assert.Equal(100, (int)Harness.Scalar("select count(*) from SHOPIFY_ORDERS"));
                // Every order has a product line and a shipping line, so 100 orders give 200 line
                // rows.
                Assert.Equal(200, (int)Harness.Scalar("select count(*) from SHOPIFY_ORDER_LINE_ITEMS"));

                // The first order created, which the fetch must also have taken, is completed from
                // its invoice.
                Harness.Sql("insert into INVOICE_MASTER (INVOICE_NO, DATETIME, REFUND_INVOICE, SALES_PERSON, TENDERED) values ('INV3', getdate(), 'SO" + first + "', 'Kim', 3)");
                h.Click("btnGetOrders");
                Assert.Equal("completed", (string)Harness.Shop("orders/" + first)["status"]);
                Assert.DoesNotContain("Oops", h.Log);

                // A shop that refuses the key: the error is shown, not a success.
                h.OnUi(() => h.Control<TextBox>("tbCK").Text = "ck_wrong");
                h.Click("btnGetOrders");
                // Carriage returns are dropped so the check holds for either line ending, and the
                // error text must come just before the final completion marker.
                Assert.EndsWith("Oops : Sorry, you cannot list resources.\n\nProcess complete...", h.Log.Replace("\r", ""));
            }
        }

        [Fact]
        public void SettingsShowsTheAppSettingsAndSavesAChangedValue()
        {
            using (var h = new Harness())
            {
                // The dialog's grid and save button are private fields read by reflection, and
                // every touch of their cells or clicks goes through OnUi.
                h.OnUi(() => h.Control<Button>("BtnSettings").PerformClick());
                var settings = h.OnUi(() => Application.OpenForms.OfType<Form2>().Single());
                var grid = (DataGridView)typeof(Form2).GetField("gridSettings", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(settings);
                var save = (Button)typeof(Form2).GetField("btnSave", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(settings);
                var row = h.OnUi(() => grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[0].Value == "BillingStore"));
                Assert.Equal("1", h.OnUi(() => row.Cells[1].Value));
                // Saving writes the executable's config file, so its text is kept to be put back
                // in finally.
                string file = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
                string before = File.ReadAllText(file);
                try
                {
                    h.OnUi(() => { row.Cells[1].Value = "2"; save.PerformClick(); });
                    Assert.Contains("<add key=\"BillingStore\" value=\"2\" />", File.ReadAllText(file));
                }
                finally
                {
                    File.WriteAllText(file, before);
                    // RefreshSection makes later reads of appSettings in this process load the
                    // restored file again.
                    ConfigurationManager.RefreshSection("appSettings");
                    h.OnUi(() => settings.Close());
                }
            }
        }

        [Fact]
        public void ClosingWritesTheShopSettingsBack()
        {
            // No using block: Dispose closes the form, and that close is the step under test, so
            // it is called before the database is read.
            var h = new Harness();
            h.OnUi(() =>
            {
                h.Control<TextBox>("tbURL").Text = "http://127.0.0.1:8086/shop/wp-json/wc/v2/";
                h.Control<TextBox>("tbCK").Text = "ck_changed";
            });
            h.Dispose();
            var row = Harness.Sql("select URL, CONSUMER_KEY, CONSUMER_SECRET from WOO_COMMERCE").Rows.Cast<System.Data.DataRow>().Single();
            // Only the changed URL and key differ, and the secret keeps its reset value.
            Assert.Equal(new object[] { "http://127.0.0.1:8086/shop/wp-json/wc/v2/", "ck_changed", "cs_valvirel" }, row.ItemArray);
        }

        [Fact]
        public void CommandLineRunsGetProductsPricesTheAttributeSyncOrSyncProductsAndExits()
        {
            // No Harness is built here, so the data is reset directly and each mode runs as its
            // own process from the test output folder.
            Harness.Reset();
            Harness.Shop("products", "POST", new { name = "Benchtop", sku = "BT100", regular_price = "1.00" });
            // updateallproducts copies the shop's products into SHOPIFY_PRODUCTS, then
            // updateprices replaces the posted 1.00 with the database's 199.
            Harness.Run("mono", "Woocommerce_Valvirel_Integration.exe updateallproducts", 60000);
            Assert.Equal("BT100", Harness.Scalar("select sku from SHOPIFY_PRODUCTS"));

            Harness.Run("mono", "Woocommerce_Valvirel_Integration.exe updateprices", 60000);
            Assert.Equal(199m, (decimal)Harness.Product("BT100")["regular_price"]);

            // After updatecategories, the shop holds exactly the attributes Colour and Size and a
            // single category.
            Harness.Run("mono", "Woocommerce_Valvirel_Integration.exe updatecategories", 60000);
            Assert.Equal("Colour,Size", string.Join(",", Harness.Shop("products/attributes?per_page=100").Select(a => (string)a["name"])));
            Assert.Single(Harness.Shop("products/categories?per_page=100"));

            // updateproducts uploads items that were not yet in the shop, such as TAP200 at 89.
            Harness.Run("mono", "Woocommerce_Valvirel_Integration.exe updateproducts", 60000);
            Assert.Equal(89m, (decimal)Harness.Product("TAP200")["regular_price"]);
        }
    }
}
