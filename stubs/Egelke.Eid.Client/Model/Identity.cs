// Stands in for the Egelke.Eid.Client package, which no registry here serves: the card's identity file, decoded.
namespace Egelke.Eid.Client.Model;

public enum Gender
{
    Male,
    Female
}

public class Identity
{
    public string? CardNr { get; init; }

    public string? NationalNr { get; init; }

    public string? Surname { get; init; }

    public string? FirstNames { get; init; }

    public string? Nationality { get; init; }

    public DateTime DateOfBirth { get; init; }

    public Gender Gender { get; init; }
}
