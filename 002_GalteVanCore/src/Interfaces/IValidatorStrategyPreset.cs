/*
 * Preset holding a strategy Guid string and a mutable parameter dictionary.
 */
namespace GalteVan.Core.Interfaces;

public interface IValidatorStrategyPreset
{
    string Guid { get; set; }
    Dictionary<string, object> Parameters { get; set; }
}
