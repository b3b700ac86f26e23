// Stand-in for the game's backend: the shop (articles from the file named by --shop, none otherwise), purchases decided from the wallet, real money refused.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace SolvedexBackend
{
    public sealed partial class Backend
    {
        /// <summary>The shop's articles: a JSON array of {id, price, currency (soft|premium), kind, category, title} read from --shop.</summary>
        private JArray shop;

        private JArray Shop
        {
            get
            {
                if (shop != null) return shop;
                string file = Option("shop");
                shop = file != null ? JArray.Parse(File.ReadAllText(file)) : new JArray();
                return shop;
            }
        }

        [Routes]
        private void EconomyRoutes()
        {
            // The rotation is the whole shop: the shelves and the collection read the same articles.
            foreach (string route in new[] { "/shop", "/shop/rotation" })
                On("GET", route, Access.Account, call => Reply.Ok(new { items = Shop.Select(i => Article(call.Account, (JObject)i)) }));
            On("GET", "/catalog", Access.Public, call => Reply.Ok(new { credit_packs = new object[0], token_products = new object[0] }));
            On("GET", "/me/starter-offer/eligibility", Access.Account, call => Reply.Ok(new { eligible = false }));

            On("POST", "/shop/purchases", Access.Account, call => Purchase(call, call.Str("item_id"), call.Int("expected_price")));
            On("POST", "/shop/purchase", Access.Account, call => Purchase(call, call.Str("cosmetic_id"), null));
            On("POST", "/shop/token-purchases", Access.Account, call => Reply.Error(404, "token_product_unknown"));

            // Real money is never taken here: every payment route answers payments_disabled (real_money is off).
            foreach (var (method, path) in new[] { ("GET", "/payments/offers"), ("POST", "/payments/orders"), ("GET", "/payments/orders/{id}"),
                         ("GET", "/me/payments/orders"), ("GET", "/me/payments/documents"), ("GET", "/me/payments/documents/{id}") })
                On(method, path, Access.Account, call => Reply.Error(403, "payments_disabled"));
        }

        private static object Article(Account a, JObject item) => new
        {
            id = (string)item["id"], price = (int)item["price"], currency = (string)item["currency"] ?? "soft", kind = (string)item["kind"] ?? "cosmetic",
            category = (string)item["category"] ?? "", title = (string)item["title"] ?? (string)item["id"],
            purchasable = !a.Owned.ContainsKey((string)item["id"]),
        };

        private Reply Purchase(Call call, string id, int? expectedPrice)
        {
            Account a = call.Account;
            JObject item = Shop.OfType<JObject>().FirstOrDefault(i => (string)i["id"] == id);
            if (string.IsNullOrEmpty(id) || item == null) return Reply.Error(404, "item_not_in_shop");
            if (a.Owned.ContainsKey(id)) return Reply.Error(409, "already_owned");
            int price = (int)item["price"];
            if (expectedPrice != null && expectedPrice.Value != price) return Reply.Error(409, "price_changed");
            bool premium = (string)item["currency"] == "premium";
            if ((premium ? a.Premium : a.Soft) < price) return Reply.Error(402, "insufficient_funds");
            if (premium) a.Premium -= price; else a.Soft -= price;
            a.Owned[id] = DateTime.UtcNow;
            return Reply.Ok(new { purchase_id = "pur_" + Hex(32), delivered = new[] { id }, replayed = false, refunded = false, balances = Wallet(a)["balances"] });
        }
    }
}
