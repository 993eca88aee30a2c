/*
 * Implements IBeIdReader with fixed sample data, so callers can be exercised without a card
 * reader. Program registers BeIdToolkitReader, not this class.
 */
using TorbeLio.EidHelper.Models;

namespace TorbeLio.EidHelper.Services;

public class MockBeIdReader : IBeIdReader
{
    public Task<EidReadResult> ReadAsync(CancellationToken cancellationToken = default)
    {
        // Country, CardNumber and PictureBase64 are not set here, so they stay null in this
        // result.
        var result = new EidReadResult
        {
            FirstName = "Jan",
            LastName = "Peeters",
            FullName = "Jan Peeters",
            Gender = "Male",
            Salutation = "Dhr.",
            NationalNumber = "80.05.14-123.45",
            DateOfBirth = "1980-05-14",
            Nationality = "Belgian",
            AddressStreet = "Example Street",
            HouseNumber = "12",
            ZipCode = "2000",
            Municipality = "Antwerpen"
        };

        return Task.FromResult(result);
    }
}
