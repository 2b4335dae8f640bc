/*
 * Copies brand and sub-category data from SQL Server into the shop's product attributes and
 * attribute terms through the WooCommerce REST API. One method keeps a single Brand attribute and
 * adds each STOCK_BRAND description as a term of it. The other creates an attribute per
 * STOCK_SUB_CATEGORY description, then adds the rows of STOCK_SUB_CATEGORY_DESCRIPTIONS as terms
 * of their sub-category's attribute. In both, attributes are ensured first and the attribute list
 * is read again, because a term can only be added under a known attribute id. Both assign the
 * class-level sql string, report progress to label5 and OutToLog, and log a failed add instead of
 * stopping.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;
using System.Data.SqlClient;
using System.Security.Cryptography;
using WooCommerceNET;
using WooCommerceNET.WooCommerce.v2;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Woocommerce_TelreVan
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Runs row by row: for each brand it ensures the Brand attribute exists, reloads the
        /// attribute list to get that attribute's id, then adds the brand as a term with the
        /// query's slug.
        /// </summary>
        private async System.Threading.Tasks.Task AddUpdateBrands(String URL, String CK, String CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber = 1;

            SqlConnection SqlConn = SqlConnect();

            // The slug turns each run of spaces into one hyphen and lowercases it: "Acme  Red Co"
            // becomes "Acme<><>Red<>Co", then "Acme<>Red<>Co", then "Acme Red Co", and finally
            // "acme-red-co". The term itself keeps the raw description.
            sql = @"select DESCRIPTION term, lower(replace(replace(replace(replace(isnull(Description, 'None'),' ','<>'),'><',''),'<>',' '), ' ', '-')) slug,
                     'Brand' as parent from STOCK_BRAND
                    where DESCRIPTION not in ('ALL','None')";

            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            {
                using (SqlDataReader rdr = cmd.ExecuteReader())
                {
                    List<ProductAttribute> brandattributes = new List<ProductAttribute>();
                    var page = pageNumber.ToString();
                    // The first page is read, on which the shop lists every attribute whatever
                    // the page size.
                    List<ProductAttribute> getBrandAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>()
                        { { "page", page }, { "per_page", "50" } });

                    while (rdr.Read())
                    {
                        // Every row builds the same Brand attribute, so the existence check below
                        // is repeated for each brand and only the first row can add it.
                        var brand = new ProductAttribute
                        {
                            name = "Brand",
                            type = "select",
                            order_by = "menu_order",
                        };

                        // The match is on the exact, case-sensitive name "Brand".
                        if (!getBrandAttributes.Exists(c => c.name == brand.name))
                        {
                            try
                            {
                                await wc.Attribute.Add(brand);
                                label5.Text = "Progress: Adding Brand attribute...";
                                OutToLog("Adding Brand attribute...");
                            }
                            catch (Exception ex)
                            {
                                OutToLog(ex.Message.ToString());
                            }
                        }
                        pageNumber = 1;
                        page = pageNumber.ToString();
                        brandattributes.Clear();
                        // The list is read again on every row so that the id of a Brand attribute
                        // added in this same iteration is found below.
                        getBrandAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>()
                        { { "page", page }, { "per_page", "50" } });

                        // The query always returns "Brand" as parent, so every term goes under
                        // that attribute's id. With no Brand attribute (its add failed above) the
                        // term is skipped.
                        int? parentid = getBrandAttributes.Find(c => c.name == (string)rdr["parent"])?.id;
                        if (parentid == null)
                            continue;

                        ProductAttributeTerm brandAttributeTerm = new ProductAttributeTerm
                        {
                            name = (string)rdr["term"],
                            slug = (string)rdr["slug"],
                        };

                        try
                        {
                            await wc.Attribute.Terms.Add(brandAttributeTerm, parentid.Value);
                            label5.Text = "Progress: Adding attribute term " + parentid + " " + (string)rdr["term"];
                        }
                        catch (Exception ex)
                        {
                            // Any failure of the add, not only a duplicate term, is shown as
                            // "already exists"; the message is logged and the loop moves on to the
                            // next brand.
                            label5.Text = "Progress: Attribute term " + parentid + " " + (string)rdr["term"] + " already exists";
                            OutToLog("Error: " + ex.Message.ToString());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Runs in two passes over the database: first one attribute per sub-category, then, after
        /// reloading the attribute list, one term per sub-category description under its parent
        /// attribute.
        /// </summary>
        private async System.Threading.Tasks.Task AddUpdateAttributes(String URL, String CK, String CS)
        {
            MyRestAPI rest = new MyRestAPI(URL, CK, CS, AuthorizedHeader);
            WCObject wc = new WCObject(rest);
            int pageNumber = 1;
            SqlConnection SqlConn = SqlConnect();
            SqlConnection SqlConn1 = SqlConnect();

            sql = @"select lower(replace(replace(replace(replace(Description,' ','<>'),'><',''),'<>',' '), ' ', '-')) attribute_name,  DESCRIPTION attribute_label from STOCK_SUB_CATEGORY";

            using (SqlCommand cmd = new SqlCommand(sql, SqlConn))
            {
                // This reader is not in a using block and is closed explicitly further down, which
                // has to happen before the second command runs on the same connection, as a
                // connection can hold only one open reader by default.
                SqlDataReader rdr = cmd.ExecuteReader();
                List<ProductAttribute> productattributes = new List<ProductAttribute>();
                var page = pageNumber.ToString();
                List<ProductAttribute> getAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>()
                    { { "page", page }, { "per_page", "50" } });

                while (rdr.Read())
                {
                    // The attribute is named by the raw description label; only that column is
                    // read from the row.
                    var attribute = new ProductAttribute
                    {
                        name = (string)rdr["attribute_label"],
                        type = "select",
                        order_by = "menu_order",  //menu_order,name,name_num or id
                    };

                    // An attribute whose exact name is already in the shop is logged and left as
                    // it is, with none of its fields changed.
                    if (!getAttributes.Exists(c => c.name == attribute.name))
                    {
                        try
                        {
                            await wc.Attribute.Add(attribute);
                            OutToLog("Adding product attribute (" + attribute.name + ")...");
                            label5.Text = "Progress: Adding product attribute (" + attribute.name + ")...";
                        }
                        catch (Exception ex)
                        {
                            OutToLog("Error: " + ex.Message.ToString());
                            label5.Text = "Progress: Updating product attribute (" + attribute.name + ")...";
                        }
                    }
                    else
                    {
                        OutToLog("Attributes (" + attribute.name + ") already exists...");
                        label5.Text = "Progress: Product attribute (" + attribute.name + ") already exits...";
                    }
                }
                // Closing here releases the connection for the term query below.
                rdr.Close();

                pageNumber = 1;
                page = pageNumber.ToString();
                productattributes.Clear();
                // Reloaded after the adds, so attributes created in the first pass now have ids
                // for their terms.
                getAttributes = await wc.Attribute.GetAll(new Dictionary<string, string>()
                    { { "page", page }, { "per_page", "50" } });

                // The inner join pairs each description with its sub-category, so a sub-category
                // with no descriptions gets no terms, and the parent column holds the label used
                // as the attribute name in the first pass.
                sql = @"select b.DESCRIPTION term, a.DESCRIPTION as parent
                            from STOCK_SUB_CATEGORY a, STOCK_SUB_CATEGORY_DESCRIPTIONS b
                            WHERE a.ROWID = b.SUB_CATEGORY_ID";

                using (SqlCommand cmd1 = new SqlCommand(sql, SqlConn))
                {
                    using (SqlDataReader rdr1 = cmd1.ExecuteReader())
                    {
                        while (rdr1.Read())
                        {
                            // The parent is matched by exact name against the attributes, which
                            // the shop lists in full on the first page. A term whose attribute is
                            // not in the shop (its add failed above) is skipped.
                            int? parentid = getAttributes.Find(c => c.name == (string)rdr1["parent"])?.id;
                            if (parentid == null)
                                continue;

                            // Only the name is set here; unlike the brand terms, no slug is sent.
                            ProductAttributeTerm productAttributeTerm = new ProductAttributeTerm
                            {
                                name = (string)rdr1["term"],
                            };

                            try
                            {
                                await wc.Attribute.Terms.Add(productAttributeTerm, parentid.Value);
                                label5.Text = "Progress: Adding attribute term " + parentid + " " + (string)rdr1["term"];
                            }
                            catch (Exception ex)
                            {
                                // A failed add, such as a term that already exists, is logged and
                                // the loop continues with the next row.
                                OutToLog("Error: " + ex.Message.ToString());
                                label5.Text = "Progress: Updating product attribute (" + productAttributeTerm.name + ")...";
                            }
                        }
                    }
                }
            }
        }
    }
}
