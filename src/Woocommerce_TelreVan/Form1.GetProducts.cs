using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using System.Windows.Forms;
using WooCommerceNET.WooCommerce.v2;
using System.Diagnostics;
using System.Xml.Linq;
using System.Data.SqlClient;
using System.Xml.Serialization;

namespace Woocommerce_TelreVan
{
    public partial class Form1 : Form
    {
        public async Task getProducts(string URL, string CK, string CS)
        {
            MyRestAPI _obj = new MyRestAPI(URL, CK, CS);
            WCObject wc;
            wc = new WCObject(_obj.GetRestAPI());
            int page = 1;
            // This list is read once and reused by both parts, so products added in the first part
            // are not in it, and their variations are only matched on a later run.
            List<Product> p = await wc.Product.GetAll();

            //FIRST PART: For the composite and simple products 
            //Get data from folder database
            SqlConnection myConnection = new SqlConnection("Server=tcp:db-server.example,1433;Initial Catalog=SQL_Store;Persist Security Info=False;User ID=<db-user>;Password=<db-password>;MultipleActiveResultSets=True;Encrypt=True;TrustServerCertificate=False;Connection Timeout=30;");
            myConnection.Open();
            string command = $"SELECT * FROM XYZKeyFile1 WHERE Product_Type <> 'variation'";
            SqlCommand myCommand = new SqlCommand(command, myConnection);
            SqlDataReader rdr = myCommand.ExecuteReader();
            while (rdr.Read())
            {
                // These columns are cast straight to string, so a NULL value in them throws rather
                // than being skipped.
                if (p.Exists(prod => prod.sku == (string)rdr["sku"]))
                {
                    continue; // product is already listed, go to next in database
                }
                // When the shop identifies products by id rather than SKU, the database id column
                // must hold numeric text for this match.
                if (p.Exists(prod => prod.id == Convert.ToInt32((string)rdr["id"]))) // site is using rehance ID rather than SKU
                {
                    continue; // product is already listed, go to next in database
                }
                // these are new products, get ready to add them:
                var newProduct = new Product();
                newProduct.regular_price = rdr["Regular Price"] as string;
                // Rows with no regular price exist only as parents for variation rows and are not
                // created as products.
                if(newProduct.regular_price == "" || newProduct.regular_price == null)
                { // for the case of products that are meant to be there for variation references
                    continue;
                }
                newProduct.name = (string)rdr["name"];
                newProduct.sku = (string)rdr["sku"];
                newProduct.description = (string)rdr["Description"];
                newProduct.weight = (string)rdr["weight"];
                newProduct.images = new List<ProductImage>();
                newProduct.images.Add(new ProductImage() { src = (string)rdr["image"] });
                newProduct.categories = new List<ProductCategoryLine>();
                newProduct.categories.Add(new ProductCategoryLine() { name = "TelreVan" });
                newProduct.type = (string)rdr["Product_Type"];
                Dimensions d = new Dimensions();
                d.length = (string)rdr["length"];
                d.width = (string)rdr["width"];
                d.height = (string)rdr["height"];
                newProduct.dimensions = d;

                var newObj = new WCObject(_obj.GetRestAPI());
                var result = await newObj.Product.Add(newProduct).ConfigureAwait(true);
                Debug.WriteLine($"Added new product {result.name} to server");
            }
            rdr.Close();
            myConnection.Close();

            //SECOND PART: for the variation products
            SqlConnection myConnection1 = new SqlConnection("Server=tcp:db-server.example,1433;Initial Catalog=SQL_Store;Persist Security Info=False;User ID=<db-user>;Password=<db-password>;MultipleActiveResultSets=True;Encrypt=True;TrustServerCertificate=False;Connection Timeout=30;");
            myConnection1.Open();
            string command1 = $"SELECT * FROM XYZKeyFile1 WHERE Product_Type = 'variation'";
            SqlCommand myCommand1 = new SqlCommand(command1, myConnection1);
            SqlDataReader rdr1 = myCommand1.ExecuteReader();
            // The reconciliation runs once per variation row, not once per parent. A parent with
            // three variation rows is fetched and compared three times, and only the first pass
            // should find anything to add or delete.
            while (rdr1.Read())
            {
                //get added variation product off the store website
                Product master = null;
                foreach (Product prod in p)
                {  // in case the product is in the database, we check if its in the database as the variation, and if so we set the 'master' variable representing the master product  
                    // Master_SKU may hold either the parent's SKU or its shop id, compared as
                    // text.
                    if (prod.sku == (string)rdr1["Master_SKU"] || (prod.id != null && prod.id.ToString() == (string)rdr1["Master_SKU"])) // site is using rehance ID rather than SKU
                    {
                        master = prod;
                        break;
                    }
                }
                // Variation rows whose parent is not in the shop are skipped.
                if (master == null)
                {
                    // there must have been some error with the database, but there should always be a parent product if there is a variation
                    continue;
                }
  
                MyRestAPI newObj = new MyRestAPI(URL, CK, CS);
                WCObject new2 = new WCObject(newObj.GetRestAPI());
                
               
                    
                //get master product price and the variation prices
                List<Variation> variations = await new2.Product.Variations.GetAll(master.id).ConfigureAwait(true);
                
                //Match it with the parentproduct in the database using 'Master_SKU'
                
                    //make a comparer for differences between the site product and database product
                    string command3 = $"SELECT * FROM XYZKeyFile1 WHERE Master_SKU = @MasterSku";
                    SqlConnection myConnection3 = new SqlConnection("Server=tcp:db-server.example,1433;Initial Catalog=SQL_Store;Persist Security Info=False;User ID=<db-user>;Password=<db-password>;MultipleActiveResultSets=True;Encrypt=True;TrustServerCertificate=False;Connection Timeout=30;");
                    myConnection3.Open();
                    SqlCommand myCommand3 = new SqlCommand(command3, myConnection3);
                    // A null parameter value counts as not supplied in ADO.NET, so a missing
                    // parent SKU is replaced before the query runs.
                    myCommand3.Parameters.AddWithValue("@MasterSku", master.sku ?? "");
                    SqlDataReader rdr3 = myCommand3.ExecuteReader();
                    List<string> db_variation_skus = new List<string>();
                    while (rdr3.Read())
                    {
                        db_variation_skus.Add((string)rdr3["sku"]);
                    }
                    foreach (Variation variation in variations)
                    {
                        Product capy;
                        capy = await new2.Product.Get(variation.id).ConfigureAwait(true);

                        // The variation's own SKU is kept as the first option of an attribute
                        // named "SKU". Without one, sku is null and matches no row.
                        string sku = (from n in capy.attributes where n.name == "SKU" select n.options[0]).FirstOrDefault();
                        

                    // Shop variations whose SKU is not among this parent's rows are deleted.
                    // Matched SKUs are removed from the list, so it ends up holding only the rows
                    // still missing from the shop.
                    if (!(db_variation_skus.Contains(sku)))
                    {
                        db_variation_skus.Remove(sku);
                        await new2.Product.Variations.Delete(variation.id, master.id);
                    }
                    else
                    {
                        db_variation_skus.Remove(sku);
                    }
                }
                    //if its in the database list but not on the site list, add it
                    foreach (string vSKU in db_variation_skus)
                    {
                        SqlConnection myConnection4 = new SqlConnection("Server=tcp:db-server.example,1433;Initial Catalog=SQL_Store;Persist Security Info=False;User ID=<db-user>;Password=<db-password>;MultipleActiveResultSets=True;Encrypt=True;TrustServerCertificate=False;Connection Timeout=30;");
                        myConnection4.Open();
                        string command4 = $"SELECT * FROM XYZKeyFile1 WHERE sku = @Sku";
                        SqlCommand myCommand4 = new SqlCommand(command4, myConnection4);
                        myCommand4.Parameters.AddWithValue("@Sku", vSKU);
                        var rdr4 = myCommand4.ExecuteReader();
                        // The result of Read() is not checked. The SKU came from this same table,
                        // so a matching row is expected.
                        rdr4.Read();
                        Variation currentProduct = new Variation();
                        // New variations start with managed stock at zero.
                        currentProduct.manage_stock = true;
                        currentProduct.stock_quantity = 0;

                        var attributes = new List<ProductAttributeLine>();
                        ProductAttributeLine att = new ProductAttributeLine();
                        // This attribute has the shape read back above, so the next run recognises
                        // the variation and does not delete or add it again.
                        att.name = "SKU";
                        att.visible = true;
                        att.variation = true;
                        att.options = new List<string> { vSKU };
                        attributes.Add(att);

                        currentProduct.attributes = attributes;
                        currentProduct.image = new ProductImage() { src = (string)rdr4["image"] };
                        currentProduct.price = (string)rdr4["price"];
                        currentProduct.regular_price = (string)rdr4["Regular Price"];

                        Dimensions d = new Dimensions()
                        {
                            length = (string)rdr4["length"],
                            height = (string)rdr4["height"],
                            width = (string)rdr4["width"]
                        };
                        currentProduct.dimensions = d;
                        rdr4.Close();
                        myConnection4.Close();
                        await new2.Product.Variations.Add(currentProduct, master.id);
                        }

                    myConnection3.Close();
            }
        }
    }
}
