/*
 * Drives the main window's catalogue jobs through the shared Harness. Each test resets the data,
 * clicks a job's button, then checks what the shop's REST API and the SQL tables hold. Category
 * sync (button1) is checked for parent order, attributes, brands and repeat runs. Product fetch
 * (button2) is checked for the rows it stores, and product upload for prices, stock, categories,
 * images and variants. Image saving is checked for files on disk and on the FTP root. Product
 * upload needs category sync to have run first in the same test, so those clicks keep that order.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Woocommerce_Valvirel_Integration.Tests
{
    public class CatalogueTests
    {
        /// <summary>
        /// Single throws when no entry or more than one carries the name, so every lookup also
        /// asserts the name appears exactly once. Names are compared as the shop returns them,
        /// which is why callers pass HTML-escaped forms such as "Kitchen &amp;amp; Dining".
        /// </summary>
        private static JToken Named(JToken list, string name) => list.Single(c => (string)c["name"] == name);

        [Fact]
        public void StartLoadsTheShopSettingsIntoTheWindow()
        {
            using (var h = new Harness())
            {
                // The three boxes show the WOO_COMMERCE row the reset leaves in the database, and
                // the URL box starts read-only.
                Assert.Equal("http://127.0.0.1:8086/wp-json/wc/v2/", h.OnUi(() => h.Control<TextBox>("tbURL").Text));
                Assert.Equal("ck_valvirel", h.OnUi(() => h.Control<TextBox>("tbCK").Text));
                Assert.Equal("cs_valvirel", h.OnUi(() => h.Control<TextBox>("tbCS").Text));
                Assert.False(h.OnUi(() => h.Control<TextBox>("tbURL").Enabled));
            }
        }

        [Fact]
        public void SyncCategoriesBuildsParentsFirstWithAttributesAndBrandsAndAddsNothingTwice()
        {
            using (var h = new Harness())
            {
                h.Click("button1");
                var categories = Harness.Shop("products/categories?per_page=100");
                // The tree is checked as a chain: Kitchen &amp; Dining is top level (parent 0),
                // Benchtops hangs under it and Laminate Benchtops under Benchtops.
                Assert.Equal(0, (int)Named(categories, "Kitchen &amp; Dining")["parent"]);
                Assert.Equal((int)Named(categories, "Kitchen &amp; Dining")["id"], (int)Named(categories, "Benchtops")["parent"]);
                Assert.Equal((int)Named(categories, "Benchtops")["id"], (int)Named(categories, "Laminate Benchtops")["parent"]);
                Assert.Equal((int)Named(categories, "Tapware")["id"], (int)Named(categories, "Mixer Taps")["parent"]);
                // None of these source names may reach the shop, and every category that does
                // reach it must have exactly one matching row in SHOPIFY_CATEGORIES.
                Assert.DoesNotContain(categories, c => new[] { "Trade", "Trade Only", "Spare Parts", "Accessories" }.Contains((string)c["name"]));
                Assert.Equal(categories.Count(), (int)Harness.Scalar("select count(*) from SHOPIFY_CATEGORIES"));

                var attributes = Harness.Shop("products/attributes?per_page=100");
                // Gives one attribute's term names sorted and comma-joined, so the check does not
                // depend on the order the shop returns them; for example, Colour gives "Black
                // &amp; Gold,White".
                string Terms(string attribute) => string.Join(",", Harness.Shop("products/attributes/" + Named(attributes, attribute)["id"] + "/terms?per_page=100").Select(t => (string)t["name"]).OrderBy(n => n));
                Assert.Equal("Black &amp; Gold,White", Terms("Colour"));
                Assert.Equal("Large,Small", Terms("Size"));
                Assert.Equal("Laminex,Methven", Terms("Brand"));

                // A second run must add nothing: the category count holds, the attributes Colour,
                // Size and Brand stay three, and the brand terms are unchanged.
                h.Click("button1");
                Assert.Equal(categories.Count(), Harness.Shop("products/categories?per_page=100").Count());
                Assert.Equal(3, Harness.Shop("products/attributes?per_page=100").Count());
                Assert.Equal("Laminex,Methven", Terms("Brand"));
                // Running the sync again after a product fetch must not log an error either.
                h.Click("button2");
                h.Click("button1");
                Assert.DoesNotContain("Oops", h.Log);
            }
        }

        [Fact]
        public void SyncCategoriesPassesOverWhatItCannotPlaceAndGoesOn()
        {
            using (var h = new Harness())
            {
                // Adds a super group with a group under it, plus a new sub category with one
                // description. The two attributes posted in upper case already exist, differing
                // only in case from Size and Brand.
                Harness.Sql("insert into STOCK_SUPER_GROUP values (13, 'Trade Benches', NULL, 1, 3)");
                Harness.Sql("insert into STOCK_GROUP values (104, 'Trade Bench Tops', NULL, 1, 13)");
                Harness.Sql("insert into STOCK_SUB_CATEGORY values (3, 'Finish & Edge')");
                Harness.Sql("insert into STOCK_SUB_CATEGORY_DESCRIPTIONS values (3, 'Gloss')");
                Harness.Shop("products/attributes", "POST", new { name = "SIZE" });
                Harness.Shop("products/attributes", "POST", new { name = "BRAND" });
                // The run must finish without an error and leave the trade group and its child out
                // of the shop. It must still place the rest of the tree, and turn the new sub
                // category into an attribute whose only term is its description.
                h.Click("button1");

                Assert.DoesNotContain("Oops", h.Log);
                var categories = Harness.Shop("products/categories?per_page=100");
                Assert.DoesNotContain(categories, c => new[] { "Trade Benches", "Trade Bench Tops" }.Contains((string)c["name"]));
                Assert.Equal((int)Named(categories, "Tapware")["id"], (int)Named(categories, "Mixer Taps")["parent"]);
                var attributes = Harness.Shop("products/attributes");
                Assert.Equal("Gloss", (string)Harness.Shop("products/attributes/" + Named(attributes, "Finish &amp; Edge")["id"] + "/terms").Single()["name"]);
            }
        }

        [Fact]
        public void GetProductsStoresProductsAndVariations()
        {
            using (var h = new Harness())
            {
                // One variable product with one variation and one simple product, so the stored
                // table should hold three rows.
                int parent = (int)Harness.Shop("products", "POST", new { name = "Gadget", sku = "G1", type = "variable" })["id"];
                int variation = (int)Harness.Shop("products/" + parent + "/variations", "POST", new { sku = "G1-R" })["id"];
                Harness.Shop("products", "POST", new { name = "Widget", sku = "G2" });
                h.Click("button2");
                // Ordered by sku, the rows are G1, G1-R, G2. The parent has ItemType 1 and
                // ParentID 0, and the variation has ItemType 2 with the parent's id. The id column
                // comes back as text while ParentID is a number.
                var rows = Harness.Sql("select id, sku, ItemType, ParentID from SHOPIFY_PRODUCTS order by sku").Rows;
                Assert.Equal(3, rows.Count);
                Assert.Equal(new object[] { parent.ToString(), "G1", 1, 0 }, rows[0].ItemArray);
                Assert.Equal(new object[] { variation.ToString(), "G1-R", 2, parent }, rows[1].ItemArray);
                Assert.Equal("G2", rows[2]["sku"]);
            }
        }

        [Fact]
        public void SyncProductsAddsSimpleAndVariableProductsWithTheirVariantsOnce()
        {
            using (var h = new Harness())
            {
                // A product the shop already holds before the upload starts.
                Harness.Shop("products", "POST", new { name = "Already there", sku = "EXISTING" });
                // Adds two matrix parents, MX800 and MX900, each with one child whose PARENT_PLU
                // names it and whose CATEGORY_1 and CATEGORY_2 hold its option values; the two
                // parents differ in MATRIX_ITEM.
                Harness.Sql("insert into STOCK_MASTER (PLU, SKU, BARCODE, DESCRIPTION, ITEM_TYPE, PARENT_PLU, MATRIX_ITEM, CATEGORY_1, CATEGORY_2, STOCK_GROUP, OBSOLETE, PROMOTION, ACTIVE_PRICE, ONLINE_STORE) values " +
                    "('MX800', 'MX800', '9400001000010', 'Vanity matrix', 12, NULL, 1, NULL, NULL, 100, 0, 0, 400, 1), ('MX800-GS', 'MX800-GS', '9400001000011', 'Vanity grey small', 13, 'MX800', 1, 'Grey', 'Small', 100, 0, 0, 400, 1), " +
                    "('MX900', 'MX900', '9400001000020', 'Basin matrix', 12, NULL, 2, NULL, NULL, 100, 0, 0, 150, 1), ('MX900-G', 'MX900-G', '9400001000021', 'Basin grey', 13, 'MX900', 2, 'Grey', 'Small', 100, 0, 0, 150, 1)");
                Harness.Sql("insert into STOCK_CONSOLIDATION_MTD values ('MX800', 1, 0), ('MX800-GS', 1, 1), ('MX900', 1, 0), ('MX900-G', 1, 3)");
                Harness.Sql("insert into STOCK_CATEGORY values (2, 'Colour matrix')");
                Harness.Sql("insert into STOCK_CATEGORY_LINK values (2, 1, 1)");
                // Categories and attributes must exist in the shop before the upload can attach
                // them, so the category sync runs first.
                h.Click("button1");
                h.Click("btnAddProducts");
                var categories = Harness.Shop("products/categories?per_page=100");

                // A simple product carries its price, stock, weight and length across, and the
                // length stays the string "2000". Its image must be both linked in the shop and
                // present in the FTP uploads folder.
                var benchtop = Harness.Product("BT100");
                Assert.Equal("simple", (string)benchtop["type"]);
                Assert.Equal(199m, (decimal)benchtop["regular_price"]);
                Assert.False((bool)benchtop["on_sale"]);
                Assert.Equal(8, (int)benchtop["stock_quantity"]);
                Assert.Equal(12.5m, (decimal)benchtop["weight"]);
                Assert.Equal("2000", (string)benchtop["dimensions"]["length"]);
                Assert.Equal((int)Named(categories, "Laminate Benchtops")["id"], (int)benchtop["categories"][0]["id"]);
                Assert.Equal("http://127.0.0.1:8086/wp-content/uploads/BT100.png", (string)benchtop["images"][0]["src"]);
                Assert.Equal("Laminate benchtop", (string)benchtop["short_description"]);
                Assert.Equal("A 2m laminate benchtop", (string)benchtop["description"]);
                Assert.True(File.Exists(Path.Combine(Harness.Uploads, "BT100.png")));

                // TAP200 goes up on sale at 80.5 with no stock, so in_stock is false.
                var tap = Harness.Product("TAP200");
                Assert.True((bool)tap["on_sale"]);
                Assert.Equal(80.5m, (decimal)tap["sale_price"]);
                Assert.Equal(0, (int)tap["stock_quantity"]);
                Assert.False((bool)tap["in_stock"]);

                // An item whose group matches no shop category falls back to Uncategorised. The
                // three SKUs listed next must not be uploaded at all; a SKU query with no match
                // returns an empty array.
                Assert.Equal((int)Named(categories, "Uncategorised")["id"], (int)Harness.Product("ACC400")["categories"][0]["id"]);
                foreach (string sku in new[] { "OLD500", "OFF600", "SP700" })
                    Assert.Empty(Harness.Shop("products?sku=" + sku));

                // MX300 becomes a variable product whose option lists keep the variants' order and
                // unescaped text ("Black & Gold", unlike category names). It has exactly two
                // variations, and MX300-BL carries its own sale price of 299, stock of 2 and the
                // options Black & Gold and Large.
                var matrix = Harness.Product("MX300");
                Assert.Equal("variable", (string)matrix["type"]);
                Assert.Equal("White,Black & Gold", string.Join(",", Named(matrix["attributes"], "Colour")["options"]));
                Assert.Equal("Small,Large", string.Join(",", Named(matrix["attributes"], "Size")["options"]));
                var variants = Harness.Shop("products/" + matrix["id"] + "/variations?per_page=100");
                var large = variants.Single(v => (string)v["sku"] == "MX300-BL");
                Assert.Equal(299m, (decimal)large["sale_price"]);
                Assert.Equal(2, (int)large["stock_quantity"]);
                Assert.Equal("Black & Gold,Large", string.Join(",", large["attributes"].Select(a => (string)a["option"])));
                Assert.Equal(2, variants.Count());
                var vanity = Harness.Product("MX800");
                Assert.Equal("Grey", string.Join(",", Named(vanity["attributes"], "Colour")["options"]));
                Assert.Equal("Small", string.Join(",", Named(vanity["attributes"], "Size")["options"]));
                // A matrix with one attribute: a variant's second category is left off.
                var basin = Harness.Shop("products/" + Harness.Product("MX900")["id"] + "/variations?per_page=100").Single();
                Assert.Equal("MX900-G:Grey", basin["sku"] + ":" + string.Join(",", basin["attributes"].Select(a => (string)a["option"])));

                // A shop without the fallback category: items of unmatched groups go without one.
                Harness.Shop("products/categories/" + Named(categories, "Uncategorised")["id"], "PUT", new { name = "Uncategorized" });
                // The count taken before the rerun checks that a second upload adds no products
                // and no further MX300 variations.
                int products = Harness.Shop("products?per_page=100").Count();
                h.Click("btnAddProducts");
                Assert.DoesNotContain("There was an exception : {", h.Log);
                Assert.Equal(products, Harness.Shop("products?per_page=100").Count());
                Assert.Equal(2, Harness.Shop("products/" + matrix["id"] + "/variations?per_page=100").Count());
            }
        }

        [Fact]
        public void SaveImagesSavesEveryPictureAndUploadsIt()
        {
            using (var h = new Harness())
            {
                // Each picture must land in the local ValvirelWebImage folder, relative to the
                // test's working directory, and in the FTP uploads folder, named by SKU with its
                // extension.
                h.Click("btnSaveImages");
                foreach (string file in new[] { "BT100.png", "TAP200.jpg" })
                {
                    Assert.True(File.Exists(Path.Combine("ValvirelWebImage", file)), file);
                    Assert.True(File.Exists(Path.Combine(Harness.Uploads, file)), file);
                }
                // The uploaded BT100.png must begin with the four PNG signature bytes, so the copy
                // holds real image data.
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, File.ReadAllBytes(Path.Combine(Harness.Uploads, "BT100.png")).Take(4));
                Assert.DoesNotContain("problem uploading images", h.Log);
                // The orders button is enabled once the image job has finished.
                Assert.True(h.OnUi(() => h.Control<Button>("btnGetOrders").Enabled));
            }
        }
    }
}
