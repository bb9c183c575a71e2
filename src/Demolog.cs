/*
 * Shape of the stored demo-licence record read by System.Text.Json; a missing LastValidated
 * deserialises to null.
 */
using System;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Text.Json.Serialization;

public class Demolog
{
    [JsonPropertyName("status")]
    public string Status { get; set; }  // "success" / "expired"

    [JsonPropertyName("message")]
    public string Message { get; set; }

    [JsonPropertyName("LastValidated")]
    public DateTime? LastValidated { get; set; }
}
