// Stand-in for the WooCommerceNET client library (not served by NuGet here): the v2 objects and
// the calls the program makes on them. Only the members the program uses.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using WooCommerceNET.Base;

namespace WooCommerceNET.WooCommerce.v2
{
    /// <summary>
    /// Builds typed wrappers for products, their variations, categories, attributes with their
    /// terms, and orders, all sharing one RestAPI; nested resources put the parent id into the
    /// path. Unlike WooCommerceNET's wrappers, these offer no delete or batch calls.
    /// </summary>
    public class WCObject
    {
        public WCObject(RestAPI api)
        {
            Product = new WCProductItem(api);
            Category = new WCItem<ProductCategory>(api, "products/categories");
            Attribute = new WCAttributeItem(api);
            Order = new WCItem<Order>(api, "orders");
        }

        public WCProductItem Product { get; }
        public WCItem<ProductCategory> Category { get; }
        public WCAttributeItem Attribute { get; }
        public WCItem<Order> Order { get; }

        public class WCProductItem : WCItem<Product>
        {
            public WCProductItem(RestAPI api) : base(api, "products")
            {
                Variations = new WCVariationItem(api);
            }

            public WCVariationItem Variations { get; }
        }

        /// <summary>
        /// Variations live under their product: products/{parent}/variations.
        /// </summary>
        public class WCVariationItem
        {
            private readonly RestAPI api;

            public WCVariationItem(RestAPI api)
            {
                this.api = api;
            }

            public Task<List<Variation>> GetAll(object parentId, Dictionary<string, string> parms = null) =>
                api.Send<List<Variation>>("products/" + parentId + "/variations", "GET", null, parms);

            public Task<Variation> Add(Variation item, int parentId, Dictionary<string, string> parms = null) =>
                api.Send<Variation>("products/" + parentId + "/variations", "POST", item, parms);

            public Task<Variation> Update(int id, Variation item, int parentId, Dictionary<string, string> parms = null) =>
                api.Send<Variation>("products/" + parentId + "/variations/" + id, "PUT", item, parms);
        }

        public class WCAttributeItem : WCItem<ProductAttribute>
        {
            public WCAttributeItem(RestAPI api) : base(api, "products/attributes")
            {
                Terms = new WCTermItem(api);
            }

            public WCTermItem Terms { get; }
        }

        /// <summary>
        /// Terms live under their attribute: products/attributes/{attribute}/terms.
        /// </summary>
        public class WCTermItem
        {
            private readonly RestAPI api;

            public WCTermItem(RestAPI api)
            {
                this.api = api;
            }

            public Task<ProductAttributeTerm> Add(ProductAttributeTerm item, int attributeId, Dictionary<string, string> parms = null) =>
                api.Send<ProductAttributeTerm>("products/attributes/" + attributeId + "/terms", "POST", item, parms);
        }
    }

