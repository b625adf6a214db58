/*
 * Carries one set-meal line as JSON: its id, name, count and whole-number price, plus the
 * component dishes listed under "subItems" as DishSuitItemModel entries.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace EVMETOR.Food.Mobile.Middleware.Models
{
    public class SuitDetail
    {
        [JsonProperty("id")]
        public string ID { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("count")]
        public int Count { get; set; }

        [JsonProperty("price")]
        public int Price { get; set; }

        [JsonProperty("subItems")]
        public List<DishSuitItemModel> SubItems { get; set; }
    }
}
