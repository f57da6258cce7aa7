namespace GalteVan.Model.Model.Interfaces
{
    /// <summary>
    /// Marks a provider's own instrument type (RithmicInstrument implements it).
    /// </summary>
    public interface IInstrument
    {
    }
}