    public class Product
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public string type { get; set; }
        public string status { get; set; }
        public string description { get; set; }
        public string short_description { get; set; }
        public string sku { get; set; }
        public decimal? price { get; set; }
        public decimal? regular_price { get; set; }
        public decimal? sale_price { get; set; }
        public bool? on_sale { get; set; }
        public DateTime? date_created { get; set; }
        public DateTime? date_created_gmt { get; set; }
        public DateTime? date_modified { get; set; }
        public DateTime? date_modified_gmt { get; set; }
        public string external_url { get; set; }
        public bool? manage_stock { get; set; }
        public int? stock_quantity { get; set; }
        public bool? in_stock { get; set; }
        public decimal? weight { get; set; }
        public ProductDimension dimensions { get; set; }
        public int? parent_id { get; set; }
        public List<ProductCategoryLine> categories { get; set; }
        public List<ProductImage> images { get; set; }
        public List<ProductAttributeLine> attributes { get; set; }
    }

    public class ProductDimension
    {
        public string length { get; set; }
        public string width { get; set; }
        public string height { get; set; }
    }

    public class ProductCategoryLine
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
    }

    public class ProductImage
    {
        public int? id { get; set; }
        public DateTime? date_created { get; set; }
        public DateTime? date_created_gmt { get; set; }
        public DateTime? date_modified { get; set; }
        public DateTime? date_modified_gmt { get; set; }
        public string src { get; set; }
        public string name { get; set; }
        public string alt { get; set; }
        public int? position { get; set; }
    }

    public class ProductAttributeLine
    {
        public int? id { get; set; }
        public string name { get; set; }
        public int? position { get; set; }
        public bool? visible { get; set; }
        public bool? variation { get; set; }
        public List<string> options { get; set; }
    }

    public class Variation
    {
        public int? id { get; set; }
        public string description { get; set; }
        public string sku { get; set; }
        public decimal? price { get; set; }
        public decimal? regular_price { get; set; }
        public decimal? sale_price { get; set; }
        public bool? on_sale { get; set; }
        public bool? visible { get; set; }
        public DateTime? date_modified { get; set; }
        public bool? manage_stock { get; set; }
        public int? stock_quantity { get; set; }
        public bool? in_stock { get; set; }
        public decimal? weight { get; set; }
        public VariationDimension dimensions { get; set; }
        public VariationImage image { get; set; }
        public List<VariationAttribute> attributes { get; set; }
    }

    public class VariationDimension : ProductDimension
    {
    }

    public class VariationImage : ProductImage
    {
    }

    public class VariationAttribute
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string option { get; set; }
    }

    public class ProductCategory
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public int? parent { get; set; }
        public string description { get; set; }
        public string display { get; set; }
    }

    public class ProductAttribute
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
        public string type { get; set; }
        public string order_by { get; set; }
    }

    public class ProductAttributeTerm
    {
        public int? id { get; set; }
        public string name { get; set; }
        public string slug { get; set; }
    }

    public class Order
    {
        public int? id { get; set; }
        public int? parent_id { get; set; }
        public string number { get; set; }
        public string order_key { get; set; }
        public string created_via { get; set; }
        public string status { get; set; }
        public DateTime? date_created { get; set; }
        public DateTime? date_modified_gmt { get; set; }
        public decimal? discount_total { get; set; }
        public decimal? discount_tax { get; set; }
        public decimal? shipping_total { get; set; }
        public decimal? shipping_tax { get; set; }
        public decimal? cart_tax { get; set; }
        public decimal? total { get; set; }
        public decimal? total_tax { get; set; }
        public bool? prices_include_tax { get; set; }
        public int? customer_id { get; set; }
        public string customer_note { get; set; }
        public OrderBilling billing { get; set; }
        public List<OrderLineItem> line_items { get; set; }
        public List<OrderShippingLine> shipping_lines { get; set; }
    }

    public class OrderBilling
    {
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string company { get; set; }
        public string address_1 { get; set; }
        public string address_2 { get; set; }
        public string city { get; set; }
        public string state { get; set; }
        public string postcode { get; set; }
        public string email { get; set; }
        public string phone { get; set; }
    }

    public class OrderLineItem
    {
        public int? id { get; set; }
        public string name { get; set; }
        public int? product_id { get; set; }
        public int? variation_id { get; set; }
        public decimal? quantity { get; set; }
        public decimal? subtotal { get; set; }
        public decimal? subtotal_tax { get; set; }
        public decimal? total { get; set; }
        public decimal? total_tax { get; set; }
        public string sku { get; set; }
        public decimal? price { get; set; }
    }

    public class OrderShippingLine
    {
        public int? id { get; set; }
        public string method_title { get; set; }
        public string method_id { get; set; }
        public decimal? total { get; set; }
        public decimal? total_tax { get; set; }
    }

    public class OrderNote
    {
        public int? id { get; set; }
        public string note { get; set; }
        public DateTime? date_created { get; set; }
        public bool? customer_note { get; set; }
    }
}
