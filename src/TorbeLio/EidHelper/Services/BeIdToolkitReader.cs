/*
 * Reads the first Belgian eID card found through the Egelke client. It maps identity and address
 * data into an EidReadResult and splits the street line into a street and a house number. The
 * Readers object that owns the card is kept until the end so card and readers can be released in
 * finally.
 */
using Egelke.Eid.Client;
using Egelke.Eid.Client.Model;
using TorbeLio.EidHelper.Models;
using System.Text.RegularExpressions;

namespace TorbeLio.EidHelper.Services;

public class BeIdToolkitReader : IBeIdReader
{
    /// <summary>
    /// Group 1 lazily takes the street, and optional group 2 takes a digit-led number with an
    /// optional bus suffix. For example, "Kerkstraat 12 bus 3" gives "Kerkstraat" and "12 bus 3",
    /// while "Kerkstraat" gives an empty number.
    /// </summary>
    private static readonly Regex HouseNumberRegex = new(
        @"^(.*?)(?:\s+(\d\S*(?:\s+(?:bus|bte|boîte|b)\.?\s*\S+)?))?$",
        RegexOptions.Compiled
    );

    /// <summary>
    /// Runs synchronously and wraps the result in a completed task.
    /// </summary>
    public Task<EidReadResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        Readers? readers = null;
        EidCard? card = null;

        try
        {
            (readers, card) = GetFirstAvailableEidCard();

            if (card is null)
            {
                throw new InvalidOperationException("No Belgian eID card was found in the connected readers.");
            }

            card.Open();

            var identity = card.Identity;
            var address = card.Address;

            var firstName = identity?.FirstNames?.Trim() ?? string.Empty;
            var lastName = identity?.Surname?.Trim() ?? string.Empty;
            var gender = NormalizeGender(identity?.Gender.ToString());

            var fullAddress = address?.StreetAndNumber?.Trim() ?? string.Empty;
            var (street, houseNumber) = SplitStreetAndHouseNumber(fullAddress);

            var result = new EidReadResult
            {
                FirstName = firstName,
                LastName = lastName,
                FullName = string.Join(" ", new[] { firstName, lastName }.Where(x => !string.IsNullOrWhiteSpace(x))),
                Gender = gender,
                Salutation = gender == "Male" ? "Dhr." : gender == "Female" ? "Mevr." : null,
                NationalNumber = identity?.NationalNr,
                DateOfBirth = identity?.DateOfBirth == null
                    ? null
                    : identity.DateOfBirth.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                Nationality = identity?.Nationality,
                Country = "België",
                AddressStreet = street,
                HouseNumber = houseNumber,
                ZipCode = address?.Zip,
                Municipality = address?.Municipality,
                CardNumber = identity?.CardNr,
                PictureBase64 = card.Picture is { Length: > 0 }
                    ? Convert.ToBase64String(card.Picture)
                    : null
            };

            return Task.FromResult(result);
        }
        finally
        {
            // Runs on both success and exception, so the card and reader handles are released even
            // when reading fails.
            card?.Close();
            card?.Dispose();
            readers?.Dispose();
        }
    }

    private static (Readers? readers, EidCard? card) GetFirstAvailableEidCard()
    {
        // The User scope is tried before the System scope. A Readers object holding no eID card is
        // disposed before the next scope is tried.
        foreach (var scope in new[] { ReaderScope.User, ReaderScope.System })
        {
            var currentReaders = new Readers(scope);
            var currentCard = currentReaders
                .ListCards()
                .OfType<EidCard>()
                .FirstOrDefault();

            if (currentCard is not null)
            {
                // Ownership of the Readers passes to the caller, which disposes it after using the
                // card.
                return (currentReaders, currentCard);
            }

            currentReaders.Dispose();
        }

        return (null, null);
    }

    private static string? NormalizeGender(string? gender)
    {
        // The enum name is compared without regard to case against English and Dutch spellings,
        // and anything else maps to null.
        var normalized = gender?.Trim().ToLowerInvariant();

        return normalized switch
        {
            "male" or "man" or "mannelijk" or "m" => "Male",
            "female" or "vrouw" or "vrouwelijk" or "f" => "Female",
            _ => null
        };
    }

    private static (string street, string houseNumber) SplitStreetAndHouseNumber(string streetAndNumber)
    {
        if (string.IsNullOrWhiteSpace(streetAndNumber))
        {
            return (string.Empty, string.Empty);
        }

        var match = HouseNumberRegex.Match(streetAndNumber.Trim());

        if (!match.Success)
        {
            return (streetAndNumber.Trim(), string.Empty);
        }

        var street = (match.Groups[1].Value ?? string.Empty).Trim();
        var houseNumber = (match.Groups[2].Value ?? string.Empty).Trim();

        return (street, houseNumber);
    }
}
