/*
 * A named stored entry: Data text with an int Type, keyed by Id and Guid.
 */
namespace GalteVan.Model.Model
{
    public class Preset
    {
        public int Id { get; set; }

        public string? Name { get; set; }

        public string? Guid { get; set; }

        public string? Data { get; set; }

        public int Type { get; set; }
    }
}
