/*
 * Drives the integration form end to end against a shop and a database. Each test first runs the
 * category and product sync, edits STOCK_MASTER or stock rows with SQL, and presses an update
 * control. It then reads products and variations back from the shop's REST API and counts
 * WOO_COMMERCE_LOG rows. The tests cover price and promotion updates, stock updates that stop at
 * zero, the dated and full product sync with its LAST_WOO_SYNC stamp, a comma-decimal culture,
 * cancellation, and the stock label.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Woocommerce_Valvirel_Integration.Tests
{
    public class UpdateTests
    {
        /// <summary>The shop as Sync Categories and Sync Products leave it.</summary>
        private static Harness Synced()
        {
            var h = new Harness();
            h.Click("button1");
            h.Click("btnAddProducts");
            return h;
        }

        /// <summary>
        /// Fetches up to 100 variations of the parent in one page and keeps the one with the given
        /// SKU; Single throws on none or on several.
        /// </summary>
        private static JObject Variation(string parent, string sku) =>
            (JObject)Harness.Shop("products/" + Harness.Product(parent)["id"] + "/variations?per_page=100").Single(v => (string)v["sku"] == sku);

        [Fact]
        public void UpdatePricesSendsPricesAndPromotionsOfProductsAndVariations()
        {
            using (var h = Synced())
            {
                // The three edits cover a product put on promotion, a variation's new selling
                // price, and a variation taken off promotion.
                Harness.Sql("update STOCK_MASTER set ACTIVE_PRICE = 210, PROMOTION = 1, PRICE_9 = 100 where PLU = 'BT100'");
                Harness.Sql("update STOCK_MASTER set ACTIVE_PRICE = 310 where PLU = 'MX300-WS'");
                Harness.Sql("update STOCK_MASTER set PROMOTION = 0 where PLU = 'MX300-BL'");
                h.Click("butUpdateExistingStockPrices");

                var benchtop = Harness.Product("BT100");
                Assert.Equal(210m, (decimal)benchtop["regular_price"]);
                Assert.Equal(115m, (decimal)benchtop["sale_price"]);
                Assert.True((bool)benchtop["on_sale"]);
                Assert.Equal(310m, (decimal)Variation("MX300", "MX300-WS")["regular_price"]);
                var large = Variation("MX300", "MX300-BL");
                // MX300-BL shows on_sale false but keeps 320 as sale_price, so taking an item off
                // promotion does not clear its stored sale price.
                Assert.False((bool)large["on_sale"]);
                Assert.Equal(320m, (decimal)large["sale_price"]);
                Assert.Equal(89m, (decimal)Harness.Product("TAP200")["regular_price"]);

                Assert.Equal(6, (int)Harness.Scalar("select count(*) from WOO_COMMERCE_LOG"));
                var log = Harness.Sql("select SellingPrice, PromoPrice, OnPromo from WOO_COMMERCE_LOG where PLU = 'BT100'").Rows[0];
                // Assert.Equal compares element types as well as values, so the row must hold a
                // double, then a decimal, then an int.
                Assert.Equal(new object[] { 210.0, 115m, 1 }, log.ItemArray);
            }
        }

        [Fact]
        public void UpdateStockSendsStockOnHandOfOnlineStoresAndNothingBelowZero()
        {
            using (var h = Synced())
            {
                // Only store 1's BT100 row is set to 20, so the expected 23 means 3 more units
                // come from BT100's other stock rows.
                Harness.Sql("update STOCK_CONSOLIDATION_MTD set STOCK_ON_HAND_UNITS = 20 where PLU = 'BT100' and STORE_ID = 1");
                Harness.Sql("update STOCK_CONSOLIDATION_MTD set STOCK_ON_HAND_UNITS = 7 where PLU = 'MX300-BL'");
                // ACC400 at -5 must reach the shop as 0 and out of stock, not as a negative
                // quantity.
                Harness.Sql("update STOCK_CONSOLIDATION_MTD set STOCK_ON_HAND_UNITS = -5 where PLU = 'ACC400'");
                h.Click("butUpdateExistingStockUnits");

                Assert.Equal(23, (int)Harness.Product("BT100")["stock_quantity"]);
                Assert.Equal(7, (int)Variation("MX300", "MX300-BL")["stock_quantity"]);
                Assert.Equal(0, (int)Harness.Product("ACC400")["stock_quantity"]);
                Assert.False((bool)Harness.Product("ACC400")["in_stock"]);
                Assert.Equal(6, (int)Harness.Scalar("select count(*) from WOO_COMMERCE_LOG"));
            }
        }

        [Fact]
        public void UpdateAllProductsSendsItemsTakenSinceThePickerOrAllAndStampsTheSync()
        {
            using (var h = Synced())
            {
                h.Click("button2");
                Harness.Sql("update STOCK_MASTER set ACTIVE_PRICE = 95, ONLINE_WEIGHT = 0.3 where PLU = 'TAP200'");
                Harness.Sql("update STOCK_MASTER set ACTIVE_PRICE = 205 where PLU = 'BT100'");
                // MX300-WS gets a stock-take date after the picker date, while BT100's date is
                // left unchanged.
                Harness.Sql("update STOCK_MASTER set ACTIVE_PRICE = 330, LAST_STOCK_TAKE = '2026-07-01' where PLU = 'MX300-WS'");
                var picker = h.Control<DateTimePicker>("dtDateLastSync");
                // With the picker at 1 May 2026, BT100 keeps 199 even though its price became 205,
                // TAP200 and MX300-WS take their new values, and two log rows are written. So only
                // items taken since the picker date are sent.
                h.OnUi(() => picker.Value = new DateTime(2026, 5, 1));
                h.Click("btnUpdateAllProducts");

                Assert.Equal(95m, (decimal)Harness.Product("TAP200")["regular_price"]);
                Assert.Equal(0.3m, (decimal)Harness.Product("TAP200")["weight"]);
                Assert.Equal(199m, (decimal)Harness.Product("BT100")["regular_price"]);
                Assert.Equal(330m, (decimal)Variation("MX300", "MX300-WS")["regular_price"]);
                Assert.Equal(2, (int)Harness.Scalar("select count(*) from WOO_COMMERCE_LOG"));
                Assert.IsType<DateTime>(Harness.Scalar("select LAST_WOO_SYNC from WOO_COMMERCE"));
                // After a successful run the picker moves to today, so the next dated run starts
                // from this sync.
                Assert.Equal(DateTime.Today, h.OnUi(() => picker.Value.Date));

                var syncAll = h.Control<CheckBox>("cbSyncAll");
                h.OnUi(() => syncAll.Checked = true);
                // Ticking Sync All disables the picker, and unticking it at the end enables it
                // again.
                Assert.False(h.OnUi(() => picker.Enabled));
                Harness.Sql("update STOCK_MASTER set ACTIVE_PRICE = 97 where PLU = 'TAP200'");
                // With LAST_WOO_SYNC cleared, the full sync must still finish without an "Oops"
                // entry and write a new stamp.
                Harness.Sql("update WOO_COMMERCE set LAST_WOO_SYNC = NULL");
                h.Click("btnUpdateAllProducts");
                Assert.DoesNotContain("Oops", h.Log);
                // BT100 now reaches 205, so Sync All sends items regardless of their stock-take
                // date.
                Assert.Equal(205m, (decimal)Harness.Product("BT100")["regular_price"]);
                Assert.Equal("Laminate benchtop", (string)Harness.Product("BT100")["short_description"]);
                Assert.Equal(97m, (decimal)Harness.Product("TAP200")["regular_price"]);
                Assert.False((bool)Harness.Product("TAP200")["in_stock"]);
                Assert.IsType<DateTime>(Harness.Scalar("select LAST_WOO_SYNC from WOO_COMMERCE"));
                var matrix = Harness.Product("MX300");
                // The Colour options are sorted before joining, so their order in the shop does
                // not matter; the attribute names must come in stored order, Colour then Size.
                Assert.Equal("Black & Gold,White", string.Join(",", matrix["attributes"].Single(a => (string)a["name"] == "Colour")["options"].Select(o => (string)o).OrderBy(o => o)));
                Assert.Equal("Colour,Size", string.Join(",", matrix["attributes"].Select(a => (string)a["name"])));
                h.OnUi(() => syncAll.Checked = false);
                Assert.True(h.OnUi(() => picker.Enabled));
            }
        }

        [Fact]
        public void UpdateAllProductsUnderADecimalCommaAddsPicturesOnceAndGoesWithoutTheFallbackCategory()
        {
            using (var h = Synced())
            {
                // BT150 is a new item with a fractional price, stock in store 1, and a stock-take
                // date after the picker date.
                Harness.Sql("insert into STOCK_MASTER (PLU, SKU, DESCRIPTION, ITEM_TYPE, STOCK_GROUP, OBSOLETE, PROMOTION, LAST_STOCK_TAKE, ACTIVE_PRICE, ONLINE_STORE) " +
                    "values ('BT150', 'BT150', 'Benchtop 1.5m', 1, 100, 0, 0, '2026-06-01', 149.5, 1)");
                Harness.Sql("insert into STOCK_CONSOLIDATION_MTD values ('BT150', 1, 2)");
                foreach (string plu in new[] { "BT150", "MX300-WS" })
                    Harness.Sql("insert into STOCK_PICS select '" + plu + "', PICTURE, MIMETYPE from STOCK_PICS where PLU = 'BT100'");
                // MX300-WS is taken at midnight on 1 May, and the picker is later set to 15:00
                // that day. Its image must still be sent, so items taken earlier on the picker's
                // own day are included.
                Harness.Sql("update STOCK_MASTER set LAST_STOCK_TAKE = '2026-05-01' where PLU = 'MX300-WS'");
                h.Click("button2");
                // A SHOPIFY_PRODUCTS row with id '0' is added for BT150, and the sync must still
                // create BT150 in the shop with its picture.
                Harness.Sql("insert into SHOPIFY_PRODUCTS (id, sku, ItemType, ParentID) values ('0', 'BT150', 1, 0)");
                // Renaming Uncategorised to Uncategorized leaves no category with the old name,
                // and the update must still succeed without it.
                Harness.Shop("products/categories/" + Harness.Shop("products/categories?per_page=100").Single(c => (string)c["name"] == "Uncategorised")["id"], "PUT", new { name = "Uncategorized" });
                // DefaultThreadCurrentCulture applies to threads created afterwards, so work that
                // runs on new threads formats and parses with a decimal comma. The finally block
                // resets it so that later tests run under the default culture.
                CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
                try
                {
                    h.OnUi(() => h.Control<DateTimePicker>("dtDateLastSync").Value = new DateTime(2026, 5, 1, 15, 0, 0));
                    h.Click("btnUpdateAllProducts");
                    Assert.DoesNotContain("Oops", h.Log);
                    Assert.Equal("http://127.0.0.1:8086/wp-content/uploads/BT150.png", (string)Harness.Product("BT150")["images"].Single()["src"]);
                    var image = Variation("MX300", "MX300-WS")["image"];
                    Assert.Equal("http://127.0.0.1:8086/wp-content/uploads/MX300-WS.png", (string)image["src"]);
                    // A logged promo price of 80.5 for TAP200 shows that the fractional value kept
                    // its size under the comma culture.
                    Assert.Equal(80.5m, (decimal)Harness.Scalar("select PromoPrice from WOO_COMMERCE_LOG where PLU = 'TAP200'"));

                    h.OnUi(() => h.Control<CheckBox>("cbSyncAll").Checked = true);
                    h.Click("btnUpdateAllProducts");
                    Assert.DoesNotContain("Oops", h.Log);
                    // The second full sync keeps the same image id, so a picture already in the
                    // shop is not uploaded again.
                    Assert.Equal((int)image["id"], (int)Variation("MX300", "MX300-WS")["image"]["id"]);
                }
                finally
                {
                    CultureInfo.DefaultThreadCurrentCulture = null;
                }
            }
        }

        [Fact]
        public void CancelSyncStopsUpdateAllProductsBeforeItsNextRowWithoutStampingIt()
        {
            using (var h = Synced())
            {
                h.Click("button2");
                Harness.Sql("update STOCK_MASTER set ACTIVE_PRICE = 205");
                h.OnUi(() => h.Control<CheckBox>("cbSyncAll").Checked = true);
                h.OnUi(() =>
                {
                    // Both clicks run inside one UI call, so cancel is pressed before the update
                    // can send its next row.
                    h.Control<Button>("btnUpdateAllProducts").PerformClick();
                    h.Control<Button>("btnCancelSync").PerformClick();
                });
                // The run finishes asynchronously, so the test polls for the final log line
                // instead of waiting a fixed time.
                Harness.WaitFor(() => h.Log.EndsWith("Process complete..."), () => h.Log);

                Assert.Contains("Sync cancelled", h.Log);
                // Neither a stamp nor any log row is written, and BT100 still has 199, so nothing
                // was sent before the cancel took effect.
                Assert.Equal(DBNull.Value, Harness.Scalar("select LAST_WOO_SYNC from WOO_COMMERCE"));
                Assert.Equal(0, (int)Harness.Scalar("select count(*) from WOO_COMMERCE_LOG"));
                Assert.Equal(199m, (decimal)Harness.Product("BT100")["regular_price"]);
            }
        }

        [Fact]
        public void ClickOnTheStockLabelUpdatesTheStockOfTaggedProducts()
        {
            using (var h = Synced())
            {
                Harness.Sql("update STOCK_CONSOLIDATION_MTD set STOCK_ON_HAND_UNITS = 30 where PLU in ('BT100', 'TAP200') and STORE_ID = 1");
                var label = h.Control<Label>("label1");
                // Label has no public click method, so the protected Control.OnClick is called by
                // reflection on the UI thread.
                h.OnUi(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(label, new object[] { EventArgs.Empty }));
                Harness.WaitFor(() => h.OnUi(() => label.Text).StartsWith("Sales On Hand updated at"), () => label.Text);

                // BT100's 33 is the 30 set here plus the same 3 units from other rows seen in the
                // stock test.
                Assert.Equal(33, (int)Harness.Product("BT100")["stock_quantity"]);
                // TAP200 was also set to 30 yet stays at 0, so the label sends only some products.
                Assert.Equal(0, (int)Harness.Product("TAP200")["stock_quantity"]);

                // A shop that refuses the key: the error is logged and the label says no update.
                h.OnUi(() => label.Text = "Shop URL");
                // Replaces the form's private CK field with a key that the shop rejects.
                typeof(Form1).GetField("CK", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(h.Form, "ck_wrong");
                h.OnUi(() => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(label, new object[] { EventArgs.Empty }));
                Harness.WaitFor(() => h.Log.Contains("Oops"), () => h.Log);
                // The label still shows the text the test set, so a failed update leaves out the
                // "updated at" text.
                Assert.Equal("Shop URL", h.OnUi(() => label.Text));
            }
        }
    }
}
