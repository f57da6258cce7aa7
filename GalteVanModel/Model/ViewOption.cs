/*
 * The same shape as Setting: a numeric Id, a text Code and a text Data.
 */
namespace GalteVan.Model.Model
{
    public class ViewOption
    {
        public int Id { get; set; }

        public string? Code { get; set; }

        public string? Data { get; set; }
    }
}
