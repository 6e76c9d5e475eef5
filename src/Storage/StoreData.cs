/*
 * The shapes of the plugin's local store: purchases waiting in the stash, the deliveries this
 * server has taken in, and the timed permission groups it has granted. LocalStore keeps them in
 * one JSON file.
 */
using System;
using System.Collections.Generic;
using dorraTro.Api;

namespace dorraTro.Storage
{
    /// <summary>Everything the local store holds.</summary>
    public sealed class StoreData
    {
        /// <summary>In the order the purchases came in; /store numbers them in this order.</summary>
        public List<StashEntry> Stash { get; set; } = new List<StashEntry>();
        public List<ReceivedDelivery> Received { get; set; } = new List<ReceivedDelivery>();
        public List<GroupGrant> Groups { get; set; } = new List<GroupGrant>();
    }

    /// <summary>A purchase that waits for its buyer to claim it.</summary>
    public sealed class StashEntry
    {
        public string DeliveryId { get; set; }
        public string OrderId { get; set; }
        public string PlayerId { get; set; }
        public string ProductId { get; set; }
        public string ProductName { get; set; }
        /// <summary>Null when the product has no variants.</summary>
        public string VariantLabel { get; set; }
        public int Quantity { get; set; }
        public List<string> Commands { get; set; } = new List<string>();
        public List<DeliveryReward> Rewards { get; set; } = new List<DeliveryReward>();
        public DateTime StashedAt { get; set; }

        /// <summary>The stash entry for a claimed delivery; product and variant may be missing.</summary>
        public static StashEntry FromDelivery(Delivery delivery, DateTime now)
        {
            return new StashEntry
            {
                DeliveryId = delivery.Id,
                OrderId = delivery.OrderId,
                PlayerId = delivery.Player,
                ProductId = delivery.Product?.Id,
                ProductName = delivery.Product?.Name,
                VariantLabel = delivery.Variant?.Label,
                Quantity = delivery.Quantity,
                Commands = delivery.Commands ?? new List<string>(),
                Rewards = delivery.Rewards ?? new List<DeliveryReward>(),
                StashedAt = now
            };
        }
    }

    /// <summary>A delivery this server has taken in, so that a repeated offer is only confirmed.</summary>
    public sealed class ReceivedDelivery
    {
        public string Id { get; set; }
        public DateTime ReceivedAt { get; set; }
    }

    /// <summary>A permission group that a player has until ExpiresAt.</summary>
    public sealed class GroupGrant
    {
        public string PlayerId { get; set; }
        public string GroupId { get; set; }
        public DateTime ExpiresAt { get; set; }
    }
}
