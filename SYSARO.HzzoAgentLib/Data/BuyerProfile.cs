/*
 * Immutable buyer record that System.Text.Json builds through the marked constructor, because
 * every property is get-only and has no setter to fill. Constructor parameters are matched to
 * properties by name.
 */
using System.Text.Json.Serialization;

namespace SYSARO.HzzoAgentLib.Data;

public class BuyerProfile
{
    /// <summary>
    /// JsonRequired makes deserialization fail when any of these eight members is absent from the
    /// JSON. SellerContact is the only optional member and stays null when absent.
    /// </summary>
    [JsonRequired] public PayerCode PayerCode { get; }
    [JsonRequired] public string Oib { get; }
    [JsonRequired] public string BuyerName { get; }
    [JsonRequired] public string StreetName { get; }
    [JsonRequired] public string HouseNumber { get; }
    [JsonRequired] public string City { get; }
    [JsonRequired] public string PostCode { get; }
    [JsonRequired] public string CountryCode { get; }
    public InvoicePartyContact? SellerContact { get; }



    [JsonConstructor]
    public BuyerProfile(PayerCode payerCode, string oib, string buyerName, string streetName, string houseNumber,
        string city, string postCode, string countryCode, InvoicePartyContact? sellerContact = null)
    {
        PayerCode = payerCode;
        Oib = oib;
        BuyerName = buyerName;
        HouseNumber = houseNumber;
        StreetName = streetName;
        City = city;
        PostCode = postCode;
        CountryCode = countryCode;
        SellerContact = sellerContact;
    }
}
