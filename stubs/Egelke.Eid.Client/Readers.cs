// Stands in for the Egelke.Eid.Client package, which no registry here serves; folders stand in for card readers:
// each subfolder of the folder that EID_READERS names is a reader, and one that holds a file "identity" has a card in it.
namespace Egelke.Eid.Client;

public enum ReaderScope
{
    User,
    System
}

public class Readers : IDisposable
{
    private readonly string? _folder = Environment.GetEnvironmentVariable("EID_READERS");

    public Readers(ReaderScope scope)
    {
    }

    public IEnumerable<EidCard> ListCards()
    {
        if (!Directory.Exists(_folder))
        {
            return [];
        }

        return Directory.GetDirectories(_folder)
            .Order()
            .Where(reader => File.Exists(Path.Combine(reader, "identity")))
            .Select(reader => new EidCard(reader));
    }

    public void Dispose()
    {
    }
}
