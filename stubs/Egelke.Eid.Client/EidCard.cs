// Stands in for the Egelke.Eid.Client package, which no registry here serves; folders stand in for card readers:
// the card's files "identity" and "address" hold tag-length-value records, "photo" its JPEG.
using Egelke.Eid.Client.Model;
using System.Text;

namespace Egelke.Eid.Client;

public class EidCard : IDisposable
{
    private static readonly string[][] Months =
    [
        ["JAN"], ["FEB", "FEV"], ["MAAR", "MARS", "MÄR"], ["APR", "AVR"], ["MEI", "MAI"], ["JUN", "JUIN"],
        ["JUL", "JUIL"], ["AUG", "AOUT"], ["SEP", "SEPT"], ["OKT", "OCT"], ["NOV"], ["DEC", "DEZ"]
    ];

    private readonly string _folder;

    internal EidCard(string folder)
    {
        _folder = folder;
    }

    public Identity? Identity { get; private set; }

    public Address? Address { get; private set; }

    public byte[]? Picture { get; private set; }

    public void Open()
    {
        var identity = ReadRecords("identity");
        var address = ReadRecords("address");
        var birthDate = identity[0x0C].Split([' ', '.'], StringSplitOptions.RemoveEmptyEntries);
        var photo = Path.Combine(_folder, "photo");

        Identity = new Identity
        {
            CardNr = identity.GetValueOrDefault((byte)0x01),
            NationalNr = identity.GetValueOrDefault((byte)0x06),
            Surname = identity.GetValueOrDefault((byte)0x07),
            FirstNames = identity.GetValueOrDefault((byte)0x08),
            Nationality = identity.GetValueOrDefault((byte)0x0A),
            DateOfBirth = new DateTime(
                int.Parse(birthDate[2]),
                Array.FindIndex(Months, names => names.Contains(birthDate[1])) + 1,
                int.Parse(birthDate[0])),
            Gender = identity[0x0D] switch
            {
                "M" => Gender.Male,
                "F" or "V" or "W" => Gender.Female,
                var sex => throw new InvalidDataException($"Unknown sex '{sex}' on the card.")
            }
        };
        Address = new Address
        {
            StreetAndNumber = address.GetValueOrDefault((byte)0x01),
            Zip = address.GetValueOrDefault((byte)0x02),
            Municipality = address.GetValueOrDefault((byte)0x03)
        };
        Picture = File.Exists(photo) ? File.ReadAllBytes(photo) : null;
    }

    public void Close()
    {
        Identity = null;
        Address = null;
        Picture = null;
    }

    public void Dispose()
    {
        Close();
    }

    private Dictionary<byte, string> ReadRecords(string file)
    {
        var data = File.ReadAllBytes(Path.Combine(_folder, file));
        var records = new Dictionary<byte, string>();

        for (var i = 0; i + 1 < data.Length; i += 2 + data[i + 1])
        {
            records[data[i]] = Encoding.UTF8.GetString(data, i + 2, data[i + 1]);
        }

        return records;
    }
}
