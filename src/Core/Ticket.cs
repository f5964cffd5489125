/*
 * JSON and SQLite shape of a ticket keyed by Uid, plus the page wrapper returned when tickets are
 * pulled. The date setters tag incoming values as UTC without shifting them. Product, Subproduct
 * and ProvidedMembership are neither stored nor serialized, so they must be filled in separately.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using SQLite;

namespace Prirenix.Core
{
  public class Ticket
  {
    [PrimaryKey, JsonProperty("uid")]
    public string Uid { get; set; }

    [JsonProperty("code")]
    public string Code { get; set; }

    [JsonProperty("is_valid")]
    public bool IsValid { get; set; }

    [JsonProperty("event_uid")]
    public string EventUid { get; set; }

    [JsonProperty("product_uid")]
    public string ProductUid { get; set; }

    [JsonProperty("subproduct_uid")]
    public string SubproductUid { get; set; }

    [JsonProperty("provided_membership_uid")]
    public string ProvidedMembershipUid { get; set; }

    [JsonProperty("sequence")]
    public long Sequence { get; set; }

    DateTime updatedAt;
    [JsonProperty("updated_at")]
    public DateTime UpdatedAt
    {
      get { return updatedAt; }
      // SpecifyKind only relabels the value. A value of 10:00 arriving as Local stays 10:00 but
      // becomes UTC, with no offset applied.
      set { updatedAt = DateTime.SpecifyKind(value, DateTimeKind.Utc); }
    }

    [JsonProperty("order_id")]
    public int OrderId { get; set; }

    [JsonProperty("order_status")]
    public string OrderStatus { get; set; }

    DateTime? scannableUntil;
    [JsonProperty("scannable_until")]
    public DateTime? ScannableUntil
    {
      get { return scannableUntil; }
      // Null stays null; any other value gets the same UTC relabel as UpdatedAt.
      set { scannableUntil = value.HasValue ? DateTime.SpecifyKind(value.Value, DateTimeKind.Utc) : value; }
    }

    [JsonProperty("status")]
    public string Status { get; set; }

    [JsonProperty("consumer_name")]
    public string ConsumerName { get; set; }

    [JsonProperty("consumer_gender")]
    public string ConsumerGender { get; set; }

    [JsonProperty("consumer_email")]
    public string ConsumerEmail { get; set; }

    /// <summary>
    /// Unlike UpdatedAt and ScannableUntil, this date gets no UTC relabel.
    /// </summary>
    [JsonProperty("consumer_date_of_birth")]
    public DateTime? ConsumerDateOfBirth { get; set; }

    [JsonProperty("target_ticket_uid")]
    public string TargetTicketUid { get; set; }

    [JsonProperty("original_ticket_uid")]
    public string OriginalTicketUid { get; set; }

    [JsonProperty("transfer_type")]
    public string TransferType { get; set; }

    [Ignore, JsonIgnore]
    public Product Product { get; set; }

    [Ignore, JsonIgnore]
    public Subproduct Subproduct { get; set; }

    [Ignore, JsonIgnore]
    public Membership ProvidedMembership { get; set; }
  }

  public class TicketResponse
  {
    public int Limit { get; set; }

    [JsonProperty("items")]
    public List<Ticket> Tickets { get; set; }

    [JsonIgnore]
    public bool HasMoreItems
    {
      get
      {
        // A page holding exactly Limit items is treated as possibly followed by more. With a limit
        // of 100, a page of 100 triggers another pull, and a page of 99 ends paging.
        return Tickets.Count == Limit;
      }
    }
  }
}
