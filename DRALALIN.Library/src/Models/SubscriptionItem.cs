/*
 * Holds one topic with its QoS level; the topic defaults to empty.
 */
#nullable enable
using System.Text.Json.Serialization;

namespace DRALALIN.Models;

public sealed class SubscriptionItem
{
    public string Topic { get; set; } = "";
    public int Qos { get; set; }
}
