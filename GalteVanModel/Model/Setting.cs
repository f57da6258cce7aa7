/*
 * A text value, Data, kept under a Code, with a numeric Id.
 */
namespace GalteVan.Model.Model
{
    public class Setting
    {
        public int Id { get; set; }

        public string? Code { get; set; }

        public string? Data { get; set; }
    }
}
