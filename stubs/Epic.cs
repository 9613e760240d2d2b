// Stand-in for the Epic Online Services SDK types the game's lobby wrapper exposes: ProductUserId and lobby attribute visibility.
using System;

namespace Epic.OnlineServices
{
    /// <summary>An EOS product user id; two ids with the same text are the same user.</summary>
    public sealed class ProductUserId : IEquatable<ProductUserId>
    {
        readonly string id;
        ProductUserId(string id) => this.id = id;
        public static ProductUserId FromString(string productUserIdString)
            => string.IsNullOrEmpty(productUserIdString) ? null : new ProductUserId(productUserIdString);
        public bool IsValid() => !string.IsNullOrEmpty(id);
        public override string ToString() => id;
        public bool Equals(ProductUserId other) => !(other is null) && other.id == id;
        public override bool Equals(object obj) => Equals(obj as ProductUserId);
        public override int GetHashCode() => id.GetHashCode();
        public static bool operator ==(ProductUserId a, ProductUserId b) => a is null ? b is null : a.Equals(b);
        public static bool operator !=(ProductUserId a, ProductUserId b) => !(a == b);
    }
}

namespace Epic.OnlineServices.Lobby
{
    public enum LobbyAttributeVisibility { Public = 0, Private = 1 }
}
