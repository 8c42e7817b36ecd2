// PLACEHOLDER for issue 6 (database): delete this file once RadioDatabase exists.
namespace FenvaBex.Data { public class RadioDatabase { public RadioDatabase(string p){} public System.Collections.Generic.List<FenvaBex.Models.CartItem> GetCartItems() => new System.Collections.Generic.List<FenvaBex.Models.CartItem>(); } }
