// Stands in for the Egelke.Eid.Client package, which no registry here serves: the card's address file, decoded.
namespace Egelke.Eid.Client.Model;

public class Address
{
    public string? StreetAndNumber { get; init; }

    public string? Zip { get; init; }

    public string? Municipality { get; init; }
}
